/*
 * Implements the DbFactory abstraction for Firebird: it wraps SQL text in FbCommand objects and
 * builds FbConnection objects from DbConnectionStringData fields.
 */
namespace SendDataAgent.Database;

using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using SendDataAgent.Database.Abstract;

public class FireBirdDbFactory : DbFactory
{
    public override DbCommand CreateCommand(string Text)
    {
        return new FbCommand(Text);
    }

    public override DbConnection CreateConnection(DbConnectionStringData connData)
    {
        // The builder produces the connection string, and the connection is returned unopened, so
        // callers open and dispose it.
        return new FbConnection(new FbConnectionStringBuilder
        {
            ApplicationName = "CosmosSendDataAgent",
            DataSource = connData.HostName,
            Port = connData.ServicePort,
            Database = connData.InitialCatalog,
            Password = connData.Password,
            UserID = connData.User,
        }.ConnectionString);
    }
}
