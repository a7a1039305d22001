/*
 * Wraps the portal's job-execution endpoints. Each method serializes a small anonymous object with
 * Newtonsoft.Json, or sends an empty body, and posts it through IWebRequestService. The (success,
 * message) pair from that service is returned unchanged. MessageProcessingService calls
 * BeginSendAgentProcessAsync before scheduling a job. The confirm and close calls identify the
 * same run by its JobExecutionId.
 */
using SendDataAgent.Configurations.Interfaces;
using Serilog;

namespace SendDataAgent.Services.Portal;

public class FileProcessingWebHandlerService : IFileProcessingWebHandlerService
{
  #region Dependencies    
  private readonly IUserConfiguration _userConfiguration;  
  private readonly ICosmosConfiguration? _cosmosConfiguration;
  private readonly ILogger _logger;
  private readonly IWebRequestService _webRequestService;
  #endregion  
  
  #region Constructors
  public FileProcessingWebHandlerService(ILogger logger, 
    IWebRequestService webRequestService,
    ICosmosConfiguration cosmosConfiguration, 
    IUserConfiguration userConfiguration)
  {
    _logger = logger;
    _cosmosConfiguration = cosmosConfiguration;
    _userConfiguration = userConfiguration;
    _webRequestService = webRequestService;
  }
  #endregion
  
  /// <summary>
  /// Anonymous property names become the JSON keys as written, so the body is
  /// {"JobExecutionId":…,"ServerFileName":…,"Txtfile":…,"Extension":".zip"}; the extension is fixed
  /// to .zip whatever the file.
  /// </summary>
  public async Task<(bool success, string message)> ConfirmFileAsync(string ServerFileName, string JobExecutionId, string TxtFile, CancellationToken cancellationToken = default){    
    return await _webRequestService.WebPostRequestAsync(MethodUri: "api/SendDataAgentActions/ConfirmFiles", 
      data: Newtonsoft.Json.JsonConvert.SerializeObject(new { JobExecutionId, ServerFileName, Txtfile = TxtFile , Extension = ".zip"}),
      cancellationToken: cancellationToken);
  }
  
  /// <summary>
  /// Batch form of the overload above: it posts to ConfirmFilesBatch with the list under the key
  /// Txtfiles; an empty list is serialized as [] and still sent.
  /// </summary>
  public async Task<(bool success, string message)> ConfirmFileAsync(string ServerFileName, string JobExecutionId, List<string> TxtFiles, CancellationToken cancellationToken = default){    
    return await _webRequestService.WebPostRequestAsync(MethodUri: "api/SendDataAgentActions/ConfirmFilesBatch", 
      data: Newtonsoft.Json.JsonConvert.SerializeObject(new { JobExecutionId, ServerFileName, Txtfiles = TxtFiles , Extension = ".zip"}),
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Sends beginExecution = true with a fixed message text and the agent token; a false result
  /// keeps MessageProcessingService from scheduling the job.
  /// </summary>
  public async Task<(bool success, string message)> BeginSendAgentProcessAsync(string JobExecutionId, string AgentToken, CancellationToken cancellationToken = default){
    return await _webRequestService.WebPostRequestAsync(MethodUri: "api/SendDataAgentActions/BeginExecution", 
      data: Newtonsoft.Json.JsonConvert.SerializeObject(new {JobExecutionId, message = "Tentantiva de execução", AgentToken, beginExecution = true }),
      cancellationToken: cancellationToken);    
  }

  public async Task<(bool success, string message)> CloseSendAgentProcessAsync(string JobExecutionId, CancellationToken cancellationToken = default)
  {
    // The job id goes into the path inside parentheses, e.g. JobExecutionId "42" posts to
    // api/SendDataAgentActions/CloseTransaction(42), with an empty string as body.
    return await _webRequestService.WebPostRequestAsync(MethodUri: $"api/SendDataAgentActions/CloseTransaction({JobExecutionId})",
      data: "", cancellationToken);    
  }

  public async Task<(bool success, string message)> CloseSendAgentProcessNoFileAsync(string JobExecutionId, CancellationToken cancellationToken = default)
  {
    // Same shape as CloseSendAgentProcessAsync, but the id goes into the path of the
    // CloseTransactionNoFile endpoint.
    return await _webRequestService.WebPostRequestAsync(MethodUri: $"api/SendDataAgentActions/CloseTransactionNoFile({JobExecutionId})",
      data: "", cancellationToken);    
  }
}
