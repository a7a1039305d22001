/*
 * Creates MySQL connections and commands. The port is applied only when it is positive; otherwise
 * the connection string builder's default port stays in place.
 */
using SendDataAgent.Configurations.Interfaces;
using Devart.Data.MySql;
using Devart.Data.Oracle;
using Devart.Data.PostgreSql;
using Microsoft.Data.SqlClient;
using SendDataAgent.Database.Abstract;
using System;
using System.Data.Common;

namespace SendDataAgent.Database
{
    public class MysqlDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text) => new MySqlCommand(Text);

        public override DbConnection CreateConnection( DbConnectionStringData connData)
        {
            var port = Convert.ToInt32(connData.ServicePort);

            var connectionString = new MySqlConnectionStringBuilder()
            {
                Server = connData.HostName,
                Database= connData.InitialCatalog,
                UserId = connData.User,
                Password = connData.Password
            };
            // Example: ServicePort 3307 sets Port to 3307; ServicePort 0 leaves Port unset, so the
            // builder's default is used.
            if (port > 0)
            {
                connectionString.Port = port;

            }
            
            // Only the connection is created here; opening it is left to the caller.
            return new MySqlConnection(connectionString.ConnectionString);
        }

       
    }
}
