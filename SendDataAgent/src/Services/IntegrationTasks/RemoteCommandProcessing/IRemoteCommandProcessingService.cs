using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.IntegrationTasks.RemoteCommandProcessing
{
    /// <summary>
    /// Represents a service to execute remote commands
    /// </summary>
    public interface IRemoteCommandProcessingService
    {
        /// <summary>
        /// Execute command
        /// </summary>
        /// <param name="execution"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task Execute(string execution, CancellationToken cancellationToken);
    }
}
