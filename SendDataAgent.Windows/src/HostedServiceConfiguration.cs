/*
 * Plain property bag for the configure flag, the verbose flag and the two token strings.
 */
namespace SendDataAgent.Windows
{
    public class HostedServiceConfiguration
    {
        public bool configure { get; set; }

        public bool verbose { get; set; }

        public string agentToken { get; set; }

        public string companyToken { get; set; }
    }
}
