/*
 * Processes a message queued by the scheduler service and, on success, tells the hub that the
 * agent has picked up the job.
 */
using System.Threading.Tasks;
using Quartz;
using Serilog;
using SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract;
using SendDataAgent.Services.Hosted.SignalR;
using SendDataAgent.Services.Hosted.SignalR.Dto;
using SendDataAgent.Services.Portal;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    public class ProcessIncomingMessageJob : AbastractJobBase
    {
        /// <summary>
        /// This data map key is shared with the scheduler service; renaming it on one side only
        /// loses the message.
        /// </summary>
        public const string messageDataName = "ReceivedMessage";
        private readonly IMessageProcessingService _messageProcessingService;
        private readonly ISignalrConnectionClient _signalrConnectionClient;

        public ProcessIncomingMessageJob(IMessageProcessingService messageProcessingService,
            ISignalrConnectionClient signalrConnectionClient,
            Serilog.ILogger logger) : base(logger)
        {

            _messageProcessingService = messageProcessingService;
            _signalrConnectionClient = signalrConnectionClient;
        }

        public override async Task ExecuteJob(IJobExecutionContext context)
        {
            // The key matches the one EnqueuNewMessageProcessingJob uses when building the job.
            var message = context.MergedJobDataMap.GetString(messageDataName);
            var result = await _messageProcessingService.ProcessIncomingMessage(message, context.CancellationToken);

            // On failure nothing is sent. On success the status log carries the execution id and
            // the job id from the processed message.
            if (result.success)
            {
                await _signalrConnectionClient.SendStatus(new SendDataAgentAttemptLog()
                {
                    JobExecutionId = result.jobexecution.JobExecution,
                    AgentLogText = $"Nova tarefa {result.jobexecution.JobId} recebida pelo agente, iniciando processamento"
                });
            }
        }
    }
}
