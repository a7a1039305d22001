/*
 * Builds Microsoft.Data.SqlClient connections and commands for DbFactory callers.
 */
using Microsoft.Data.SqlClient;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract;
using System.Data.Common;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.Factories
{
    public class SqlServerDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text)
        {
            return new SqlCommand(Text);
        }

        public override DbConnection CreateConnection(DbConnectionStringData connData)
        {
            // The port is appended after a comma only when it is positive, so host sql01 with port
            // 1433 gives sql01,1433, while a port of 0 or below leaves just sql01.
            DbConnection Conn = new SqlConnection(new SqlConnectionStringBuilder() { 
                DataSource = connData.HostName + (connData.ServicePort > 0 ? "," + connData.ServicePort.ToString() : ""), 
                InitialCatalog = connData.InitialCatalog,
                UserID = connData.User,
                Password = connData.Password
            }.ConnectionString);
            return Conn;
        }
    }
}
