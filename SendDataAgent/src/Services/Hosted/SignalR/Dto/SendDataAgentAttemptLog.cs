/*
 * Log message for one job execution, sent by SendStatus; IsError defaults to false.
 */
namespace SendDataAgent.Services.Hosted.SignalR.Dto
{
    public class SendDataAgentAttemptLog
    {
        public string JobExecutionId { get; set; }
        public string AgentLogText { get; set; }
        public bool IsError { get; set; } = false;
    }
}
