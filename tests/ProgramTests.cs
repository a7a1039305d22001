/*
 * Copies the built program to a temporary folder and runs it as a separate process against a
 * separate portal process. The tests check the exit codes and settings written by --configure, a
 * start without user settings, and an installed run. That run connects, answers a new-version
 * message with an update check, removes old files and stops on SIGTERM. All results are read from
 * exit codes, the files the program writes and its log files.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using SendDataAgent.Tests.Support;
using Xunit;

namespace SendDataAgent.Tests;

/// <summary>
/// A collection separate from "portal" gets its own PortalStandIn process, and xUnit may run it
/// alongside the agent tests.
/// </summary>
[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<PortalStandIn> { }

/// <summary>
/// The built program (Release) run as a process against the portal stand-in.
/// </summary>
[Collection("program")]
public class ProgramTests
{
    private readonly PortalStandIn _portal;

    public ProgramTests(PortalStandIn portal)
    {
        _portal = portal;
        _portal.Reset();
    }

    [Fact]
    public void Configure_writes_the_portal_settings_and_maps_failures_to_exit_codes()
    {
        // Every test gets a fresh copy of the program, so settings files never carry over between
        // tests.
        var program = new ProgramCopy(_portal.Url);

        // The company id 7 and the name "Agente de exemplo" checked below come from the portal's
        // answer, not from the arguments.
        Assert.Equal(0, program.Run("--configure", "-a", PortalStandIn.AgentToken, "-c", PortalStandIn.CompanyToken));

        var settings = JsonNode.Parse(File.ReadAllText(program.FileBeside("usersettings.json")))!;
        Assert.Equal(PortalStandIn.AgentToken, (string)settings["Token"]!);
        Assert.Equal(PortalStandIn.CompanyToken, (string)settings["CompanyToken"]!);
        Assert.Equal(PortalStandIn.CompanyId, (int)settings["CompanyId"]!);
        Assert.Equal("Agente de exemplo", (string)settings["Name"]!);
        // No Windows service manager here: the restart after saving fails inside its own catch.
        Assert.Contains("Erro ao Reiniciar o serviço", program.Log);

        // Linux keeps the low 8 bits of an exit code: 400 arrives as 144, 300 as 44.
        File.Delete(program.FileBeside("usersettings.json"));
        // A GUID the portal does not know and a token that is not a GUID both give 400; an unknown
        // option gives 300.
        Assert.Equal(400 % 256, program.Run("--configure", "-a", Guid.NewGuid().ToString(), "-c", PortalStandIn.CompanyToken));
        Assert.Equal(400 % 256, program.Run("--configure", "-a", "nao-e-guid", "-c", PortalStandIn.CompanyToken));
        Assert.Equal(300 % 256, program.Run("--configure", "--opcao-desconhecida"));
        Assert.False(File.Exists(program.FileBeside("usersettings.json")));
        // Only two of the four runs reach the portal's configuration route.
        Assert.Equal(2, _portal.Received()["configurationRequests"]!.AsArray().Count);
    }

    [Fact]
    public void Run_without_user_settings_fails_to_start()
    {
        var program = new ProgramCopy(_portal.Url);

        // No usersettings.json exists in a fresh copy, so the start fails with a nonzero exit
        // code.
        Assert.NotEqual(0, program.Run());

        Assert.Contains("não foi possível ler as configurações de usuario", program.Log);
    }

    [Fact]
    public void Installed_service_runs_connects_checks_updates_cleans_old_files_and_stops_on_sigterm()
    {
        var program = new ProgramCopy(_portal.Url);
        // The service name given here must reach servicesettings.json and later appear in the
        // updater's failure message.
        Assert.Equal(0, program.Run("install", "-servicename:MeuServicoDeTeste"));
        Assert.Equal("MeuServicoDeTeste", (string)JsonNode.Parse(File.ReadAllText(program.FileBeside("servicesettings.json")))!["ServiceName"]!);
        program.WriteUserSettings();
        // The four "velho" files are dated three days back and novo.log is new. Cleanup is
        // expected to delete the old .log, .txt and .db files and keep velho.json and novo.log.
        var old = DateTime.UtcNow.AddDays(-3);
        foreach (var name in new[] { "velho.log", "velho.txt", "velho.db", "velho.json", "novo.log" })
        {
            File.WriteAllText(Path.Combine(program.App, name), name);
            if (name.StartsWith("velho"))
                File.SetCreationTimeUtc(Path.Combine(program.App, name), old);
        }

        using var process = program.Start();
        PortalStandIn.Until(() => _portal.IsConnected(PortalStandIn.AgentToken), () => "the program did not connect\n" + program.Output + program.Log);
        // The new-version message triggers an update check, which fails with a message containing
        // the service name.
        _portal.Send("NewVersionAvailable");
        PortalStandIn.Until(() => program.Log.Contains("do serviço MeuServicoDeTeste e o seu servidor"), () => "no update check\n" + program.Log, 30);

        // The hourly update job first runs 2 minutes after start, the daily cleanup 3 minutes.
        PortalStandIn.Until(() => !File.Exists(Path.Combine(program.App, "velho.db")), () => "the old files were not cleaned\n" + program.Log, 240);
        // The program logs the AutoUpdate job with Debug:False.
        Assert.Contains("AutoUpdate (Debug:False)", program.Log);
        Assert.Equal(new[] { "novo.log", "velho.json" }, Directory.GetFiles(program.App, "*.*").Select(Path.GetFileName)
            .Where(n => n!.StartsWith("velho") || n.StartsWith("novo")).Order());

        // SIGTERM must stop the program within a minute with exit code 0. The second WaitForExit,
        // without a timeout, also waits for the redirected output to drain.
        Process.Start("kill", $"-TERM {process.Id}")!.WaitForExit();
        Assert.True(process.WaitForExit(TimeSpan.FromMinutes(1)), "the program did not stop\n" + program.Output);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Parando o agente", program.Log);
    }
}
