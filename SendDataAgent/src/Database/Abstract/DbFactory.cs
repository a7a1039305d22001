/*
 * Abstract factory that pairs a provider connection, built from DbConnectionStringData, with a
 * command of the same provider so the two can be joined.
 */
using Devart.Data.MySql;
using Devart.Data.Oracle;
using Devart.Data.PostgreSql;
using System.Data.Common;

namespace SendDataAgent.Database.Abstract
{
    public abstract class DbFactory
    {
        public abstract DbConnection CreateConnection(DbConnectionStringData connData);
        public abstract DbCommand CreateCommand(string Text);

        /// <summary>
        /// A struct, so any field left unset keeps its default; ServicePort stays 0, which each
        /// subclass treats in its own way.
        /// </summary>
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
