/*
 * Quartz job that deserializes the JobExecution entry of the merged data map and passes it, with
 * the raw JSON and the job's cancellation token, to the injected file processing service. Unlike
 * the database job it carries no DisallowConcurrentExecution attribute, so Quartz may run several
 * instances at once.
 */
using Newtonsoft.Json;
using Quartz;
using SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using SendDataAgent.Services.IntegrationTasks.FileProcessing;
using SendDataAgent.Services.IntegrationTasks.FileProcessing.Dto;
using Serilog;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    /// <summary>
    /// Runs a file extraction with the execution data that AgentSchedulerService put on the trigger.
    /// </summary>
    public class ProcessFileAgentJob : AbastractJobBase
    {
        private readonly IFileProcessingService _fileProcessingService;

        public ProcessFileAgentJob(ILogger logger, IFileProcessingService fileProcessingService) : base(logger)
        {
            _fileProcessingService = fileProcessingService;
        }

        public override async Task ExecuteJob(IJobExecutionContext context)
        {
            // The JSON string is read twice from the data map; a missing or malformed entry makes
            // deserialization throw, and the base class wraps that error.
            await _fileProcessingService.Execute(new FileExecutionParams()
            {
                CancellationToken = context.CancellationToken,
                jobExecutionJson = context.MergedJobDataMap.GetString("JobExecution"),
                JobExecutionRequest = JsonConvert.DeserializeObject<JobExecutionRequest>(context.MergedJobDataMap.GetString("JobExecution"))
            });
        }
    }
}
