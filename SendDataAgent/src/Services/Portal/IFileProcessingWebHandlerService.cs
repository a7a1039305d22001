using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Portal
{
    /// <summary>
    /// Represents a service capable to atualize and control file processing status on the Cosmos Hub server through WebAPI.
    /// </summary>
    public interface IFileProcessingWebHandlerService
    {
        /// <summary>
        /// Send begin job execution process to Cosmos Hub.
        /// </summary>
        /// <param name="JobExecutionId"></param>
        /// <param name="AgentToken"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<(bool success, string message)> BeginSendAgentProcessAsync(string JobExecutionId, string AgentToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends the close job execution process to Cosmos Hub.
        /// </summary>
        /// <param name="JobExectutionAttempt"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<(bool success, string message)> CloseSendAgentProcessAsync(string JobExectutionAttempt, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends to Cosmos Hub the close job execution process with the file reference on it.
        /// </summary>
        /// <param name="ServerFileName"></param>
        /// <param name="JobExecutionId"></param>
        /// <param name="TxtFile"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<(bool success, string message)> ConfirmFileAsync(string ServerFileName, string JobExecutionId, string TxtFile, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Sends to Cosmos Hub the close job execution process with the file reference and a list of processed file on Txt file references on it.
        /// </summary>
        /// <param name="ServerFileName"></param>
        /// <param name="JobExecutionId"></param>
        /// <param name="TxtFiles"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<(bool success, string message)> ConfirmFileAsync(string ServerFileName, string JobExecutionId, System.Collections.Generic.List<string> TxtFiles, CancellationToken cancellationToken = default);
        /// <summary>
        /// Sends to Cosmos Hub the close job execution process without any file reference on it.
        /// </summary>
        /// <param name="JobExectutionAttempt"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<(bool success, string message)> CloseSendAgentProcessNoFileAsync(string JobExectutionAttempt, CancellationToken cancellationToken = default);
    }
}
