/*
 * Builds the queue connection settings. The constructor copies location and virtual host from the
 * injected IRabbitConfiguration, replacing their initial values. User and password keep the values
 * from their initializers because nothing assigns them afterward.
 */
using SendDataAgent.Configurations;
using SendDataAgent.Configurations.Interfaces;

namespace SendDataAgent.Configurations
{
    public class QueuSystemConfiguration : IQueuSystemConfiguration
    {

        public string RabbitLocation { get; private set; } = "rabbit.example";

        public string RabbitUser { get; private set; } = "<RABBIT_USER>";

        public string RabbitPass { get; private set; } = "<RABBIT_PASSWORD>";

        public string VirtualHost { get; private set; } = "latest";

        public QueuSystemConfiguration(IRabbitConfiguration Config)
        {
            VirtualHost = Config.VirtualHost;
            RabbitLocation = Config.RabbitLocation;
        }

    }


}
