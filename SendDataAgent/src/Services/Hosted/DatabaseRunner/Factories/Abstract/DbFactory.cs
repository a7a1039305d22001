/*
 * Abstracts the choice of database provider: each subclass turns the host, port, catalog and
 * credentials in the DbConnectionStringData struct into its own connection and command objects.
 */
using System.Data.Common;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract
{
    public abstract class DbFactory
    {
        public abstract DbConnection CreateConnection(DbConnectionStringData connData);
        public abstract DbCommand CreateCommand(string Text);

        public struct DbConnectionStringData
        {
            public string HostName { get; set; }
            public int ServicePort { get; set; }
            public string InitialCatalog { get; set; }
            public string User { get; set; }
            public string Password { get; set; }            
        }
    }
}
