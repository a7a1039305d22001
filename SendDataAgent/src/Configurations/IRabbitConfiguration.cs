/*
 * Exposes the virtual host and location that QueuSystemConfiguration copies.
 */
namespace SendDataAgent.Configurations
{
    public interface IRabbitConfiguration
    {
        string VirtualHost { get; }
        string RabbitLocation { get; }
    }
}
