/*
 * Runs the agent in-process against a separate portal process and real databases. Each test
 * prepares tables or files, starts the agent, and waits until the portal lists the agent's token
 * as connected. It then pushes a hub message through the portal's control routes and polls the
 * portal's record of received calls until the expected entry appears or the wait times out. One
 * portal process is shared by the whole collection, so the constructor clears its record before
 * every test. The helpers build job JSON and filter that record by kind and by job execution id.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using SendDataAgent.Tests.Support;
using Xunit;

namespace SendDataAgent.Tests;

/// <summary>
/// Every class in the "portal" collection shares one PortalStandIn instance, and xUnit runs their
/// tests one after another rather than in parallel, so they never see each other's calls mid-test.
/// </summary>
[CollectionDefinition("portal")]
public class PortalCollection : ICollectionFixture<PortalStandIn> { }

/// <summary>
/// The agent as the program starts it, against the portal stand-in and real databases.
/// </summary>
[Collection("portal")]
public class AgentJobTests
{
    private readonly PortalStandIn _portal;

    public AgentJobTests(PortalStandIn portal)
    {
        _portal = portal;
        // xUnit builds a new instance per test, so this clears the record and turns TUS failures
        // off before each test; without it, Assert.Single on uploads or begins would also count
        // entries from earlier tests.
        _portal.Reset();
    }

    /// <summary>
    /// Waits until the portal lists the token as connected (up to 60 s by default), so the hub
    /// messages sent afterwards reach this agent.
    /// </summary>
    private async Task<AgentRun> StartConnected(string agentToken = PortalStandIn.AgentToken)
    {
        var run = await AgentRun.Start(_portal.Url, agentToken);
        PortalStandIn.Until(() => _portal.IsConnected(agentToken), () => "the agent did not connect to the hub\n" + run.Log);
        return run;
    }

    /// <summary>
    /// Writes into the caller's dictionary and serializes it. JobId is always 10, which the "Nova
    /// tarefa 10 recebida" log check relies on. The tests pass type 1 for database jobs and 2 for
    /// file jobs.
    /// </summary>
    private static string Job(string id, int type, Dictionary<string, object> fields)
    {
        fields["JobId"] = 10;
        fields["JobExecution"] = id;
        fields["Type"] = type;
        return JsonConvert.SerializeObject(fields);
    }

    /// <summary>
    /// Starts from the connection fields of the chosen database and adds the query. Newtonsoft
    /// serializes a missing parameter or end time as JSON null.
    /// </summary>
    private static string DatabaseJob(string id, int dbType, string sql, object parameters = null, DateTimeOffset? endTime = null)
    {
        var fields = TestDatabases.Connection(dbType);
        fields["ExtractionCommnadText"] = sql;
        fields["Parameters"] = parameters;
        fields["EndTime"] = endTime;
        return Job(id, 1, fields);
    }

    /// <summary>
    /// Each call fetches a fresh snapshot of the whole record over HTTP, so conditions polled in
    /// Until see entries that arrive later.
    /// </summary>
    private IEnumerable<JsonNode> Received(string kind) => _portal.Received()[kind]!.AsArray()!;

    /// <summary>
    /// A close counts for a job when any entry of that kind carries the job execution id in its
    /// "id" field.
    /// </summary>
    private bool Closed(string kind, string id) => Received(kind).Any(c => (string)c!["id"]! == id);

    private IEnumerable<JsonNode> Logs(string id) => Received("logs").Where(l => (string)l!["jobExecutionId"]! == id);

    /// <summary>
    /// Drops and recreates the table, so every test starts with exactly the rows 1, 2 and 3. The
    /// table name is pasted straight into the SQL text.
    /// </summary>
    private static void CreateItems(int dbType, string table)
    {
        TestDatabases.Query(dbType, $"drop table if exists {table}");
        TestDatabases.Query(dbType, $"create table {table} (id int, name varchar(20))");
        TestDatabases.Query(dbType, $"insert into {table} values (1, 'um'), (2, 'dois'), (3, 'tres')");
    }

    [Fact]
    public async Task Agent_without_portal_keeps_retrying_the_hub_and_stops_cleanly()
    {
        // FreePort releases the port it finds, so nothing listens at this address and every hub
        // connection attempt fails.
        var run = await AgentRun.Start($"http://127.0.0.1:{PortalStandIn.FreePort()}/");
        // The lookup by name finds the scheduler the agent created in this same process.
        var scheduler = await new StdSchedulerFactory().GetScheduler("QuartzInternalAgent");
        Assert.NotNull(scheduler);
        var bootstrap = new JobKey("BootStrapCosmosProHubConn", "HubConn");
        // Waiting for the first failure log ensures the bootstrap job has already run once before
        // its trigger is inspected.
        PortalStandIn.Until(() => run.Log.Contains("Falha ao tentar conectar"), () => "no hub attempt was made\n" + run.Log, 30);
        var trigger = Assert.Single(await scheduler.GetTriggersOfJob(bootstrap));
        // A next fire time in the future shows that a retry is still scheduled after the failure.
        Assert.True(trigger.GetNextFireTimeUtc() > DateTimeOffset.UtcNow);

        await run.DisposeAsync();
        Assert.True(scheduler.IsShutdown);
    }

    [Theory]
    [InlineData(TestDatabases.PostgreSql)]
    [InlineData(TestDatabases.MySql)]
    public async Task Database_job_uploads_the_rows_and_closes(int dbType)
    {
        CreateItems(dbType, "agent_items");
        await using var run = await StartConnected();
        var id = $"db-{dbType}-{Guid.NewGuid():N}";

        // With minId = 2 the query returns rows 2 and 3, which gives the two-row file and the "com
        // 2 linha(s)" log checked below.
        _portal.Send("NewJobExecution", DatabaseJob(id, dbType, "select id, name from agent_items where id >= @minId order by id", new { minId = 2 }));

        PortalStandIn.Until(() => Closed("closes", id), () => "the job did not close\n" + run.Log);
        var upload = Assert.Single(Received("uploads"));
        Assert.Equal("tus", (string)upload!["method"]!);
        // The upload path is a zip file holding exactly one entry. That entry has a pipe-separated
        // header line and one line per row, each ending in CRLF.
        using (var zip = ZipFile.OpenRead((string)upload["path"]!))
        using (var reader = new StreamReader(Assert.Single(zip.Entries).Open()))
            Assert.Equal("id|name\r\n2|dois\r\n3|tres\r\n", reader.ReadToEnd());
        Assert.Contains(Received("confirms"), c => (string)c!["body"]!["JobExecutionId"]! == id);
        Assert.Single(Received("begins"));
        var texts = Logs(id).Select(l => (string)l!["agentLogText"]!).ToList();
        Assert.Contains(texts, t => t.StartsWith("Nova tarefa 10 recebida"));
        Assert.Contains(texts, t => t.Contains("com 2 linha(s)"));
        Assert.Contains(texts, t => t.EndsWith("método TUS"));
    }

    [Fact]
    public async Task Database_job_without_rows_closes_with_no_file()
    {
        CreateItems(TestDatabases.PostgreSql, "agent_items");
        await using var run = await StartConnected();
        var id = $"empty-{Guid.NewGuid():N}";

        // The filter id > 100 matches none of the three rows, so the job must close through
        // closesNoFile rather than closes.
        _portal.Send("NewJobExecution", DatabaseJob(id, TestDatabases.PostgreSql, "select * from agent_items where id > 100"));

        PortalStandIn.Until(() => Closed("closesNoFile", id), () => "the job did not close with no file\n" + run.Log);
        Assert.Empty(Received("uploads"));
        Assert.False(Closed("closes", id));
    }

    [Fact]
    public async Task Database_job_past_its_end_time_reports_an_error()
    {
        await using var run = await StartConnected();
        var id = $"late-{Guid.NewGuid():N}";

        // An end time five minutes in the past makes the agent report an error status instead of
        // running the query.
        _portal.Send("NewJobExecution", DatabaseJob(id, TestDatabases.PostgreSql, "select 1", endTime: DateTimeOffset.Now.AddMinutes(-5)));

        PortalStandIn.Until(() => Logs(id).Any(l => (bool)l!["isError"]!), () => "no error status arrived\n" + run.Log);
        Assert.Contains("horario agendado ja ter passado", (string)Logs(id).First(l => (bool)l!["isError"]!)!["agentLogText"]!);
        // The checks below assert that something is absent, so the agent is given 3 s in which it
        // could still upload or close the job.
        Thread.Sleep(3000);
        Assert.Empty(Received("uploads"));
        Assert.False(Closed("closes", id));
    }

    [Theory]
    [InlineData("create")]
    [InlineData("upload")]
    public async Task Refused_tus_upload_falls_back_to_the_form_upload(string refusedStep)
    {
        CreateItems(TestDatabases.PostgreSql, "agent_items");
        // The failure is set before the agent starts. Either the TUS create step or the TUS upload
        // step is refused, and the agent must then use the form upload.
        _portal.TusFail(refusedStep);
        await using var run = await StartConnected();
        var id = $"form-{Guid.NewGuid():N}";

        _portal.Send("NewJobExecution", DatabaseJob(id, TestDatabases.PostgreSql, "select id from agent_items"));

        PortalStandIn.Until(() => Closed("closes", id), () => "the job did not close\n" + run.Log);
        var upload = Assert.Single(Received("uploads"));
        Assert.Equal("form", (string)upload!["method"]!);
        // The confirmation must name the server file name that the form upload received.
        Assert.Contains(Received("confirms"), c => (string)c!["body"]!["ServerFileName"]! == (string)upload["serverName"]!);
        Assert.Contains(Logs(id), l => ((string)l!["agentLogText"]!).EndsWith("método FileStorage"));
    }

    [Fact]
    public async Task Agent_the_portal_does_not_know_begins_nothing()
    {
        // An unknown token still connects to the hub, but the machine check on the new job is
        // refused.
        var stranger = Guid.NewGuid().ToString();
        await using var run = await StartConnected(stranger);

        _portal.Send("NewJobExecution", DatabaseJob("stranger-job", TestDatabases.PostgreSql, "select 1"));

        PortalStandIn.Until(() => Received("machineChecks").Any(), () => "the machine was not checked\n" + run.Log);
        Assert.False((bool)Received("machineChecks").Single()!["accepted"]!);
        // As above, a short pause lets a wrongly started job show up before the absence checks.
        Thread.Sleep(1000);
        Assert.Empty(Received("begins"));
        Assert.Empty(Logs("stranger-job"));
    }

    [Fact]
    public async Task Remote_command_runs_on_the_database_and_reports_its_status()
    {
        TestDatabases.Query(TestDatabases.PostgreSql, "drop table if exists agent_remote");
        TestDatabases.Query(TestDatabases.PostgreSql, "create table agent_remote (name varchar(20))");
        // The portal stores each command under its id, and the hub message carries only that id.
        // The ok command binds @name from ExecutionProperties.
        var ok = TestDatabases.Connection(TestDatabases.PostgreSql);
        ok["Command"] = "insert into agent_remote (name) values (@name)";
        ok["ExecutionProperties"] = new Dictionary<string, object> { ["name"] = "remoto" };
        _portal.StoreCommand("rc-ok", ok);
        var bad = TestDatabases.Connection(TestDatabases.PostgreSql);
        bad["Command"] = "insert into agent_no_such_table values (1)";
        _portal.StoreCommand("rc-bad", bad);
        await using var run = await StartConnected();

        _portal.Send("NewRemoteCommand", "rc-ok");
        _portal.Send("NewRemoteCommand", "rc-bad");

        List<JsonNode> Statuses(string id) => Received("remoteCommandLogs").Where(l => (string)l!["commandExecution"]! == id).ToList();
        // Each command reports two statuses. The working insert goes 3 then 5, the insert into a
        // missing table goes 3 then 4, and its second status message names the table.
        PortalStandIn.Until(() => Statuses("rc-ok").Count == 2 && Statuses("rc-bad").Count == 2, () => "the commands did not finish\n" + run.Log);
        Assert.Equal(new[] { 3, 5 }, Statuses("rc-ok").Select(s => (int)s["status"]!));
        Assert.Equal("remoto", TestDatabases.Query(TestDatabases.PostgreSql, "select name from agent_remote"));
        Assert.Equal(new[] { 3, 4 }, Statuses("rc-bad").Select(s => (int)s["status"]!));
        Assert.Contains("agent_no_such_table", (string)Statuses("rc-bad")[1]["statusMessage"]!);
    }

    [Fact]
    public async Task Cancel_interrupts_a_running_database_job()
    {
        await using var run = await StartConnected();
        var id = $"cancel-{Guid.NewGuid():N}";
        // The LIKE pattern matches only queries that start with the pg_sleep call, so this
        // counting query never counts itself.
        const string sleeping = "select count(*) from pg_stat_activity where state = 'active' and query like 'select pg_sleep(60)%'";

        _portal.Send("NewJobExecution", DatabaseJob(id, TestDatabases.PostgreSql, "select pg_sleep(60) as slept"));
        // count(*) is bigint in PostgreSQL, hence the cast to long.
        PortalStandIn.Until(() => (long)TestDatabases.Query(TestDatabases.PostgreSql, sleeping) == 1, () => "the query did not start\n" + run.Log);

        _portal.Send("CancelJobExecution", id);

        // The 20 s limit is well under the 60 s sleep, so a count of 0 here means the query was
        // interrupted, not finished.
        PortalStandIn.Until(() => (long)TestDatabases.Query(TestDatabases.PostgreSql, sleeping) == 0, () => "the query was not interrupted\n" + run.Log, 20);
        PortalStandIn.Until(() => run.Log.Split('\n').Any(l => l.StartsWith("erro ao executar uma job") && l.Contains(id)), () => "the job did not end\n" + run.Log, 20);
        Assert.Empty(Received("uploads"));
        Assert.False(Closed("closes", id));
    }

    [Fact]
    public async Task File_job_with_no_archived_file_closes_with_no_file()
    {
        // The folder holds one file matching "*.csv", yet the agent is expected to report zero
        // files found and close without a file.
        var folder = Directory.CreateTempSubdirectory("agent-files");
        File.WriteAllText(Path.Combine(folder.FullName, "dados.csv"), "a|b\n1|2\n");
        await using var run = await StartConnected();
        var id = $"file-{Guid.NewGuid():N}";

        _portal.Send("NewJobExecution", Job(id, 2, new() { ["RootFilePath"] = folder.FullName, ["FileMask"] = "*.csv", ["FileType"] = 2 }));

        PortalStandIn.Until(() => Closed("closesNoFile", id), () => "the file job did not close\n" + run.Log);
        Assert.Contains(Logs(id), l => (string)l!["agentLogText"]! == "Encontrados 0 arquivo(s) com a mascara configurada");
        Assert.Empty(Received("uploads"));
    }
}
