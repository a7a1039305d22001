/*
 * Wraps the updater backend so that update checks, downloads and installs happen without anyone
 * present inside the running service. The constructor sets the backend's application GUID,
 * automatic mode and saved service name, subscribes a log handler to each outcome event, then
 * initializes it. CheckForUpdates forces a check. When a download is ready, ReadyToBeInstalled
 * installs it at once, and CloseAppNow stops the Windows service. RegisterUpdateJobs is static and
 * runs while the host is being built, to schedule the hourly job that calls CheckForUpdates.
 */
using Quartz;
using Serilog;
using SendDataAgent.Windows.Hosted.Services.Quartz.Jobs;
using SendDataAgent.Windows.Services.WindowsServices;
using System;
using System.Reflection;
using System.Threading.Tasks;
using wyDay.Controls;

namespace SendDataAgent.Windows.Services
{
    public class AutoUpdateService
    {
        private readonly AutomaticUpdaterBackend _AutomaticUpdaterBackend;
        private readonly ILogger _logger;
        private readonly WindowsService _windowsService;
        private readonly String Enter = Environment.NewLine;

        /// <summary>
        /// As a singleton this is built once per host, and ServiceConfiguration is read from file
        /// at that moment. A later change to the service name only takes effect in a new host.
        /// </summary>
        public AutoUpdateService(ILogger logger, WindowsService windowsService, ServiceConfiguration serviceConfiguration)
        {
            _logger = logger;
            _windowsService = windowsService;
            _AutomaticUpdaterBackend = new AutomaticUpdaterBackend()
            {
                GUID = Program.AppGuid.ToString(),
                UpdateType = UpdateType.Automatic,
                ServiceName = serviceConfiguration.ServiceName
            };
            _logger.Information("Argumentos fornecidos para o wyupdate {arguments}", _AutomaticUpdaterBackend.Arguments);
            _AutomaticUpdaterBackend.ReadyToBeInstalled += AutoUpdate_ReadyToBeInstalled;
            _AutomaticUpdaterBackend.UpdateSuccessful += AutoUpdate_UpdateSuccessful;
            _AutomaticUpdaterBackend.CheckingFailed += AutoUpdate_CheckingFailed;
            _AutomaticUpdaterBackend.DownloadingFailed += AutoUpdate_DownloadingFailed;
            _AutomaticUpdaterBackend.ExtractingFailed += AutoUpdate_ExtractingFailed;
            _AutomaticUpdaterBackend.UpdateAvailable += AutoUpdate_UpdateAvailable;
            _AutomaticUpdaterBackend.UpToDate += AutoUpdate_UpToDate;
            _AutomaticUpdaterBackend.UpdateFailed += AutoUpdate_UpdateFailed;
            _AutomaticUpdaterBackend.CloseAppNow += AutoUpdate_CloseAppNow;
            _AutomaticUpdaterBackend.ClosingAborted += AutoUpdate_ClosingAborted;
            _AutomaticUpdaterBackend.Cancelled += AutoUpdate_Cancelled;
            // Handlers are attached before Initialize and AppLoaded, so no event raised during
            // those calls goes unhandled.
            _AutomaticUpdaterBackend.Initialize();
            _AutomaticUpdaterBackend.AppLoaded();
        }

        public static void RegisterUpdateJobs(IServiceCollectionQuartzConfigurator serviceCollectionQuartzConfigurator)
        {
            // The key ties the trigger below to this job; the job shares the HealthMaintenance
            // group with the log-cleanup job.
            var jobKey = new JobKey(name: "JobUpdate", group: "HealthMaintenance");
            serviceCollectionQuartzConfigurator.AddJob<AutoUpdateWindowsServiceJob>(j => j
       .StoreDurably()
       .WithIdentity(jobKey)
       .WithDescription("Tarefa de verificação de update do service")
   );

            // Example: a host started at 10:00 first checks at 10:02, then at 11:02, 12:02 and so
            // on while the process runs.
            serviceCollectionQuartzConfigurator.AddTrigger(t => t
                .WithIdentity($"TriggerUpdate")
                .ForJob(jobKey)
                .StartAt(DateTimeOffset.Now.AddMinutes(2)) // first run in delay (give time to the system)
                .WithSimpleSchedule(x => x
                .WithInterval(TimeSpan.FromHours(1))
                .RepeatForever())
                .WithDescription("Trigger simples de recorrencia infinita de 1h"));
        }

        private void AutoUpdate_CheckingFailed(object sender, FailArgs e)
        {
            // The failure handlers only log the title and message and none of them retries. The
            // next attempt is the next hourly trigger or a NewApplicationAvailable event.
            _logger.Error("Falha ao verificar a existência de novas Versões:" + Enter + e.ErrorTitle + Enter + e.ErrorMessage);
        }

        private void AutoUpdate_UpToDate(object sender, SuccessArgs e)
        {
            _logger.Information("Não ha novas Atualizações para o Aplicativo." + Enter +
                                            "A versão corrente é a última disponível." + Enter +
                                            "Versão:" + Assembly.GetEntryAssembly().GetName().Version?.ToString());
        }

        private void AutoUpdate_UpdateAvailable(object sender, EventArgs e)
        {
            _logger.Information("Novas Atualizações Encontradas para o Aplicativo.");
        }

        private void AutoUpdate_ReadyToBeInstalled(object sender, EventArgs e)
        {
            _logger.Information("Nova versão esta pronta para ser instalada");
            // InstallNow is called only while the backend reports UpdateReadyToInstall; in any
            // other step the event is only logged.
            if (_AutomaticUpdaterBackend.UpdateStepOn == UpdateStepOn.UpdateReadyToInstall)
            {
                _AutomaticUpdaterBackend.InstallNow();
            }
        }

        private void AutoUpdate_DownloadingFailed(object sender, FailArgs e)
        {
            _logger.Error("Falha ao baixar Atualizações:" + Enter + e.ErrorTitle + Enter + e.ErrorMessage);
        }

        private void AutoUpdate_ExtractingFailed(object sender, FailArgs e)
        {
            _logger.Error("Falha ao extrair Atualizações:" + Enter + e.ErrorTitle + Enter + e.ErrorMessage);
        }

        /// <summary>
        /// The Stop call is compiled only when RELEASE is defined. In other builds this handler
        /// only logs and the process keeps running.
        /// </summary>
        private void AutoUpdate_CloseAppNow(object sender, EventArgs e)
        {
            _logger.Information("Encerrando Serviço do Aplicativo para Atualização.");
            // In release builds this stops the service and then kills the current process, so
            // nothing after it runs.
            _windowsService.Stop();
        }

        private void AutoUpdate_ClosingAborted(object sender, EventArgs e)
        {
            _logger.Warning("Fechamento da Aplicação para Atualização Abortado.");
        }

        private void AutoUpdate_UpdateFailed(object sender, FailArgs e)
        {
            _logger.Error("Falha ao Atualizar Aplicativo:" + Enter + e.ErrorTitle + Enter + e.ErrorMessage);
        }

        private void AutoUpdate_Cancelled(object sender, EventArgs e)
        {
            _logger.Warning("Atualização do Aplicativo Cancelada.");
        }

        private void AutoUpdate_UpdateSuccessful(object sender, SuccessArgs e)
        {
            _logger.Warning("Atualização do Aplicativo efetuada com sucesso(Nova Versão:" + e.Version + ")");
        }

        /// <summary>
        /// The returned task is already complete once the check has been requested. Results arrive
        /// only through the event handlers above, never through this task.
        /// </summary>
        public Task CheckForUpdates()
        {
            _logger.Debug("Inicio do Processo de busca por Novas Versões do Aplicativo.");
            _AutomaticUpdaterBackend.ForceCheckForUpdate();
            return Task.CompletedTask;
        }
    }
}
