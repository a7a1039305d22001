/*
 * Creates SQL Server connections and commands; the port is appended to the data source only when
 * it is positive.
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
    public class SqlServerDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text) => new SqlCommand(Text);

        public override DbConnection CreateConnection(DbConnectionStringData connData)
        {
            // Example: host dbhost with port 1433 gives data source dbhost,1433; with port 0 it is
            // just dbhost, which leaves the port to the client's defaults.
            var connectionString = new SqlConnectionStringBuilder()
            {
                DataSource = connData.HostName + (connData.ServicePort > 0 ? "," + connData.ServicePort.ToString() : ""),
                InitialCatalog = connData.InitialCatalog,
                UserID = connData.User,
                Password = connData.Password
            };

            return new SqlConnection(connectionString.ConnectionString);
        }

       
    }
}
