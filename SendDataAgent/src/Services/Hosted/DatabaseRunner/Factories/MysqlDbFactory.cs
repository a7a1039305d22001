/*
 * Creates MySQL connections and commands for the database runner, built from the same connection
 * data as the other factories.
 */
using System;
using Devart.Data.MySql;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract;
using System.Data.Common;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.Factories
{
    public class MysqlDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text)
        {
            return new MySqlCommand(Text);
        }

        public override DbConnection CreateConnection(DbConnectionStringData connData)
        {

            int port = Convert.ToInt32(connData.ServicePort);
            var strConn = new MySqlConnectionStringBuilder()
            {
                Server = connData.HostName,
                Database = connData.InitialCatalog,
                UserId = connData.User,
                Password = connData.Password
            };

            // The port is applied only when positive. For example, 0 leaves the builder's default
            // port in place, while 3307 overrides it.
            if (port > 0)
            {
                strConn.Port = port;
            }

            return new MySqlConnection(strConn.ConnectionString);
        }


    }
}
