/*
 * Handles one incoming job message. It confirms this machine with the portal, parses the message
 * into a JobExecutionRequest and tells the portal the run is starting. It then hands the raw
 * message to the scheduler as a database or file job. Each step must succeed before the next, and
 * a failure is logged and returns (false, null) so nothing is scheduled. CheckMachineToken is
 * public and can also be called on its own.
 */
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Services.Hosted.Quartz;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using Serilog;

namespace SendDataAgent.Services.Portal;

public class MessageProcessingService : IMessageProcessingService
{
  #region Dependencies    
  private readonly ILogger _logger;
  private readonly ICosmosConfiguration _cosmosConfiguration;  
  private readonly IUserConfiguration _userConfiguration;    
  private readonly IFileProcessingWebHandlerService _fileProcessingWebHandler;
  private readonly IAgentSchedulerService _agentSchedulerService;
  private readonly IWebRequestService _webRequestService;
  #endregion
  
  #region Constructor
  public MessageProcessingService(ILogger logger,
    ICosmosConfiguration cosmosConfiguration,
    IUserConfiguration userConfiguration,            
    IFileProcessingWebHandlerService fileProcessingWebHandler,
    IAgentSchedulerService agentSchedulerService,
    IWebRequestService webRequestService)
  {
    _logger = logger;    
    _cosmosConfiguration = cosmosConfiguration;    
    _userConfiguration = userConfiguration;    
    _fileProcessingWebHandler = fileProcessingWebHandler;
    _agentSchedulerService = agentSchedulerService;
    _webRequestService = webRequestService;
  }
  #endregion

  public async Task<(bool success, JobExecutionRequest? jobexecution)> ProcessIncomingMessage(string message, CancellationToken cancellationToken)
  {
    // The machine check runs before the message is parsed, so a blocked machine rejects every
    // message, valid or not.
    var (machineAllowed, machineMessage) = await CheckMachineToken(cancellationToken);
    if (!machineAllowed)
    {
      _logger.Fatal("Erro Fatal, não foi possivel validar esta máquina - " + machineMessage);
      return (false, null);
    }
    
    JobExecutionRequest? jobExecutionResponse = null;
    try
    {
      // Invalid JSON leaves the result null; the literal JSON null does too, and a message without
      // JobExecution is discarded by the same check below.
      jobExecutionResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JobExecutionRequest>(message);
    }
    catch (Newtonsoft.Json.JsonException)
    {
      // Left null, so the message is discarded below.
    }
    if (jobExecutionResponse != null && jobExecutionResponse.JobExecution != null)
    {
      // Cancellation here throws OperationCanceledException to the caller instead of returning
      // (false, null).
      cancellationToken.ThrowIfCancellationRequested();
      // The portal must accept the begin call before the job is scheduled; a refusal stops the
      // message here.
      var (beginSuccess, beginMessage) = await _fileProcessingWebHandler.BeginSendAgentProcessAsync(jobExecutionResponse.JobExecution, _userConfiguration.Token, cancellationToken);
      if (!beginSuccess)
      {
        _logger.Error("Não foi possivel iniciar o processamento da mensagem recebida, a terefa será cancelada - [INTERNA] - " + beginMessage);
        return (false, null);
      }
    }
    else
    {
      _logger.Information("Não foi possivel deserializar corretamente a mensagem recebida, mensagem esta sendo descartada");
      return (false, null);        
    }

    // The null-forgiving operator holds because the else branch returned; any Type other than
    // Database, not only an explicit file type, is scheduled as a file job.
    if (jobExecutionResponse!.Type == JobExecutionRequest.ExecutionRequestType.Database)
    {
      // The scheduler receives the original message string, not the parsed object, together with
      // the JobExecution value.
      await _agentSchedulerService.TriggerProcessDatabaseJob(message, jobExecutionResponse.JobExecution);            
    }
    else //File
    {
      await _agentSchedulerService.TriggerProcessFileJob(message, jobExecutionResponse.JobExecution);              
    }

    return (true, jobExecutionResponse);
  }

  
  /// <summary>
  /// Verifica se a máquina foi bloqueada pela empresa cliente caso tenha atingido o numero limite de máquinas    
  /// </summary>
  /// <returns>Sucesso e Mensagem de erro caso tenha ocorrido verificação mal sucedida</returns>
  public async Task<(bool success, string message)> CheckMachineToken(CancellationToken cancellationToken = default)
  {
    try
    {
      // Posts the agent token, agent version and fingerprint; any exception from building the body
      // or sending it becomes (false, message) in the catch below.
      var (checkresult, checkmessage) = await _webRequestService.WebPostRequestAsync(MethodUri: "api/SendDataAgentActions/CheckMachineToken", 
        data: Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
          dataAgentId = _userConfiguration.Token,
          agentVersion = _cosmosConfiguration.GetAgentVersion(), 
          fingerPrint = _cosmosConfiguration.GetFingerPrint(_userConfiguration.Token)
        }),
        cancellationToken);

      if (!checkresult)
      {
        return (false, checkmessage);
      }

      // The portal's response body is dropped on success, so the message is null.
      return (true, null);
    }
    catch (Exception e)
    {
      return (false, e.Message);
    }
  }
}
