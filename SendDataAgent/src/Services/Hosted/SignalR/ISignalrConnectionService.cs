using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.SignalR
{
    /// <summary>
    /// A service that stablish and control the SignalR connection with Cosmos Hub
    /// </summary>
    public interface ISignalrConnectionService
        : IHostedService
    {
        /// <summary>
        /// Verify connection and starts manualy if the stablished connection was lost.
        /// </summary>
        /// <returns></returns>
        Task<bool> BootStrap();
        /// <summary>
        /// Restart the hub connection.
        /// </summary>
        /// <returns></returns>
        Task RestartHubConnection();
    }
}
