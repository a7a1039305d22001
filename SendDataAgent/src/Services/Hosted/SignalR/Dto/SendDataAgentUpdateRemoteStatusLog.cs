/*
 * Status update for a remote command execution, sent by SendRemoteCommandStatus to the hub.
 */
namespace SendDataAgent.Services.Hosted.SignalR.Dto
{
    public class SendDataAgentUpdateRemoteStatusLog
    {
        public string CommandExecution { get; set; }
        public SendDataAgentRemoteCommandExecutionStatus Status { get; set; }
        public string StatusMessage { get; set; }
    }
}
