/*
 * Loads the agent's required settings from the AgentConfiguration section of the application
 * configuration and serves them through the file-system, Cosmos and Rabbit configuration
 * interfaces, so one instance can be injected for all three. Construction fails fast with an
 * exception when any of the five string settings is missing or empty, so no partly configured
 * object is ever returned.
 */
using Microsoft.Extensions.Configuration;
using SendDataAgent.Services.Hosted.Cryptography;
using Serilog;
using System;
using System.Reflection;

namespace SendDataAgent.Configurations
{
    public class AgentConfiguration : IFileSystemConfiguration, ICosmosConfiguration, IRabbitConfiguration
    {

        private readonly ILogger _logger;

        public AgentConfiguration(ILogger logger, IConfiguration configuration)
        {

            _logger = logger;
            EnderecoWebApiPortal = configuration.GetValue<string>("AgentConfiguration:EnderecoWebApiPortal");
            ArmazenamentoDeArquivos = configuration.GetValue<string>("AgentConfiguration:ArmazenamentoDeArquivos");
            VirtualHost = configuration.GetValue<string>("AgentConfiguration:VirtualHost");
            RabbitLocation = configuration.GetValue<string>("AgentConfiguration:RabbitLocation");
            ApiVersion = configuration.GetValue<string>("AgentConfiguration:ApiVersion");
            // Evaluated on each call, not at construction; returns null when there is no entry
            // assembly or it has no version.
            GetAgentVersion = () => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            // Passes the given token together with Environment.MachineName to encryptToMD5,
            // creating a new CryptographyService on every call.
            GetFingerPrint = (token) => new CryptographyService().encryptToMD5(token, Environment.MachineName);

            // Checked only here; the setters are public, so values assigned later are not checked
            // again.
            if (
                string.IsNullOrEmpty(EnderecoWebApiPortal) ||
                string.IsNullOrEmpty(ArmazenamentoDeArquivos) ||
                string.IsNullOrEmpty(VirtualHost) ||
                string.IsNullOrEmpty(RabbitLocation) ||
                string.IsNullOrEmpty(ApiVersion)
            )
            {
                throw new Exception("uma ou mais configurações necessarias, são invalidas por favor verifique o no [AgentConfiguration] dentro do arquivo appsettings.json");
            }
        }

        public string EnderecoWebApiPortal { get ; set ; }
        public string ArmazenamentoDeArquivos { get ; set ; }
        public string VirtualHost { get; set; }
        public string RabbitLocation { get; set; }
        public string ApiVersion { get; set; }
        public Func<string> GetAgentVersion { get; set; }
        public Func<string, string> GetFingerPrint { get; set; }
    }
}
