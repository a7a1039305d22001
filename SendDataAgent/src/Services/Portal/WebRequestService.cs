/*
 * Sends authenticated GET and POST requests to the portal's web API, resolving each relative
 * method path against the configured base address with PathUtils.CombineAlternate. Every request
 * uses a new HttpClient carrying the company token as bearer, the agent token, the executing
 * assembly's version and a fingerprint derived from the agent token. POST failures of any kind
 * come back as (false, message). GET returns the raw status and body and lets exceptions reach the
 * caller.
 */
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Utils;
using Serilog;
using System.Net.Http.Headers;
using System.Text;

namespace SendDataAgent.Services.Portal;

public class WebRequestService : IWebRequestService
{
  #region Dependencies    
  private readonly ILogger _logger;
  private readonly ICosmosConfiguration _cosmosConfiguration;  
  private readonly IUserConfiguration _userConfiguration;  
  #endregion
  
  #region Constructors
  public WebRequestService(ILogger logger,
    ICosmosConfiguration cosmosConfiguration, 
    IUserConfiguration userConfiguration)
  {
    _logger = logger;
    _cosmosConfiguration = cosmosConfiguration;
    _userConfiguration = userConfiguration;
  }
  #endregion
  
  public async Task<(string response, int statusCode, bool isSuccess, string message)> WebGetRequestAsync(string MethodUri, CancellationToken cancellationToken = default)
  {
    var aVersionString = (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version ("0.0.0.0")).ToString();
    var endpoint = PathUtils.CombineAlternate(_cosmosConfiguration.EnderecoWebApiPortal, MethodUri);        
    var uriBuilder = new UriBuilder(endpoint);
    
    using (HttpClient client = new HttpClient())
    {
      client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _userConfiguration.CompanyToken);
      client.DefaultRequestHeaders.Add("AgentToken", _userConfiguration.Token);
      client.DefaultRequestHeaders.Add("AgentVersion", aVersionString);
      client.DefaultRequestHeaders.Add("FingerPrint", _cosmosConfiguration.GetFingerPrint(_userConfiguration.Token));
      var response = await client.GetAsync(uriBuilder.Uri,cancellationToken);

      var result = await response.Content.ReadAsStringAsync();
      // The error text is built even when the request succeeded, so callers must check isSuccess
      // before showing it; the body is returned in both cases.
      return (result, (int)response.StatusCode, response.IsSuccessStatusCode,
        string.Format("Erro inesperado na conexao com o servidor - [MOTIVO] {0} - [STATUS CODE] {1}  - [MENSAGEM RETORNADA] {2}",response.ReasonPhrase,response.StatusCode,result));
    }
  }

  public async Task<(bool success, string message)> WebPostRequestAsync(string MethodUri, string data, CancellationToken cancellationToken = default)
  {
    try
    {
      var aVersionString = (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version ("0.0.0.0")).ToString();
    
      var endpoint = PathUtils.CombineAlternate(_cosmosConfiguration.EnderecoWebApiPortal, MethodUri);
      var uriBuilder = new UriBuilder(endpoint);

      using HttpClient client = new HttpClient();
      {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _userConfiguration.CompanyToken);
        client.DefaultRequestHeaders.Add("AgentToken", _userConfiguration.Token);
        client.DefaultRequestHeaders.Add("AgentVersion", aVersionString);
        client.DefaultRequestHeaders.Add("FingerPrint", _cosmosConfiguration.GetFingerPrint(_userConfiguration.Token));
        
        // data is sent as UTF-8 application/json exactly as given, so callers pass
        // already-serialized JSON; an empty string posts an empty body.
        HttpResponseMessage response = await client.PostAsync(uriBuilder.Uri,
          new StringContent(data, Encoding.UTF8, "application/json"),
          cancellationToken);
      
        var result = await response.Content.ReadAsStringAsync();
      
        if (!response.IsSuccessStatusCode)
        {
          // A non-2xx reply returns false with the reason phrase, status code and body folded into
          // one message.
          return ( false , string.Format("Erro inesperado na conexao com o servidor - [MOTIVO] {0} - [STATUS CODE] {1} - [MENSAGEM RETORNADA] {2}",response.ReasonPhrase,response.StatusCode,result));
        }

        // On success the message slot carries the response body, not an error text.
        return (true, result);
      }      
    }
    catch (Exception e)
    {
      // Exceptions, timeouts and cancellation included, are reported as failures instead of
      // propagating.
      return (false, "erro desconhecido - " + e.Message);
    }
  }
}
