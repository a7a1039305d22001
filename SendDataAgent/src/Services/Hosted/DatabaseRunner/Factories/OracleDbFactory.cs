/*
 * Builds Oracle managed-driver connections and commands for DbFactory callers.
 */
using Oracle.ManagedDataAccess.Client;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract;
using System.Data.Common;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.Factories
{
    public class OracleDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text)
        {
            return new OracleCommand(Text);
        }

        public override DbConnection CreateConnection(DbConnectionStringData connData)
        {
            // InitialCatalog becomes the service name in host:port/service form, so host db1, port
            // 1521 and catalog ORCL give the DataSource db1:1521/ORCL.
            var builder = new OracleConnectionStringBuilder() { 
                DataSource = $"{connData.HostName}:{connData.ServicePort}/{connData.InitialCatalog}",
                UserID = connData.User,
                Password = connData.Password};
            return new OracleConnection(builder.ConnectionString);
        }
    }
}
