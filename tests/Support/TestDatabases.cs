/*
 * Reads test database settings from environment variables with local defaults, runs single-value
 * queries against PostgreSQL or MySQL, and builds the connection dictionary a job carries, with
 * the password encrypted by AgentRun.Encrypt. Settings are read again on every access, so
 * environment changes apply to later calls.
 */
using MySqlConnector;
using Npgsql;

namespace SendDataAgent.Tests.Support;

/// <summary>
/// The servers tests/run.sh starts; the environment can point elsewhere.
/// </summary>
public static class TestDatabases
{
    /// <summary>
    /// Host, Port and Query treat any dbType other than PostgreSql as MySQL.
    /// </summary>
    public const int PostgreSql = 3, MySql = 4;

    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    public static string User => Env("AGENT_TEST_DB_USER", "agent");
    public static string Password => Env("AGENT_TEST_DB_PASSWORD", "agent");
    public static string Database => Env("AGENT_TEST_DB_NAME", "agentdb");
    public static string Host(int dbType) => Env(dbType == PostgreSql ? "AGENT_TEST_PG_HOST" : "AGENT_TEST_MYSQL_HOST", "127.0.0.1");
    /// <summary>
    /// With the variable unset, MySql gives 3306; a set but non-numeric value makes int.Parse
    /// throw.
    /// </summary>
    public static int Port(int dbType) => int.Parse(Env(dbType == PostgreSql ? "AGENT_TEST_PG_PORT" : "AGENT_TEST_MYSQL_PORT", dbType == PostgreSql ? "5432" : "3306"));

    public static object Query(int dbType, string sql)
    {
        using var connection = dbType == PostgreSql
            ? (System.Data.Common.DbConnection)new NpgsqlConnection($"Host={Host(dbType)};Port={Port(dbType)};Username={User};Password={Password};Database={Database}")
            : new MySqlConnection($"Server={Host(dbType)};Port={Port(dbType)};User ID={User};Password={Password};Database={Database}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns the first column of the first row; the command and connection are disposed on
        // return.
        return command.ExecuteScalar();
    }

    /// <summary>
    /// The connection part of a job or remote command, password encrypted as the portal sends it.
    /// </summary>
    public static Dictionary<string, object> Connection(int dbType) => new()
    {
        ["DbType"] = dbType,
        ["DatabaseLocation"] = Host(dbType),
        ["ServicePort"] = Port(dbType),
        ["InitialCatalog"] = Database,
        ["User"] = User,
        ["EncryptedPassword"] = AgentRun.Encrypt(Password),
    };
}
