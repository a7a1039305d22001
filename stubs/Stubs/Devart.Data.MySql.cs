// Stand-in for the Devart.Data.MySql library (dotConnect for MySQL, not served here): the same
// class names, handing every call on to MySqlConnector.
using System.Data.Common;
using Devart.Data;

namespace Devart.Data.MySql
{
    public class MySqlConnection : DelegatingConnection
    {
        public MySqlConnection(string connectionString) : base(new MySqlConnector.MySqlConnection(connectionString)) { }
    }

    public class MySqlCommand : DelegatingCommand
    {
        public MySqlCommand(string commandText) : base(new MySqlConnector.MySqlCommand(commandText)) { }
    }

    public class MySqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Server { get => Get("Server"); set => this["Server"] = value; }
        public string Database { get => Get("Database"); set => this["Database"] = value; }
        public string UserId { get => Get("User ID"); set => this["User ID"] = value; }
        public string Password { get => Get("Password"); set => this["Password"] = value; }
        public int Port { get => int.TryParse(Get("Port"), out var p) ? p : 0; set => this["Port"] = value; }

        private string Get(string key) => TryGetValue(key, out var v) ? v?.ToString() : null;
    }
}
