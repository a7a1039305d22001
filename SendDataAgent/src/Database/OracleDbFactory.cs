/*
 * Creates Oracle connections and commands, folding host, port and catalog into one Server value
 * instead of separate builder fields.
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
    public class OracleDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text) => new OracleCommand(Text);

        public override DbConnection CreateConnection(DbConnectionStringData connData)
        {
            // Server takes the form host:port/catalog, so host dbhost, port 1521 and catalog ORCL
            // give dbhost:1521/ORCL. Unlike the MySQL factory, the port is written even when it is
            // 0.
            var connectionString = new OracleConnectionStringBuilder()
            {
                Server = $"{connData.HostName}:{connData.ServicePort}/{connData.InitialCatalog}",
                UserId = connData.User,
                Password = connData.Password
                
                
            };
           

            return new OracleConnection(connectionString.ConnectionString);
        }
    }
}
