/*
 * Holds the service name that WindowsService saves to servicesettings.json.
 */
namespace SendDataAgent.Windows.Services.WindowsServices
{
    public class ServiceConfiguration
    {
        public string ServiceName { get; set; }
    }
}
