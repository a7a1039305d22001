// Stand-in for the Devart.Data.PostgreSql library (dotConnect for PostgreSQL, not served here):
// the same class names, handing every call on to Npgsql.
using System.Data.Common;
using Devart.Data;

namespace Devart.Data.PostgreSql
{
    public class PgSqlConnection : DelegatingConnection
    {
        public PgSqlConnection(string connectionString) : base(new Npgsql.NpgsqlConnection(connectionString)) { }
    }

    public class PgSqlCommand : DelegatingCommand
    {
        public PgSqlCommand(string commandText) : base(new Npgsql.NpgsqlCommand(commandText)) { }
    }

    public class PgSqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Host { set => this["Host"] = value; }
        public string Database { set => this["Database"] = value; }
        public string UserId { set => this["Username"] = value; }
        public string Password { set => this["Password"] = value; }

        /// <summary>0 or less leaves the key out, so Npgsql uses its default port.</summary>
        public int Port
        {
            set { if (value > 0) this["Port"] = value; else Remove("Port"); }
        }
    }
}
