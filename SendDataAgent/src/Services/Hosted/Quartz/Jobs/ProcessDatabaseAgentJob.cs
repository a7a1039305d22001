/*
 * Quartz job that turns the JobExecution entry of the merged job data map into execution
 * parameters and hands them to the injected database processing service.
 * DisallowConcurrentExecution makes Quartz run at most one instance per job key at a time. Any
 * failure, including bad JSON, is wrapped by the base class.
 */
using Newtonsoft.Json;
using Quartz;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract;
using Serilog;
using System;
using System.Text;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    [DisallowConcurrentExecution()]
    public class ProcessDatabaseAgentJob : AbastractJobBase
    {
        private readonly ILogger _logger;
        private readonly IDatabaseProcessingService _databaseProcessingService;

        public ProcessDatabaseAgentJob(ILogger logger, IDatabaseProcessingService databaseProcessingService) : base(logger)
        {
            _logger = logger;
            _databaseProcessingService = databaseProcessingService;
        }
        /// <summary>
        /// Builds the execution parameters from the merged job data map and runs the extraction.
        /// </summary>
        public async override Task ExecuteJob(IJobExecutionContext context)
        {
            // JobExecution is kept both as raw JSON and as the deserialized request.
            var data = new DatabaseExecutionParams()
            {
                CancellationToken = context.CancellationToken,
                jobExecutionJson = context.MergedJobDataMap.GetString("JobExecution"),
                JobExecutionRequest = JsonConvert.DeserializeObject<JobExecutionRequest>(context.MergedJobDataMap.GetString("JobExecution"))
            };
            // The Quartz cancellation token is passed through, so an interrupt of the job is
            // visible to the service.
            await _databaseProcessingService.Execute(data);
        }
    }
}
