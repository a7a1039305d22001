/*
 * Status codes for remote command execution, numbered from 3 rather than 0.
 */
namespace SendDataAgent.Services.Hosted.SignalR.Dto
{
    public enum SendDataAgentRemoteCommandExecutionStatus : int
    {
        Processing = 3,
        Error = 4,
        Complete = 5
    }
}
