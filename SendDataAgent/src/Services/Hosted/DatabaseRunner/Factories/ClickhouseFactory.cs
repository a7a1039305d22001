/*
 * Builds ClickHouse ADO.NET connections and commands, splitting the protocol off the configured
 * host name to fill the connection string builder.
 */
using System.Data.Common;
using ClickHouse.Client.ADO;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.Factories;
public class ClickhouseFactory : DbFactory
{
    public override DbConnection CreateConnection(DbConnectionStringData connData)
    {
        var containsHttps = connData.HostName.Contains("https:", StringComparison.InvariantCultureIgnoreCase);
        var containsHttp = connData.HostName.Contains("http:", StringComparison.InvariantCultureIgnoreCase);
        // The protocol must appear in HostName; a bare host such as db1 throws.
        if (!containsHttp && !containsHttps)
        {
            throw new Exception("Nenhum protocolo foi encontrado no endereço fornecido");
        }
        var protocol = containsHttp? "http" : "https";
        var host = connData.HostName.Replace($"{protocol}://", "");
        var builder = new ClickHouseConnectionStringBuilder
        {
            Host = host,
            Protocol = protocol,
            Port = (ushort)connData.ServicePort,
            Username = connData.User,
            Password = connData.Password,
            Database = connData.InitialCatalog
        };
        return new ClickHouseConnection(builder.ConnectionString);
    }

    public override DbCommand CreateCommand(string Text)
    {
        // No connection is set here; the caller attaches one before executing.
        return new ClickHouseCommand { CommandText = Text };
    }
}
