using SendDataAgent.Configurations;
using SendDataAgent.Utils;
using System.Net;

namespace SendDataAgent.Windows.Services
{
    public partial class UserConfigurationService
    {
        /// <summary>
        /// Asks the portal for this agent's settings; a refusal or a failed request throws.
        /// </summary>
        private IUserConfiguration GetConfigurationFromCosmos(string agentToken, string companyToken)
        {
            var (success, error, config) = ConfigurationUtils.GetConfigurationFromCosmos(_cosmosConfiguration, agentToken, companyToken);
            if (!success)
                throw new WebException(error);
            return config;
        }
    }
}
