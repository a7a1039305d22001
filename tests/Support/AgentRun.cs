/*
 * Builds the agent as the program does, from in-memory settings and a fixed user, and collects its
 * log in memory for failure messages. Start builds the agent and starts it, and DisposeAsync stops
 * it.
 */
using Microsoft.Extensions.Configuration;
using SendDataAgent.Configurations;
using SendDataAgent.Services.Hosted.Cryptography;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace SendDataAgent.Tests.Support;

/// <summary>
/// An Agent built from the same settings the program hands it, pointed at a portal address.
/// </summary>
public sealed class AgentRun : IAsyncDisposable, ILogEventSink
{
    /// <summary>
    /// Guarded by a lock because Emit and Log can run on different threads.
    /// </summary>
    private readonly List<string> _log = new();

    public Agent Agent { get; }

    private AgentRun(string portalUrl, string agentToken)
    {
        // Every event at Debug level and above goes to this object's Emit.
        var logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(this).CreateLogger();
        var configuration = new AgentConfiguration(logger, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["AgentConfiguration:EnderecoWebApiPortal"] = portalUrl,
            ["AgentConfiguration:ArmazenamentoDeArquivos"] = "ArquivosTeste",
            ["AgentConfiguration:VirtualHost"] = "latest",
            ["AgentConfiguration:RabbitLocation"] = "127.0.0.1",
            ["AgentConfiguration:ApiVersion"] = "2.0",
        }).Build());
        // Only the agent token varies; the company token and id 7 are the ones the tests share
        // with the portal process.
        var user = new UserConfiguration { Token = agentToken, CompanyToken = PortalStandIn.CompanyToken, CompanyId = PortalStandIn.CompanyId, Name = "teste" };
        Agent = new Agent(logger, configuration, user);
    }

    public static async Task<AgentRun> Start(string portalUrl, string agentToken = PortalStandIn.AgentToken)
    {
        var run = new AgentRun(portalUrl, agentToken);
        await run.Agent.StartAsync(CancellationToken.None);
        return run;
    }

    /// <summary>
    /// The agent's own log, for failure messages.
    /// </summary>
    public string Log { get { lock (_log) return string.Join("\n", _log); } }

    public void Emit(LogEvent logEvent)
    {
        // Stores the rendered message, followed by " :: " and the exception message when there is
        // one.
        lock (_log) _log.Add(logEvent.RenderMessage() + (logEvent.Exception == null ? "" : " :: " + logEvent.Exception.Message));
    }

    /// <summary>
    /// Encrypts with company id 7 as the key, matching what the decryption test in
    /// FileConversionTests expects.
    /// </summary>
    public static string Encrypt(string password) => new CryptographyService().encryptToMD5(PortalStandIn.CompanyId.ToString(), password);

    public async ValueTask DisposeAsync() => await Agent.StopAsync(CancellationToken.None);
}
