using Newtonsoft.Json;
using Quartz;
using SendDataAgent.Services.DataBaseProccesing;
using SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract;
using SendDataAgent.Services.Hosted.Rabbit;
using Serilog;
using System;
using System.Text;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    /// <summary>
    /// DisallowConcurrentExecution keeps two instances of this job with the same key from running
    /// together, so queued extractions run one at a time.
    /// </summary>
    [DisallowConcurrentExecution()]
    public class ProcessDatabaseAgentJob : AbastractJobBase
    {
        private readonly ILogger _logger;
        private readonly DatabaseProcessingService _databaseProcessingService;
        private readonly RabbitConnection _connection;

        public ProcessDatabaseAgentJob(ILogger logger,RabbitConnection connection, DatabaseProcessingService databaseProcessingService)
        {
            _logger = logger;
            _databaseProcessingService = databaseProcessingService;
            _connection = connection;
        }
        /// <summary>
        /// Builds the execution parameters from the merged job data map, runs the extraction and
        /// then acknowledges the RabbitMQ delivery.
        /// </summary>
        public async override Task ExecuteJob(IJobExecutionContext context)
        {
            // DeliveryTag is read as a double and cast to ulong. A tag above 2^53 would lose
            // precision in the double and ack the wrong delivery. JobExecution is kept both as raw
            // JSON and as the deserialized request.
            var data = new DatabaseExecutionParams()
            {
                CancellationToken = context.CancellationToken,
                deliveryTag = (ulong)context.MergedJobDataMap.GetDouble("DeliveryTag"),
                jobExectutionAttempt = context.MergedJobDataMap.GetInt("JobExectutionAttempt"),
                jobExecutionJson = context.MergedJobDataMap.GetString("JobExecution"),
                JobExecutionRequest = JsonConvert.DeserializeObject<JobExecutionRequest>(context.MergedJobDataMap.GetString("JobExecution"))
            };
            try
            {
                
                await _databaseProcessingService.Execute(data);
            }
            finally
            {
                // The ack sits in finally, so the message leaves the queue even when processing
                // throws. A failed job is reported to the portal but never redelivered.
                _connection.Chanel.BasicAck(data.deliveryTag, false);
            }


        }
    }
}
