using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace SendDataAgent.Tests.Support;

/// <summary>
/// A copy of the built program in a folder of its own, run through its apphost as a user runs it.
/// The program keeps its files at its folder joined with a backslash, so on Linux they are files
/// named "app\name" beside the folder "app".
/// </summary>
public sealed class ProgramCopy
{
    private readonly StringBuilder _output = new();

    public string Folder { get; } = Directory.CreateTempSubdirectory("agent-program").FullName;
    public string App => Path.Combine(Folder, "app");

    public ProgramCopy(string portalUrl)
    {
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        var source = Path.Combine(PortalStandIn.RepoRoot(), "SendDataAgent.Windows", "bin", configuration, "net10.0");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(App, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.SetUnixFileMode(Path.Combine(App, "SendDataAgent.Windows"), File.GetUnixFileMode(Path.Combine(source, "SendDataAgent.Windows")));
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(App, "appsettings.json")))!;
        settings["AgentConfiguration"]!["EnderecoWebApiPortal"] = portalUrl;
        File.WriteAllText(Path.Combine(App, "appsettings.json"), settings.ToJsonString());
    }

    public string FileBeside(string name) => Path.Combine(Folder, "app\\" + name);

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Both of the program's logs: applicationLog and HostedApplicationLog.
    /// </summary>
    public string Log => string.Concat(Directory.GetFiles(Folder, "app\\*Log*").Select(f =>
    {
        using var stream = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }));

    public Process Start(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(App, "SendDataAgent.Windows"))
        {
            WorkingDirectory = App,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Runs the program to its end and gives its exit code.
    /// </summary>
    public int Run(params string[] args)
    {
        using var process = Start(args);
        if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
        {
            process.Kill(true);
            throw new TimeoutException("the program did not end\n" + Output + Log);
        }
        process.WaitForExit();
        return process.ExitCode;
    }

    public void WriteUserSettings() => File.WriteAllText(FileBeside("usersettings.json"),
        $"{{ \"Token\": \"{PortalStandIn.AgentToken}\", \"CompanyToken\": \"{PortalStandIn.CompanyToken}\", \"CompanyId\": {PortalStandIn.CompanyId}, \"Name\": \"teste\" }}");
}
