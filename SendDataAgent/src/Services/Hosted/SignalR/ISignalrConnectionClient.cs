using SendDataAgent.Services.Hosted.SignalR.Dto;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.SignalR
{
    /// <summary>
    /// Represents the service that handle the SignalR Events endpoints from Cosmos Hub.
    /// </summary>
    public interface ISignalrConnectionClient
    {
        /// <summary>
        /// New application available event
        /// </summary>
        event EventHandler NewApplicationAvailable;
        /// <summary>
        /// Send Status atualization to Cosmos Hub
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        Task SendStatus(SendDataAgentAttemptLog log);
        /// <summary>
        /// Send remote command status atualization to Cosmos Hub
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        Task SendRemoteCommandStatus(SendDataAgentUpdateRemoteStatusLog log);
    }
}
