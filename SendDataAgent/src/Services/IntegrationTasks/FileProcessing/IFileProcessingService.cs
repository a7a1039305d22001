using SendDataAgent.Services.IntegrationTasks.FileProcessing.Dto;
using System.Threading.Tasks;

namespace SendDataAgent.Services.IntegrationTasks.FileProcessing
{
    /// <summary>
    /// Represents a service that handles the file scanning, result and data control to decide wheteher it should process whole documents or if it require specific file types processing.
    /// </summary>
    public interface IFileProcessingService
    {
        /// <summary>
        /// Executes the scan on file system and process the file each type processable in a zip file and a text file containing the list of files to identify indexes correlated.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task Execute(FileExecutionParams request);
    }
}
