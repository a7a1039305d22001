using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Portal
{
    /// <summary>
    /// Represents a service to process messages.
    /// </summary>
    public interface IMessageProcessingService
    {
        /// <summary>
        /// Process a new message and returns the <see cref="JobExecutionRequest"/> representation to the given message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<(bool success, JobExecutionRequest jobexecution)> ProcessIncomingMessage(string message, CancellationToken cancellationToken);
        Task<(bool success, string message)> CheckMachineToken(CancellationToken cancellationToken = default);
    }
}
