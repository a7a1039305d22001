// Stand-in for the Topshelf library (not served here): runs a ServiceControl in the console
// until Ctrl+C or SIGTERM; "install" only runs the AfterInstall callbacks (no service manager).
using System.Runtime.InteropServices;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        ServiceControlRequestFailed = 1064,
        UnknownCommand = 1067
    }

    /// <summary>
    /// Has no members here. Topshelf's HostControl lets a service ask for more time or stop the
    /// host, so a service cannot end this console run itself.
    /// </summary>
    public interface HostControl { }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public class InstallHostSettings
    {
        public string ServiceName { get; set; }
    }

    public class HostConfigurator
    {
        internal Func<ServiceControl> Factory;
        internal string ServiceName;
        internal readonly List<Action<InstallHostSettings>> AfterInstallActions = new();

        public void Service<T>() where T : class, ServiceControl, new() => Factory = () => new T();
        /// <summary>
        /// Does nothing here, as SetDisplayName, SetDescription and StartAutomatically also do
        /// nothing; in Topshelf these set the account, names and start mode used when installing
        /// the service.
        /// </summary>
        public void RunAsLocalSystem() { }
        public void SetServiceName(string name) => ServiceName = name;
        public void SetDisplayName(string name) { }
        public void SetDescription(string description) { }
        public void AfterInstall(Action<InstallHostSettings> action) => AfterInstallActions.Add(action);
        /// <summary>
        /// Ignored here, as SetStopTimeout is: Start and Stop run with no time limit, whereas
        /// Topshelf enforces these limits.
        /// </summary>
        public void SetStartTimeout(TimeSpan timeout) { }
        public void SetStopTimeout(TimeSpan timeout) { }
        public void StartAutomatically() { }
    }

    public static class HostFactory
    {
        private sealed class ConsoleHostControl : HostControl { }

        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var config = new HostConfigurator();
            configure(config);
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            var verb = args.Length == 0 ? "run" : args[0].ToLowerInvariant();
            switch (verb)
            {
                case "run":
                    return RunService(config);
                case "install":
                    var settings = new InstallHostSettings { ServiceName = GetServiceName(args) ?? config.ServiceName };
                    Console.WriteLine($"No service manager here: only running the after-install steps for '{settings.ServiceName}'.");
                    foreach (var action in config.AfterInstallActions) action(settings);
                    return TopshelfExitCode.Ok;
                // Topshelf also accepts uninstall, start, stop and help; here those verbs end as
                // UnknownCommand.
                default:
                    Console.WriteLine($"Command '{args[0]}' is not supported here.");
                    return TopshelfExitCode.UnknownCommand;
            }
        }

        private static string GetServiceName(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                var a = args[i].TrimStart('-');
                if (!a.StartsWith("servicename", StringComparison.OrdinalIgnoreCase) || a == args[i]) continue;
                var rest = a.Substring("servicename".Length);
                if (rest.StartsWith(':') || rest.StartsWith('=')) return rest.Substring(1);
                if (rest.Length == 0 && i + 1 < args.Length) return args[i + 1];
            }
            return null;
        }

        private static TopshelfExitCode RunService(HostConfigurator config)
        {
            var service = config.Factory?.Invoke() ?? throw new InvalidOperationException("No service configured.");
            var control = new ConsoleHostControl();
            using var stopRequested = new ManualResetEventSlim();
            ConsoleCancelEventHandler onCancel = (s, e) => { e.Cancel = true; stopRequested.Set(); };
            Console.CancelKeyPress += onCancel;
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stopRequested.Set(); });
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; stopRequested.Set(); });
            try
            {
                Console.WriteLine($"Starting service '{config.ServiceName}'...");
                if (!service.Start(control))
                {
                    Console.WriteLine("Service failed to start.");
                    return TopshelfExitCode.ServiceControlRequestFailed;
                }
                Console.WriteLine("Service running. Press Ctrl+C to stop.");
                stopRequested.Wait();
                Console.WriteLine("Stopping service...");
                return service.Stop(control) ? TopshelfExitCode.Ok : TopshelfExitCode.ServiceControlRequestFailed;
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }
    }
}
