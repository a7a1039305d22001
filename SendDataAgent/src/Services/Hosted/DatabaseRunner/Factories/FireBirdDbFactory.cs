/*
 * Creates Firebird connections and commands for the database runner. Commands are built without a
 * connection, which the caller assigns.
 */
using FirebirdSql.Data.FirebirdClient;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract;
using System.Data.Common;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.Factories
{
    public class FireBirdDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text)
        {
            return new FbCommand(Text);
        }

        public override DbConnection CreateConnection(DbConnectionStringData connData)
        {
            // Every request field is mapped directly, including the port, and the connection
            // string always carries a fixed application name.
            var strConn = new FbConnectionStringBuilder()
            {
                ApplicationName = "CosmosSendDataAgent",
                DataSource = connData.HostName,
                Port = connData.ServicePort,
                Database = connData.InitialCatalog,
                Password = connData.Password,
                UserID = connData.User
            };

            return new FbConnection(strConn.ConnectionString);
        }
    }
}
