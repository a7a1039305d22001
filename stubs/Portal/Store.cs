// Stand-in for the company's portal (the server that commands the agents): in-memory record of what the agents sent.
namespace Portal;

public class AgentInfo
{
    public string Token { get; set; }
    public string CompanyToken { get; set; }
    public int CompanyId { get; set; }
    public string Name { get; set; }
}

public class TusUpload
{
    public string FileName;
    public long Length;
    public long Offset;
    public string PartPath;
}

public class Store
{
    static readonly string[] Kinds =
    {
        "logs", "remoteCommandLogs", "configurationRequests", "machineChecks", "begins", "closes",
        "closesNoFile", "confirms", "confirmBatches", "uploads"
    };

    readonly object gate = new();
    readonly Dictionary<string, string> connected = new();
    readonly Dictionary<string, List<object>> lists = Kinds.ToDictionary(k => k, k => new List<object>());

    public readonly Dictionary<string, string> Commands = new();
    public readonly Dictionary<string, TusUpload> TusUploads = new();
    public volatile string TusFail = "off";

    public void Connect(string connectionId, string token)
    {
        lock (gate) connected[connectionId] = token;
    }

    public void Disconnect(string connectionId)
    {
        lock (gate) connected.Remove(connectionId);
    }

    public int ConnectedCount { get { lock (gate) return connected.Count; } }

    public void Add(string kind, object entry)
    {
        lock (gate) lists[kind].Add(entry);
    }

    public Dictionary<string, object> Snapshot()
    {
        lock (gate)
        {
            var result = new Dictionary<string, object>
            {
                ["connectedAgents"] = connected.Values.ToList()
            };
            foreach (var kv in lists) result[kv.Key] = kv.Value.ToList();
            return result;
        }
    }

    public void Clear()
    {
        lock (gate)
            foreach (var l in lists.Values) l.Clear();
    }
}
