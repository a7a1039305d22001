/*
 * Entry point that sets up a file logger, then either runs the one-shot configuration or hands
 * control to Topshelf. When the args contain "--configure", the configuration result becomes the
 * exit code. Otherwise Topshelf handles the command line, runs HostService as a LocalSystem
 * service and returns its exit code. After an install, the service name is saved so later
 * restarts, stops and updates reach the right service.
 */
using Quartz;
using SendDataAgent.Windows.Services;
using SendDataAgent.Windows.Services.WindowsServices;
using Serilog;
using System;
using System.Reflection;
using System.Linq;
using Topshelf;

namespace SendDataAgent.Windows
{
    public class Program
    {
        public static readonly string defaultServiceName = "NorteRelIntegrationService";
        /// <summary>
        /// Given to the updater backend as the application's GUID.
        /// </summary>
        public static readonly Guid AppGuid = new Guid("32b25c39-264c-4d2b-8347-1fe0ca7d7006");

        private static HostService _Host;

        public static int Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration()
               .MinimumLevel.Debug()
               .Enrich.FromLogContext()
               .WriteTo.File(WindowsService.ServiceDirectory() + "\\HostedApplicationLog",
                      outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                      fileSizeLimitBytes: 1073741824,
                      retainedFileCountLimit: 4,
                      rollingInterval: RollingInterval.Day
               ).CreateLogger();

            _Host = new HostService();

            Log.Logger.Information("Executando a versâo {versao} do aplicativo", Assembly.GetEntryAssembly().GetName().Version);
            try
            {
                if (args.Contains("--configure"))
                {
                    return (int)_Host.Configure(args);
                }

                return (int)HostFactory.Run(configurator =>
                {
                    configurator.Service<HostService>();
                    configurator.RunAsLocalSystem();

                    configurator.SetServiceName(defaultServiceName);
                    configurator.SetDisplayName(defaultServiceName);

                    configurator.SetDescription("Serviço de integração de dados do portal norteRel");
                    configurator.AfterInstall((settings) =>
                    {
                        // A name given at install time is stored; if there is none, the default
                        // name is used.
                        var confservico = new ServiceConfiguration() { ServiceName = settings.ServiceName ?? Program.defaultServiceName };
                        WindowsService.SaveToFile(confservico);
                    });
                    configurator.SetStartTimeout(TimeSpan.FromMinutes(1));
                    configurator.SetStopTimeout(TimeSpan.FromMinutes(1));
                    configurator.StartAutomatically();
                });
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, "erro ao iniciar a aplicação");
                // Rethrowing after logging ends the process with an unhandled exception instead of
                // an exit code.
                throw;
            }
        }
    }
}
