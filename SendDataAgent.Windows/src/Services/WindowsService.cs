/*
 * Reads and writes the service-name file and controls the installed Windows service through
 * ServiceController. Every settings and log file path is built from ServiceDirectory. Restart and
 * Stop look up the saved name and check that the service is installed before running their action.
 * They log any failure instead of throwing it.
 */
using Newtonsoft.Json;
using SendDataAgent.Windows.Extensions;
using SendDataAgent.Windows.Services.WindowsServices;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace SendDataAgent.Windows.Services
{
    public class WindowsService
    {
        private readonly ILogger _logger;

        public WindowsService(ILogger logger)
        {
            _logger = logger;
        }

        public static void SaveToFile(ServiceConfiguration serviceConfiguration)
        {
            using (StreamWriter file = File.CreateText(ServiceDirectory() + "\\servicesettings.json"))
            {
                var serializer = new JsonSerializer();
                serializer.Formatting = Formatting.Indented;
                serializer.Serialize(file, serviceConfiguration);
            }
        }

        public static ServiceConfiguration ReadFromFile()
        {
            var filePath = ServiceDirectory() + "\\servicesettings.json";
            // A missing file gives the default name rather than null. A file that deserializes to
            // null is handled by the ?. in ExecuteServiceAction.
            if (!File.Exists(filePath))
                return new ServiceConfiguration { ServiceName = Program.defaultServiceName };
            using (StreamReader file = File.OpenText(filePath))
            {
                var serializer = new JsonSerializer();
                return (ServiceConfiguration)serializer.Deserialize(file, typeof(ServiceConfiguration));
            }
        }

        public static string ServiceDirectory()
        {
            string currDir = "";
            // Under a debugger the working directory is used. Otherwise the executable's folder is
            // used, which for a service differs from its working directory.
            if (Debugger.IsAttached)
            {
                currDir = Directory.GetCurrentDirectory();
            }
            else
            {
                currDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }

            return currDir;
        }

        /// <summary>
        /// Calls to Restart are compiled only when RELEASE is defined; in other builds each call is
        /// skipped entirely, with nothing logged.
        /// </summary>
        [System.Diagnostics.Conditional("RELEASE")]
        public void Restart()
        {
            ExecuteServiceAction((serviceController) =>
            {
                _logger.Information("Reiniciando Serviço");
                serviceController.ReIniciar();
                _logger.Information("Serviço Reiniciado");
            },
            Action: "Reiniciar");
        }

        [System.Diagnostics.Conditional("RELEASE")]
        public void Stop()
        {
            ExecuteServiceAction((serviceController) =>
            {
                _logger.Information("Parando Serviço");
                serviceController.Parar();
                // Killing the process right after the stop request ends it without waiting for the
                // host's shutdown to finish.
                Process.GetCurrentProcess().Kill();
            },
            Action: "Parar");
        }

        /// <summary>
        /// Action is used only to name the operation in log messages.
        /// </summary>
        private void ExecuteServiceAction(Action<ServiceController> action, string Action)
        {
            try
            {
                var serviceName = ReadFromFile()?.ServiceName;
                if (string.IsNullOrEmpty(serviceName))
                {
                    _logger.Error("serviço nenhum nome de serviço encontrado, esta instalado?");
                    return;
                }
                using ServiceController serviceController = new ServiceController(serviceName);
                if (serviceController.Instalado(serviceName))
                {
                    action.Invoke(serviceController);
                }
                else
                {
                    _logger.Error("serviço {serviceName} não esta instalado, não é possivel {acao}", serviceName, Action);
                }
            }
            catch (Exception e)
            {
                // Exceptions stop here, so callers such as GetAndSaveUserConfiguration never learn
                // that a restart or stop failed.
                _logger.Error(e, "Erro ao {acao} o serviço - ex: " + e.Message, Action);
            }
        }
    }
}
