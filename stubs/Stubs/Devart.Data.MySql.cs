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
        public string Server { set => this["Server"] = value; }
        public string Database { set => this["Database"] = value; }
        public string UserId { set => this["User ID"] = value; }
        public string Password { set => this["Password"] = value; }
        public int Port { set => this["Port"] = value; }
    }
}
