/*
 * Runs the newest built Portal.dll as a child process on a free port and waits until its control
 * routes answer. The other methods call those routes to read or clear the record of received
 * calls, to refuse TUS steps, to push hub messages and to store commands. Until is the polling
 * loop every test waits with. Dispose kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SendDataAgent.Tests.Support;

/// <summary>
/// Starts the portal stand-in (stubs/Portal) as its own process on a free port and drives its
/// control routes.
/// </summary>
public sealed class PortalStandIn : IDisposable
{
    /// <summary>
    /// Fixed identities the tests use for a known agent and company.
    /// </summary>
    public const string AgentToken = "11111111-1111-1111-1111-111111111111";
    public const string CompanyToken = "22222222-2222-2222-2222-222222222222";
    public const int CompanyId = 7;

    private readonly Process _process;
    private readonly HttpClient _http;

    public string Url { get; }
    /// <summary>
    /// Passed to the portal as --UploadFolder; each fixture instance gets a new temporary folder.
    /// </summary>
    public string UploadFolder { get; } = Directory.CreateTempSubdirectory("portal-uploads").FullName;

    public PortalStandIn()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        var portalDir = Path.Combine(RepoRoot(), "stubs", "Portal");
        // Takes the most recently written Portal.dll anywhere under bin, whatever the build
        // configuration.
        var dll = Directory.GetFiles(Path.Combine(portalDir, "bin"), "Portal.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", Url.TrimEnd('/'), "--contentRoot", portalDir, "--UploadFolder", UploadFolder },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Reading the redirected output and discarding it keeps the child from blocking once a
        // pipe buffer fills.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        _http = new HttpClient { BaseAddress = new Uri(Url) };
        // Any exception, such as a refused connection while the portal is still starting, counts
        // as not ready yet.
        Until(() => { try { return _http.GetAsync("control/received").Result.IsSuccessStatusCode; } catch { return false; } },
            () => "the portal stand-in did not start");
    }

    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SendDataAgent.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped at once, so the
        // caller can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public JsonNode Received() => JsonNode.Parse(_http.GetStringAsync("control/received").Result)!;

    public void Reset()
    {
        _http.DeleteAsync("control/received").Wait();
        _http.PostAsync("control/tus-fail/off", null).Wait();
    }

    public void TusFail(string step) => _http.PostAsync($"control/tus-fail/{step}", null).Result.EnsureSuccessStatusCode();

    /// <summary>
    /// The argument is sent as plain text, and null is sent as an empty body.
    /// </summary>
    public void Send(string method, string argument = null) =>
        _http.PostAsync($"control/send/{method}", new StringContent(argument ?? "", Encoding.UTF8, "text/plain")).Result.EnsureSuccessStatusCode();

    public void StoreCommand(string id, object command) =>
        _http.PutAsync($"control/commands/{id}", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(command), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    public bool IsConnected(string agentToken) =>
        Received()["connectedAgents"]!.AsArray().Any(t => (string)t! == agentToken);

    /// <summary>
    /// Waits for a condition on what the portal received; fails the test when time runs out.
    /// </summary>
    public static void Until(Func<bool> condition, Func<string> failure, int seconds = 60)
    {
        // The deadline is checked only after the condition fails, polling every 250 ms, so a
        // condition that becomes true at the last moment still passes. The failure text is built
        // only on timeout.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(failure());
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
        // Kill(true) also ends the portal's child processes. InvalidOperationException, which Kill
        // throws when the process has already exited, is ignored.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.WaitForExit();
        _http.Dispose();
    }
}
