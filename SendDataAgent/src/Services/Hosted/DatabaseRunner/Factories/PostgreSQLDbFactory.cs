/*
 * Builds Devart PostgreSQL connections and commands for DbFactory callers.
 */
using Devart.Data.PostgreSql;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract;
using System.Data.Common;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.Factories
{
    public class PostgreSQLDbFactory : DbFactory
    {
        public override DbCommand CreateCommand(string Text)
        {
            return new PgSqlCommand(Text);
        }

        public override DbConnection CreateConnection(DbConnectionStringData connData)
        {
            // Each field maps directly to one builder property: InitialCatalog becomes the
            // database, and ServicePort is passed through as the port unchanged.
            var builder = new PgSqlConnectionStringBuilder()
            {
                Host = connData.HostName,
                Database = connData.InitialCatalog,
                UserId = connData.User,
                Password = connData.Password,
                Port = connData.ServicePort
            };

            return new PgSqlConnection(builder.ConnectionString);
        }
    }
}
