/*
 * Creates PostgreSQL connections and commands, mapping each DbConnectionStringData field directly
 * onto the builder, port included.
 */
using SendDataAgent.Configurations.Interfaces;
using Devart.Data.MySql;
using Devart.Data.Oracle;
using Devart.Data.PostgreSql;
using Microsoft.Data.SqlClient;
using SendDataAgent.Database.Abstract;
using System.Data.Common;

namespace SendDataAgent.Database
{
    public class PostgreSQLDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text) => new PgSqlCommand(Text);

        public override DbConnection CreateConnection(DbConnectionStringData connData)
         {
            // The port is assigned unconditionally, so a ServicePort of 0 reaches the builder as 0
            // rather than being skipped as in the MySQL factory.
            var connectionString = new PgSqlConnectionStringBuilder()
            {
                Host = connData.HostName,
                Database = connData.InitialCatalog,
                UserId = connData.User,
                Password = connData.Password,
                Port = connData.ServicePort
            };


            return new PgSqlConnection(connectionString.ConnectionString);
        }
    }
}
