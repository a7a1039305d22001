/*
 * Internal contract for the queue location, credentials and virtual host, implemented by
 * QueuSystemConfiguration.
 */
namespace SendDataAgent.Configurations.Interfaces
{
    interface IQueuSystemConfiguration
    {
        string RabbitLocation { get; }
        string RabbitUser { get; }
        string RabbitPass { get; }
        string VirtualHost { get; }
    }
}
