/*
 * Fetches an agent's user configuration from the portal web API, sending both tokens and version
 * data, and reports the outcome as a success flag, error text and configuration instead of
 * throwing.
 */
using SendDataAgent.Configurations;
using System.Reflection;
using System.Text;

namespace SendDataAgent.Utils
{
    public class ConfigurationUtils
    {
        public static (bool Success, string Error, IUserConfiguration? Config) GetConfigurationFromCosmos(ICosmosConfiguration cosmosConfiguration, string token, string companyToken)
        {
            var endPoint = PathUtils.CombineAlternate(cosmosConfiguration.EnderecoWebApiPortal, "api/SendDataAgentActions/GetConfiguration");

            try {

                var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version("0.0.0.0");

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", companyToken);
                    client.DefaultRequestHeaders.Add("AgentToken", token);
                    client.DefaultRequestHeaders.Add("AgentVersion", version.ToString());

                    // The POST blocks the calling thread until the response arrives.
                    HttpResponseMessage response = client.PostAsync(endPoint, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        AgentToken = token,
                        Version = cosmosConfiguration.GetAgentVersion(),
                        FingerPrint = cosmosConfiguration.GetFingerPrint(token)
                    }), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                   
                    // The body is read before the status check so error responses can include it
                    // in the message.
                    string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    if (!response.IsSuccessStatusCode) return (false, $"Erro inesperado na conexão com o servidor - [MOTIVO] {response.ReasonPhrase} - [STATUS CODE] {response.StatusCode} - [MENSAGEM RETORNADA] {content}", null);

                    var res = Newtonsoft.Json.JsonConvert.DeserializeObject<UserConfiguration>(content)!;

                    // The company token is set on the result here, so the caller gets it alongside
                    // the fetched settings.
                    res.CompanyToken = companyToken;

                    return (true, null, res);
                }

            }
            catch (Exception ex)
            {
                // Network, serialization and other exceptions all become a failed result carrying
                // the exception message.
                return (false, ex.Message, null);
            }
        }
    }
}
