/*
 * Runs one database command requested by the server. It fetches the command definition by
 * execution id, decrypts the stored password using the company id, runs the command through the
 * database runner, and reports each outcome over SignalR. Every report is also written to the log,
 * at error level when its status is Error. A failed fetch, a cancellation or an unsuccessful run
 * is reported as an Error status and ends the method with a return rather than an exception, so
 * the caller learns the outcome only from the status messages sent to the server.
 */
using System.Threading;
using System.Threading.Tasks;
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Services.Hosted.Cryptography;
using SendDataAgent.Services.Hosted.DatabaseRunner;
using SendDataAgent.Services.Hosted.SignalR;
using SendDataAgent.Services.Hosted.SignalR.Dto;
using SendDataAgent.Services.IntegrationTasks.RemoteCommandProcessing.DTO;
using SendDataAgent.Services.Portal;

namespace SendDataAgent.Services.IntegrationTasks.RemoteCommandProcessing
{
    public class RemoteCommandProcessingService : IRemoteCommandProcessingService
    {
        private readonly ISignalrConnectionClient _signalrConnectionClient;
        private readonly ICryptographyService _cryptographyService;
        private readonly Serilog.ILogger _logger;
        private readonly IUserConfiguration _userConfiguration;
        private readonly IWebRequestService _webRequestService;
        private readonly IDatabaseRunnerService _databaseRunnerService;

        public RemoteCommandProcessingService(ISignalrConnectionClient signalrConnectionClient, ICryptographyService cryptographyService, Serilog.ILogger logger, IUserConfiguration userConfiguration, IWebRequestService webRequestService, IDatabaseRunnerService databaseRunnerService)
        {
            _signalrConnectionClient = signalrConnectionClient;
            _cryptographyService = cryptographyService;
            _logger = logger;
            _userConfiguration = userConfiguration;
            _webRequestService = webRequestService;
            _databaseRunnerService = databaseRunnerService;
        }

        public async Task Execute(string execution, CancellationToken cancellationToken)
        {
            // The execution string is used both to build the fetch URL and as the id on every
            // status message.
            var (isValidExecution, errorMessage, remoteExecution) = await _getExecution(execution, cancellationToken);
            if (!isValidExecution)
            {
                await _sendStatusAndLog(new SendDataAgentUpdateRemoteStatusLog
                {
                    CommandExecution = execution,
                    Status = SendDataAgentRemoteCommandExecutionStatus.Error,
                    StatusMessage = $"Houve um problema ao obter a execução do servidor - {errorMessage}"
                });
                return;
            }

            // The Processing status is sent before the cancellation check, so a cancelled run
            // reports Processing and then Error.
            await _sendStatusAndLog(new SendDataAgentUpdateRemoteStatusLog
            {
                CommandExecution = execution,
                Status = SendDataAgentRemoteCommandExecutionStatus.Processing,
                StatusMessage = "Processamento da execução terminada."
            });

            // This is the only cancellation check before the command runs; after this the token is
            // only passed on to the runner.
            if (cancellationToken.IsCancellationRequested)
            {
                await _sendStatusAndLog(new SendDataAgentUpdateRemoteStatusLog
                {
                    CommandExecution = execution,
                    Status = SendDataAgentRemoteCommandExecutionStatus.Error,
                    StatusMessage = "Cancelamento requisitado via cancelation token."
                });
                return;
            }


            // Only the success flag and the message are used; the third element of the result is
            // discarded.
            var (isSuccess, message, _) = await _databaseRunnerService.RunCommand(new Hosted.DatabaseRunner.DTO.DatabaseRunnerCommandRequest
            {
                Command = remoteExecution.Command,
                DbType = remoteExecution.DbType,
                HostName = remoteExecution.DatabaseLocation,
                InitialCatalog = remoteExecution.InitialCatalog,
                Parameters = remoteExecution.ExecutionProperties,
                Password = _cryptographyService.decryptFromMD5(_userConfiguration.CompanyId.ToString(),remoteExecution.EncryptedPassword),
                ServicePort = remoteExecution.ServicePort,
                Token = cancellationToken,
                User = remoteExecution.User
            });

            // The runner's own message is forwarded unchanged as the error status text.
            if (!isSuccess)
            {
                await _sendStatusAndLog(new SendDataAgentUpdateRemoteStatusLog
                {
                    CommandExecution = execution,
                    Status = SendDataAgentRemoteCommandExecutionStatus.Error,
                    StatusMessage = message
                });
                return;
            }

            await _sendStatusAndLog(new SendDataAgentUpdateRemoteStatusLog
            {
                CommandExecution = execution,
                Status = SendDataAgentRemoteCommandExecutionStatus.Complete,
                StatusMessage = "Comando executado com sucesso"
            });

        }

        /// <summary>
        /// Every status change goes through here, so log level and SignalR delivery stay
        /// consistent.
        /// </summary>
        private async Task _sendStatusAndLog(SendDataAgentUpdateRemoteStatusLog request)
        {
            if (request.Status == SendDataAgentRemoteCommandExecutionStatus.Error)
                _logger.Error(request.StatusMessage);
            else
                _logger.Information(request.StatusMessage);
            await _signalrConnectionClient.SendRemoteCommandStatus(request);
        }

        private async Task<(bool isValidExecution, string errorMessage, RemoteExecutionDTO remoteExecution)> _getExecution(string execution, CancellationToken cancellationToken)
        {
            // The execution id is placed inside the parentheses of the GetCommand route.
            var (content, statusCode, isSuccess, detail) = await _webRequestService.WebGetRequestAsync($"api/SendDataAgentRemoteCommand/GetCommand({execution})", cancellationToken);
            if (isSuccess)
                try
                {
                    // A deserialization exception is turned into an invalid result carrying the
                    // exception's message, instead of propagating.
                    return (true, null, Newtonsoft.Json.JsonConvert.DeserializeObject<RemoteExecutionDTO>(content));
                }
                catch (System.Exception ex)
                {
                    return (false, ex.Message, null);
                }
            // A failed request yields a message such as "404 - <detail>" from the status code and
            // the response detail.
            return (false, $"{statusCode} - {detail}", null);
        }
    }
}
