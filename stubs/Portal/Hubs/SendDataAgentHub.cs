// Stand-in for the company's portal (the server that commands the agents): the hub the agents connect to.
using Microsoft.AspNetCore.SignalR;

namespace Portal.Hubs;

public class SendDataAgentAttemptLog
{
    public string JobExecutionId { get; set; }
    public string AgentLogText { get; set; }
    public bool IsError { get; set; }
}

public class SendDataAgentUpdateRemoteStatusLog
{
    public string CommandExecution { get; set; }
    public int Status { get; set; }
    public string StatusMessage { get; set; }
}

public class SendDataAgentHub(Store store) : Hub
{
    public override Task OnConnectedAsync()
    {
        store.Connect(Context.ConnectionId, Context.GetHttpContext()?.Request.Headers["AgentToken"].ToString());
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        store.Disconnect(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public void SaveLog(SendDataAgentAttemptLog log) => store.Add("logs", log);

    public void SaveRemoteCommandLog(SendDataAgentUpdateRemoteStatusLog log) => store.Add("remoteCommandLogs", log);
}
