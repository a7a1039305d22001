/*
 * Bundles what FileProcessingService.Execute needs for one run: the job request that drives each
 * stage, a JSON string and the cancellation token.
 */
using System.Threading;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;

namespace SendDataAgent.Services.IntegrationTasks.FileProcessing.Dto
{
    public class FileExecutionParams
    {
        public string jobExecutionJson { get; set; }
        public JobExecutionRequest JobExecutionRequest { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
