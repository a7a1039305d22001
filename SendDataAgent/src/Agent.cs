/*
 * Builds and runs a generic host for the agent. It registers the given logger and configuration
 * objects, a Quartz scheduler with a job listener and a scheduler listener, one SignalR connection
 * service shared under three roles, and transient processing services. StartAsync creates and
 * starts that host and relays the connection client's new-version event to this class's own event.
 * StopAsync only acts once StartAsync has set the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Impl.Matchers;
using SendDataAgent.Configurations;
using SendDataAgent.Services.Hosted.Cryptography;
using SendDataAgent.Services.Hosted.CsvRunner;
using SendDataAgent.Services.Hosted.DatabaseRunner;
using SendDataAgent.Services.Hosted.ExcelProcessing;
using SendDataAgent.Services.Hosted.FileCompressor;
using SendDataAgent.Services.Hosted.Quartz;
using SendDataAgent.Services.Hosted.Quartz.Listener;
using SendDataAgent.Services.Hosted.SignalR;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing;
using SendDataAgent.Services.IntegrationTasks.FileProcessing;
using SendDataAgent.Services.IntegrationTasks.RemoteCommandProcessing;
using SendDataAgent.Services.Portal;
using Serilog;

namespace SendDataAgent
{
    /// <summary>
    /// The agent's start: builds its own host, with the "QuartzInternalAgent" scheduler and the
    /// hub connection, from the program's settings.
    /// </summary>
    public class Agent
    {
        private readonly ILogger _logger;
        private readonly AgentConfiguration _agentConfiguration;
        private readonly UserConfiguration _userConfiguration;
        /// <summary>
        /// Stays null until StartAsync builds the host, which is how StopAsync tells that nothing
        /// was started.
        /// </summary>
        private IHost _host;

        /// <summary>
        /// Raised when the hub announces a new version of the agent.
        /// </summary>
        public event EventHandler NewApplicationAvailable;

        /// <summary>
        /// Only stores the objects it is given; no host, scheduler or connection exists until
        /// StartAsync.
        /// </summary>
        public Agent(ILogger logger, AgentConfiguration agentConfiguration, UserConfiguration userConfiguration)
        {
            _logger = logger;
            _agentConfiguration = agentConfiguration;
            _userConfiguration = userConfiguration;
        }

        /// <summary>
        /// Builds the container, hooks the version event, then awaits the host start, which runs
        /// the StartAsync of each hosted service.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _host = new HostBuilder().ConfigureServices(services =>
            {
                services.AddSingleton(_logger);
                // The same AgentConfiguration instance answers both the Cosmos and the file-system
                // interfaces.
                services.AddSingleton<Configurations.Interfaces.ICosmosConfiguration>(_agentConfiguration);
                services.AddSingleton<Configurations.Interfaces.IFileSystemConfiguration>(_agentConfiguration);
                services.AddSingleton<Configurations.Interfaces.IUserConfiguration>(_userConfiguration);

                services.AddQuartz(q =>
                {
                    q.SchedulerId = "QuartzInternalAgent";
                    q.SchedulerName = "QuartzInternalAgent";
                    // Lets Quartz create job instances from this container, so jobs receive their
                    // constructor dependencies.
                    q.UseMicrosoftDependencyInjectionJobFactory();
                    // AnyGroup attaches JobListener to jobs in every group, not just the default
                    // one.
                    q.AddJobListener<JobListener>(GroupMatcher<JobKey>.AnyGroup());
                    q.AddSchedulerListener<SchedulerListener>();
                });
                // The scheduler must be running before the hub service queues its bootstrap job.
                services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);

                services.AddSingleton<IAgentSchedulerService, AgentSchedulerService>();
                // The concrete service is registered once, and the next three lines hand out that
                // same instance through factories. ISignalrConnectionService,
                // ISignalrConnectionClient and the hosted service therefore share one connection.
                // Registering each interface straight to the type would create separate instances.
                services.AddSingleton<SignalrConnectionService>();
                services.AddSingleton<ISignalrConnectionService>(sp => sp.GetRequiredService<SignalrConnectionService>());
                services.AddSingleton<ISignalrConnectionClient>(sp => sp.GetRequiredService<SignalrConnectionService>());
                services.AddHostedService(sp => sp.GetRequiredService<SignalrConnectionService>());

                // Transient: each resolution builds a new instance, so these services share
                // nothing across requests.
                services.AddTransient<ICryptographyService, CryptographyService>();
                services.AddTransient<IWebRequestService, WebRequestService>();
                services.AddTransient<IMessageProcessingService, MessageProcessingService>();
                services.AddTransient<IFileProcessingWebHandlerService, FileProcessingWebHandlerService>();
                services.AddTransient<IFileTransferService, FileTransferService>();
                services.AddTransient<IFileProcessingLocalHandlerService, FileProcessingLocalHandlerService>();
                services.AddTransient<IDatabaseRunnerService, DatabaseRunnerService>();
                services.AddTransient<ICsvRunnerService, CsvRunnerService>();
                services.AddTransient<IExcelRunnerService, ExcelRunnerService>();
                services.AddTransient<IExcelProcessingService, ExcelProcessingService>();
                services.AddTransient<IDatabaseProcessingService, DatabaseProcessingService>();
                services.AddTransient<IFileProcessingService, FileProcessingService>();
                services.AddTransient<IRemoteCommandProcessingService, RemoteCommandProcessingService>();
            }).Build();

            // Resolving the client here creates the shared connection singleton before the host
            // starts. The lambda passes the original sender through and reads
            // NewApplicationAvailable only when the event fires, so handlers added to the Agent
            // later still receive it.
            _host.Services.GetRequiredService<ISignalrConnectionClient>().NewApplicationAvailable += (sender, e) => NewApplicationAvailable?.Invoke(sender, e);

            _logger.Information("Iniciando o agente");
            await _host.StartAsync(cancellationToken);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // A stop requested before StartAsync has run does nothing.
            if (_host == null)
                return;
            _logger.Information("Parando o agente");
            // Not disposed: Quartz keeps the host's logger factory for the rest of the process.
            await _host.StopAsync(cancellationToken);
        }
    }
}
