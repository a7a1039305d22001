// Stand-in for the company's portal (the server that commands the agents): HTTP routes, tus upload and control routes.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Portal;
using Portal.Hubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton<Store>();
var app = builder.Build();

var store = app.Services.GetRequiredService<Store>();
var agents = app.Configuration.GetSection("Agents").Get<List<AgentInfo>>() ?? new List<AgentInfo>();
var uploadFolder = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, app.Configuration["UploadFolder"] ?? "uploads"));
Directory.CreateDirectory(uploadFolder);
var pascal = new JsonSerializerOptions();

AgentInfo FindAgent(HttpRequest r, string tokenHeader = "AgentToken")
{
    var auth = r.Headers.Authorization.ToString();
    var company = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : auth.Trim();
    var token = r.Headers[tokenHeader].ToString().Trim();
    return agents.FirstOrDefault(a => string.Equals(a.Token, token, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.CompanyToken, company, StringComparison.OrdinalIgnoreCase));
}

async Task<object> ReadBody(HttpRequest r)
{
    using var reader = new StreamReader(r.Body, Encoding.UTF8);
    var text = await reader.ReadToEndAsync();
    if (string.IsNullOrWhiteSpace(text)) return null;
    try { return JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { return text; }
}

async Task<IResult> Record(string kind, HttpRequest r)
{
    store.Add(kind, new { agentToken = r.Headers["AgentToken"].ToString(), body = await ReadBody(r) });
    return Results.Ok();
}

app.MapHub<SendDataAgentHub>("/Hubs/SendDataAgentHub");

// Agent actions
app.MapPost("api/SendDataAgentActions/GetConfiguration", async (HttpRequest r) =>
{
    var agent = FindAgent(r);
    store.Add("configurationRequests", new { agentToken = r.Headers["AgentToken"].ToString(), body = await ReadBody(r), accepted = agent != null });
    if (agent == null) return Results.Text("Unknown agent or company token", statusCode: 401);
    return Results.Json(new
    {
        agent.Token, agent.CompanyId, agent.Name, Id = agents.IndexOf(agent) + 1, AgentPoolId = 1, Description = ""
    }, pascal);
});

app.MapPost("api/SendDataAgentActions/CheckMachineToken", async (HttpRequest r) =>
{
    var agent = FindAgent(r);
    store.Add("machineChecks", new { agentToken = r.Headers["AgentToken"].ToString(), body = await ReadBody(r), accepted = agent != null });
    return agent == null ? Results.Text("Unknown agent or company token", statusCode: 401) : Results.Ok();
});

app.MapPost("api/SendDataAgentActions/BeginExecution", (HttpRequest r) => Record("begins", r));
app.MapPost("api/SendDataAgentActions/ConfirmFiles", (HttpRequest r) => Record("confirms", r));
app.MapPost("api/SendDataAgentActions/ConfirmFilesBatch", (HttpRequest r) => Record("confirmBatches", r));
app.MapPost("api/SendDataAgentActions/CloseTransaction({id})", (string id, HttpRequest r) =>
{
    store.Add("closes", new { id, agentToken = r.Headers["AgentToken"].ToString() });
    return Results.Ok();
});
app.MapPost("api/SendDataAgentActions/CloseTransactionNoFile({id})", (string id, HttpRequest r) =>
{
    store.Add("closesNoFile", new { id, agentToken = r.Headers["AgentToken"].ToString() });
    return Results.Ok();
});

app.MapGet("api/SendDataAgentRemoteCommand/GetCommand({id})", (string id) =>
{
    lock (store.Commands)
        return store.Commands.TryGetValue(id, out var json) ? Results.Content(json, "application/json") : Results.NotFound();
});

// tus 1.0 upload
void RecordUpload(string original, string serverName, string method) =>
    store.Add("uploads", new { originalName = original, serverName, path = Path.Combine(uploadFolder, serverName), method });

void CompleteTus(TusUpload u)
{
    File.Move(u.PartPath, Path.Combine(uploadFolder, u.FileName), true);
    RecordUpload(u.FileName, u.FileName, "tus");
}

app.MapPost("api/FileManagerChunked", (HttpContext ctx) =>
{
    if (store.TusFail == "create") return Results.Text("Upload failure switched on", statusCode: 500);
    var h = ctx.Request.Headers;
    long.TryParse(h["Upload-Length"].ToString(), out var length);
    var id = Guid.NewGuid().ToString("N");
    var name = id;
    foreach (var pair in h["Upload-Metadata"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries))
    {
        var parts = pair.Trim().Split(' ', 2);
        if (parts[0] == "filename" && parts.Length == 2) name = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
    }
    var upload = new TusUpload { FileName = Path.GetFileName(name), Length = length, PartPath = Path.Combine(uploadFolder, id + ".part") };
    File.WriteAllBytes(upload.PartPath, Array.Empty<byte>());
    if (length == 0) CompleteTus(upload);
    else lock (store.TusUploads) store.TusUploads[id] = upload;
    var req = ctx.Request;
    ctx.Response.Headers["Location"] = $"{req.Scheme}://{req.Host}{req.PathBase}/api/FileManagerChunked/{id}";
    ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
    return Results.StatusCode(201);
});

app.MapMethods("api/FileManagerChunked/{id}", new[] { "PATCH" }, async (string id, HttpContext ctx) =>
{
    ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
    if (store.TusFail == "upload") return Results.Text("Upload failure switched on", statusCode: 500);
    TusUpload u;
    lock (store.TusUploads) store.TusUploads.TryGetValue(id, out u);
    if (u == null) return Results.NotFound();
    if (!long.TryParse(ctx.Request.Headers["Upload-Offset"].ToString(), out var offset) || offset != u.Offset)
        return Results.StatusCode(409);
    await using (var fs = new FileStream(u.PartPath, FileMode.Append))
    {
        await ctx.Request.Body.CopyToAsync(fs);
        u.Offset = fs.Position;
    }
    if (u.Offset >= u.Length)
    {
        lock (store.TusUploads) store.TusUploads.Remove(id);
        CompleteTus(u);
    }
    ctx.Response.Headers["Upload-Offset"] = u.Offset.ToString();
    return Results.NoContent();
});

// Form upload (fallback)
app.MapPost("api/FileManager", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    var names = new Dictionary<string, string>();
    foreach (var file in form.Files)
    {
        var original = Path.GetFileName(file.FileName);
        var serverName = $"{Guid.NewGuid():N}_{original}";
        await using (var fs = File.Create(Path.Combine(uploadFolder, serverName)))
            await file.CopyToAsync(fs);
        RecordUpload(original, serverName, "form");
        names[original] = serverName;
    }
    return Results.Json(names);
}).DisableAntiforgery();

// Control routes for a person or a test
app.MapPost("control/send/{method}", async (string method, HttpRequest r, IHubContext<SendDataAgentHub> hub) =>
{
    using var reader = new StreamReader(r.Body, Encoding.UTF8);
    var text = await reader.ReadToEndAsync();
    switch (method)
    {
        case "NewJobExecution":
        case "NewRemoteCommand":
        case "CancelJobExecution":
            await hub.Clients.All.SendAsync(method, text);
            break;
        case "NewVersionAvailable":
            await hub.Clients.All.SendAsync(method);
            break;
        default:
            return Results.Text("Unknown method", statusCode: 400);
    }
    return Results.Ok(store.ConnectedCount);
});

app.MapPut("control/commands/{id}", async (string id, HttpRequest r) =>
{
    using var reader = new StreamReader(r.Body, Encoding.UTF8);
    var json = await reader.ReadToEndAsync();
    lock (store.Commands) store.Commands[id] = json;
    return Results.Ok();
});

app.MapPost("control/tus-fail/{step}", (string step) =>
{
    store.TusFail = step;
    return Results.Ok(step);
});

app.MapGet("control/received", () => Results.Json(store.Snapshot()));
app.MapDelete("control/received", () => { store.Clear(); return Results.Ok(); });

app.Run();
