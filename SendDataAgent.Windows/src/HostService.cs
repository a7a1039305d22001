/*
 * Connects Topshelf's service start and stop to a Microsoft.Extensions host, and also offers a
 * one-shot configuration path. Start builds a new host that logs to file only and blocks until it
 * has started. Stop blocks on that host's shutdown, because both methods share the _Host field.
 * Configure parses the command line and builds its own host, with console logging if asked. It
 * uses that host only to resolve UserConfigurationService, which fetches and saves the user
 * settings. CreateHostBuilder sets up Autofac, the Quartz scheduler with an hourly update job and
 * a daily log-cleanup job, one shared logger and the SendDataAgentService that drives the Agent.
 */
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Impl.Matchers;
using SendDataAgent.Configurations;
using SendDataAgent.Windows.Hosted.Services;
using SendDataAgent.Windows.Hosted.Services.Quartz;
using SendDataAgent.Windows.Hosted.Services.Quartz.Jobs;
using SendDataAgent.Windows.Services;
using SendDataAgent.Windows.Services.Hosted.Quartz.Jobs;
using SendDataAgent.Windows.Services.WindowsServices;
using Serilog;
using System;
using System.Threading.Tasks;
using Topshelf;

namespace SendDataAgent.Windows
{
    public class HostService : ServiceControl
    {
        /// <summary>
        /// Each Start or Configure call replaces _Host, and Stop acts on whichever host was stored
        /// last.
        /// </summary>
        private IHost _Host { get; set; }

        public bool Start(HostControl hostControl)
        {
            try
            {
                // On the service path writeToConsole is false, so logs go only to the
                // applicationLog file.
                _Host = CreateHostBuilder(writeToConsole: false).Build();
                // Wait keeps Topshelf's synchronous contract. A startup failure is logged by the
                // catch and turned into false, so Topshelf reports that the start failed.
                _Host.StartAsync().Wait();
                return true;
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "erro ao iniciar serviço hospedado");
                return false;
            }
        }

        public bool Stop(HostControl hostControl)
        {
            try
            {
                // The host gets 15 seconds to stop its hosted services, then a fixed 10-second
                // pause follows. That is about 25 seconds in all, inside the one-minute stop
                // timeout set in Program.
                _Host.StopAsync(TimeSpan.FromSeconds(15)).Wait();
                Task.Delay(TimeSpan.FromSeconds(10)).Wait();
            }
            catch (TaskCanceledException ex)
            {
                Log.Logger.Error(ex, "houve um cancelamento de tarefa ao parar o servico, isso é normal");
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, "houve um erro desconhecido ao parar o serviço");
            }

            // Stop returns true even when stopping threw, so Topshelf never sees a failed stop
            // from this method.
            return true;
        }

        /// <summary>
        /// Program casts this result to int and uses it as the process exit code: 0 for success,
        /// 300 for bad arguments, 400 for any other failure.
        /// </summary>
        public enum ConfigureReturnCode { success = 0, error = 400, parameterError = 300 }

        public ConfigureReturnCode Configure(string[] args)
        {
            ConfigureReturnCode configReturnCode;
            try
            {
                // The value starts as error, so a parse that reaches neither callback still
                // returns a failure. The callbacks run synchronously, before the return below
                // reads the value.
                configReturnCode = ConfigureReturnCode.error;
                Parser.Default.ParseArguments<Options>(args)
                  .WithParsed<Options>(o =>
                  {
                      configReturnCode = Configure(o.agentToken, o.companyToken, o.verbose);
                  })
                  .WithNotParsed((errs) =>
                  {
                      configReturnCode = ConfigureReturnCode.parameterError;
                  });
                return configReturnCode;
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, "erro ao configurar o serviço");
                return ConfigureReturnCode.error;
            }
        }

        /// <summary>
        /// Example: "--configure -a &lt;guid&gt; -c &lt;guid&gt; -v" arrives here with verbose
        /// true, so the temporary host also logs to the console.
        /// </summary>
        public ConfigureReturnCode Configure(string agentToken, string companyToken, bool verbose = false)
        {
            // This host is built but never started, so no Quartz job or hosted service runs. It
            // only serves as a container from which services are resolved.
            _Host = CreateHostBuilder(writeToConsole: verbose).Build();
            ILogger _logger = _Host.Services.GetService<ILogger>();

            _logger.Information("opção de configuração utilizada");
            try
            {
                UserConfigurationService service = _Host.Services.GetService<UserConfigurationService>();
                // This throws when a token fails the Guid check or the remote lookup fails, and
                // the catch maps that to error. When the fetched settings are null it only logs,
                // and success is still returned here.
                service.GetAndSaveUserConfiguration(agentToken: agentToken, companyToken: companyToken);
                _logger.Information("finalizando configuração do aplicativo, se o service estiver instalado será re-iniciado.");
                return ConfigureReturnCode.success;
            }
            catch (Exception e)
            {
                _logger.Error(e, "não foi possivel executar a configuração do aplicativo, ocorreu um erro");
            }
            return ConfigureReturnCode.error;
        }

        #region static methods

        /// <summary>
        /// Both the service path and the configuration path use this builder; only the console sink
        /// differs between them.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(bool writeToConsole)
        {
            return Host.CreateDefaultBuilder()
               .UseServiceProviderFactory(new Autofac.Extensions.DependencyInjection.AutofacServiceProviderFactory())
               .ConfigureServices((hostContext, services) =>
               {
                   services.AddQuartz(q =>
                   {
                       q.SchedulerId = "QuartzSchedulerWindows";
                       q.SchedulerName = "QuartzSchedulerWindows";
                       q.UseMicrosoftDependencyInjectionJobFactory(options =>
                       {
                           // Jobs must be built by the container, which supplies ILogger and
                           // AutoUpdateService, and each job execution gets its own scope.
                           options.AllowDefaultConstructor = false;
                           options.CreateScope = true;
                       });
                       // The update job first runs two minutes after the host starts, then hourly.
                       // The cleanup job below starts one minute later than that and repeats
                       // daily.
                       AutoUpdateService.RegisterUpdateJobs(q);
                       var clearJobKey = new JobKey(name: "JobClearOldLogFiles", group: "HealthMaintenance");
                       // StoreDurably keeps the job registered even when no trigger points at it.
                       q.AddJob<ClearOldLogFiles>(j => j.StoreDurably().WithIdentity(clearJobKey)
                           .WithDescription("Tarefa de limpeza dos arquivos antigos ao lado do executável"));
                       q.AddTrigger(t => t.WithIdentity("TriggerClearOldLogFiles").ForJob(clearJobKey)
                           .StartAt(DateTimeOffset.Now.AddMinutes(3))
                           .WithSimpleSchedule(x => x.WithInterval(TimeSpan.FromDays(1)).RepeatForever()));
                       // Jobs in every group report their start, veto and failure through
                       // JobListener.
                       q.AddJobListener<JobListener>(GroupMatcher<JobKey>.AnyGroup());
                   }
                 );

                   services.AddQuartzHostedService(options =>
                   {
                       // On host stop the scheduler waits for running jobs, so a long update check
                       // can delay shutdown.
                       options.WaitForJobsToComplete = true;
                   }
                   );

                   services.AddTransient<AutoUpdateWindowsServiceJob>();
                   services.AddTransient<ClearOldLogFiles>();

                   services.AddSingleton<AutoUpdateService>();
                   // configuration
                   services.AddSingleton<ILogger>(CreateLogger(writeToConsole));
                   services.AddTransient<WindowsService>();
                   services.AddSingleton<AgentConfiguration>();
                   services.AddTransient<HostService>();
                   services.AddTransient<UserConfigurationService>();
                   // usersettings.json is read again on every resolve. A missing file makes
                   // ReadFromFile return null, which throws here, so consumers fail until the
                   // settings have been saved.
                   services.AddTransient<UserConfiguration>(ctx =>
                   {
                       var userSettings = UserConfigurationService.ReadFromFile() as UserConfiguration;
                       if (userSettings == default)
                       {
                           throw new Exception("não foi possível ler as configurações de usuario");
                       }
                       return userSettings;
                   });
                   // Unlike the user settings, a missing servicesettings.json gives the default
                   // service name instead of an error.
                   services.AddTransient<ServiceConfiguration>(ctx =>
                   {
                       return WindowsService.ReadFromFile();
                   });
                   // Agent is a singleton, so SendDataAgentService and every other consumer share
                   // one instance.
                   services.AddSingleton<Agent>();
                   services.AddHostedService<SendDataAgentService>();
               });
        }

        public static ILogger CreateLogger(bool writeToConsole)
        {
            // Files roll daily beside the executable, with each file capped at 1073741824 bytes
            // (1024³, i.e. 1 GiB) and the four newest kept.
            var conf = new LoggerConfiguration()
                   .MinimumLevel.Debug()
                   .Enrich.FromLogContext()
                   .WriteTo.File(path: WindowsService.ServiceDirectory() + "\\applicationLog",
                                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                              fileSizeLimitBytes: 1073741824,
                                              retainedFileCountLimit: 4,
                                              rollingInterval: RollingInterval.Day
           );

            if (writeToConsole)
            {
                // The console template adds SourceContext and puts the message on a line of its
                // own.
                conf.WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug,
                     outputTemplate: "[{Timestamp:HH:mm:ss} {Level}] {SourceContext}{NewLine}{Message:lj}{NewLine}{Exception}{NewLine}",
                     theme: Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Literate);
            }

            return conf.CreateLogger();
        }

        #endregion static methods
    }
}
