/*
 * Runs a remote command queued by the scheduler service. Any exception the command throws is
 * logged and sent back over the hub as an Error status instead of propagating.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using Serilog;
using SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract;
using SendDataAgent.Services.Hosted.SignalR;
using SendDataAgent.Services.Hosted.SignalR.Dto;
using SendDataAgent.Services.IntegrationTasks.RemoteCommandProcessing;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    public class ProcessRemoteCommandAsyncJob : AbastractJobBase
    {
        public const string messageDataName = "Execution";
        /// <summary>
        /// Kept apart from the logger given to the base class and used for the error log below.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IRemoteCommandProcessingService _remoteCommandProcessingService;
        private readonly ISignalrConnectionClient _signalrConnectionClient;

        public ProcessRemoteCommandAsyncJob(ILogger logger, IRemoteCommandProcessingService remoteCommandProcessingService,
             ISignalrConnectionClient signalrConnectionClient) : base(logger)
        {
            _logger = logger;
            _remoteCommandProcessingService = remoteCommandProcessingService;
            _signalrConnectionClient = signalrConnectionClient;

        }
        public override async Task ExecuteJob(IJobExecutionContext context)
        {
            // Read under the same key that EnqueuNewRemoteCommandProcessingJob stores it with.
            var receivedExecution = context.MergedJobDataMap.GetString(messageDataName);
            try
            {
                await _remoteCommandProcessingService.Execute(receivedExecution, context.CancellationToken);

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Houve um erro ao processar o comando remoto");
                // The raw execution string is echoed back as CommandExecution along with the
                // exception message. An exception thrown while sending this status is not caught
                // here.
                await _signalrConnectionClient.SendRemoteCommandStatus(new SendDataAgentUpdateRemoteStatusLog()
                {
                    CommandExecution = receivedExecution,
                    Status = SendDataAgentRemoteCommandExecutionStatus.Error,
                    StatusMessage = ex.Message
                });
            }
        }
    }
}
