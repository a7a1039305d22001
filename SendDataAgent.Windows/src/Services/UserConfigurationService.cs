/*
 * Keeps user settings as indented JSON in usersettings.json beside the executable, and fetches
 * them remotely during configuration. GetAndSaveUserConfiguration checks both tokens, fetches the
 * settings, writes the file and restarts the installed service. The DI factory in HostService
 * reads the same file on each resolve.
 */
using Newtonsoft.Json;
using SendDataAgent.Configurations;
using SendDataAgent.Extensions;
using SendDataAgent.Windows.Extensions;
using Serilog;
using System;
using System.IO;
using System.Net;

namespace SendDataAgent.Windows.Services
{
    public partial class UserConfigurationService
    {
        private readonly ICosmosConfiguration _cosmosConfiguration;
        private readonly ILogger _logger;
        private readonly WindowsService _windowsService;

        public UserConfigurationService(
            AgentConfiguration agentConfiguration,
            ILogger logger,
            WindowsService windowsService
            )
        {
            _logger = logger;
            _cosmosConfiguration = agentConfiguration;
            _windowsService = windowsService;
        }

        public static IUserConfiguration ReadFromFile()

        {
            var filePath = WindowsService.ServiceDirectory() + "\\usersettings.json";
            // A missing file returns null rather than throwing; the UserConfiguration factory
            // turns that null into an exception.
            if (!File.Exists(filePath))
                return null;
            using (StreamReader file = File.OpenText(filePath))
            {
                var serializer = new JsonSerializer();
                return (UserConfiguration)serializer.Deserialize(file, typeof(UserConfiguration));
            }
        }

        public static void SaveToFile(IUserConfiguration conf)
        {
            // File.CreateText truncates any existing file, so each save replaces the whole file.
            using (StreamWriter file = File.CreateText(WindowsService.ServiceDirectory() + "\\usersettings.json"))
            {
                var serializer = new JsonSerializer();
                serializer.Formatting = Formatting.Indented;
                serializer.Serialize(file, conf);
            }
        }

        public void GetAndSaveUserConfiguration(string agentToken, string companyToken)
        {
            // Both tokens must pass IsGuid before any remote call. The single string given to
            // ArgumentException becomes its message.
            if (!agentToken.IsGuid())
                throw new ArgumentException("agentToken");
            if (!companyToken.IsGuid())
                throw new ArgumentException("companyToken");

            IUserConfiguration conf = null;
            try
            {
                conf = GetConfigurationFromCosmos(agentToken: agentToken, companyToken: companyToken);
            }
            catch (WebException e)
            {
                _logger.Error(e, $"Erro ao consultar o servidor NorteRel usando os dados fornecidos Status da resposta, Mensagem: {e.Message}");
                throw;
            }

            // Null settings are logged but not thrown, so Configure still reports success and both
            // the file and the service stay as they were.
            if (conf != null)
            {
                try
                {
                    SaveToFile(conf);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Não foi possivel salvar as configurações");
                    throw;
                }
                // Runs only after a successful save, and the call is compiled only when RELEASE is
                // defined.
                _windowsService.Restart();
            }
            else
            {
                _logger.Error("Não foi possivel validar as configurãções");
            }
        }
    }
}
