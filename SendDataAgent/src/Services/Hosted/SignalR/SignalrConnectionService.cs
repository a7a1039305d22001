using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Services.Hosted.Quartz;
using SendDataAgent.Services.Hosted.SignalR.Dto;
using SendDataAgent.Services.Portal;
using SendDataAgent.Utils;
using Serilog;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.SignalR
{
    public class SignalrConnectionService : ISignalrConnectionService, IHostedService, ISignalrConnectionClient
    {
        private const string _HubName = "Hubs/SendDataAgentHub";

        private CancellationTokenSource BootStrapAbortStopCancellationSource = new CancellationTokenSource(); //adicionado para cancelar processo de reconexão caso tenha chamado stop
        private CancellationToken BootStrapCancellationToken;                       //adicionado para cancelar processo de reconexão caso tenha chamado stop
        private HubConnection _cosmosHubConnection;                                 //servico de conexão responsavel por ser cliente SignalR de Hub CosmosPro

        //----------
        //propriedades para injeção de dependencia
        private readonly ICosmosConfiguration _cosmosConfiguration;
        private readonly IUserConfiguration _userConfiguration;

        //log
        private readonly ILogger _logger;
        private readonly IAgentSchedulerService _agentSchedulerService;
        private readonly IMessageProcessingService _messageProcessingService;


        /// <summary>
        /// construtor do serviço
        /// </summary>
        /// <param name="Logger"></param>
        public SignalrConnectionService(
            ILogger Logger,
            ICosmosConfiguration cosmosConfiguration,
            IUserConfiguration userConfiguration,
            IAgentSchedulerService agentSchedulerService
        )
        {
            _logger = Logger;
            _cosmosConfiguration = cosmosConfiguration;
            _userConfiguration = userConfiguration;
            _agentSchedulerService = agentSchedulerService;
        }


        /// <summary>
        /// Inicia o processo de Negociação de conexão com o Hub do CosmosPro
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            BootStrapCancellationToken = cancellationToken;
            await QueueBootStrapJob();
        }

        /// <summary>
        /// Enfileira o job de Bootstrap da conexão SignalR.
        /// </summary>
        /// <returns></returns>
        private async Task QueueBootStrapJob(int DelaySeconds = 0)
        {
            await _agentSchedulerService.EnqueueBootstrapCosmosHubConnJob(DelaySeconds);
        }
        public async Task<bool> BootStrap()
        {
            #region --- Verifica se ha uma instancia e se a conn esta em execução não aborte tudo com dispose.
            if (_cosmosHubConnection != null && _cosmosHubConnection.State != HubConnectionState.Disconnected)
            {
                _logger.Warning("Processo de BootStrap da Conexão com CosmosPro Hub abortada devido a conexão ja estar em andamento.");
                return true;
            }
            #endregion

            try
            {

                #region --- Apaga a variavel de conexão se ela existe
                //antes de criar a conexão e iniciar o processo de negociação limpa a referência de conexão.
                if (_cosmosHubConnection != null)
                {
                    await _cosmosHubConnection.DisposeAsync();
                }
                #endregion

                #region --- Criar uma nova variavel de conexão
                _logger.Debug("Garantindo que a Conexão com o Hub do CosmosPro esta atualizada com Token Correto.");

                _cosmosHubConnection = await _connectionFactory();
                #endregion

                #region --- Efetua a tentativa de Conexão com o HUB

                _logger.Information("Iniciando a tentativa de conexão com o Hub CosmosPro.");

                #region --- Depois de configurado, inicia a conexão
                await _cosmosHubConnection.StartAsync(BootStrapCancellationToken);
                #endregion


                _logger.Information("Conexão com o Hub CosmosPro efetuada com sucesso.");
                return true;


                #endregion

            }
            #region --- Captura toda a exceção
            catch when (BootStrapCancellationToken.IsCancellationRequested)
            {
                _logger.Debug("Conexão com Hub CosmosPro Cancelada antes mesmo da Ativação do Agente.");

                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Falha ao tentar conectar em Hub CosmosPro(Uma nova tentativa irá ocorrer em 60 segundos.");

                return false;
            }
            #endregion


        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.Debug("Iniciando o Processo encerramento do Serviço de Conexão Continua com Hub CosmosPro.");

            //sinaliza que o serviço foi parado para não reagendar a conexão
            BootStrapAbortStopCancellationSource.Cancel();

            if (_cosmosHubConnection != null)
            {
                await _cosmosHubConnection.StopAsync(cancellationToken);
            }

            _logger.Debug("Serviço de Conexão Continua com Hub CosmosPro paralizado com Sucesso.");
        }

        /// <summary>
        /// Envia mensagens de status ao Hub cosmos
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        public async Task SendStatus(SendDataAgentAttemptLog log)
        {

            await _cosmosHubConnection.InvokeAsync("SaveLog", log);

        }

        public async Task SendRemoteCommandStatus(SendDataAgentUpdateRemoteStatusLog log)
        {

            await _cosmosHubConnection.InvokeAsync("SaveRemoteCommandLog", log);

        }

        /// <summary>
        /// Cria uma instancia de conexão com o serviço do SignalR HUB do CosmosPro.<br/>
        /// </summary>
        /// <returns>Instancia de conexão de Client SignalR.</returns>
        private async Task<HubConnection> _connectionFactory()
        {
            var currentAppAssemblyVersion = (Assembly.GetExecutingAssembly().GetName().Version ?? new Version("0.0.0.0")).ToString();


            //constroi a URL de conexão com o hub do CosmosPro API
            var url = new UriBuilder(PathUtils.CombineAlternate(_cosmosConfiguration.EnderecoWebApiPortal, _HubName));


            var hubConnection = new HubConnectionBuilder()
                        .WithUrl(url.Uri, options =>
                        {
                            //cabeçalho enviado para a API -> o token mobile
                            options.Headers.Add("Authorization", $"Bearer {_userConfiguration.CompanyToken}");
                            options.Headers.Add("AgentToken", _userConfiguration.Token);
                            options.Headers.Add("AgentVersion", currentAppAssemblyVersion);
                            options.Headers.Add("FingerPrint", _cosmosConfiguration.GetFingerPrint(_userConfiguration.Token));

                        }).WithAutomaticReconnect()
                        .Build();
            //configura o evento de eventos ao tentar reconectar
            hubConnection.Reconnecting += _cosmosHubConnection_Reconnecting;

            //configura o evento de eventos re-conexão de conexão
            hubConnection.Reconnected += _cosmosHubConnection_Reconnected;

            //configura o evento de eventos ao fechar a conexão
            hubConnection.Closed += _cosmosHubConnection_Closed;


            #region --- Registro dos eventos que podem ocorrer vindo do hub
            //evento para receber uma nova solicitação de execução de comando no banco de dados
            hubConnection.On<string>("NewJobExecution", request =>
            {
                _logger.Information("Mensagem recebida, enfileirando job de processamento - {mensagem}", request);

                _agentSchedulerService.EnqueuNewMessageProcessingJob(request).GetAwaiter().GetResult();

            });

            hubConnection.On<string>("NewRemoteCommand", execution =>
            {
                _logger.Information("Mensagem recebida, enfileirando job de processamento de tarefa remota - {mensagem}", execution);

                _agentSchedulerService.EnqueuNewRemoteCommandProcessingJob(execution).GetAwaiter().GetResult();

            });

            //evento de nova versão disponível do agente
            hubConnection.On("NewVersionAvailable", () =>
            {
                OnNewApplicationAvailable(new EventArgs());
            });

            //Adicionado evento para cancelar uma execução de envio
            hubConnection.On<string>("CancelJobExecution", jobExecutionId =>
                    {
                        _logger.Information("Requisição de cancelamento de execução recebido - {jobExecutionId}", jobExecutionId);

                        _agentSchedulerService.InterruptProcessJob(jobExecutionId).GetAwaiter().GetResult();
                    });
            #endregion

            return await Task.FromResult(hubConnection);
        }
        /// <summary>
        /// Evento Disparado quando ocorre alguma situação que causa o fechamento da conexão.
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private async Task _cosmosHubConnection_Closed(Exception arg)
        {
            _logger.Information("A conexão com o Hub CosmosPro foi fechada");

            //caso a conexão seja fechada e o serviço não tenha sido parado, reagenda a conexão
            //imediatamente em caso de erro, ou em 30 segundos caso contrario

            if (BootStrapAbortStopCancellationSource.IsCancellationRequested == false)
            {
                BootStrapCancellationToken = BootStrapAbortStopCancellationSource.Token;

                if (arg != null)
                    await QueueBootStrapJob(0);
                else
                    await QueueBootStrapJob(30);
            }
        }
        /// <summary>
        /// Evento disparado quando ocorre o resultado de reconexão e a conexão foi reestabelecida
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private Task _cosmosHubConnection_Reconnected(string arg)
        {
            _logger.Information("Reconectado com Sucesso.");

            return Task.CompletedTask;
        }
        /// <summary>
        /// Evento disparado quando a conexão com o Hub caiu e uma nova tentativa de reconexão esta em andamento.
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private Task _cosmosHubConnection_Reconnecting(Exception arg)
        {
            _logger.Information("Tentando Reconectar ao Hub CosmosPro.");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Para a conexão com o Signar R e reagenda a conexão.
        /// </summary>
        /// <returns></returns>
        public async Task RestartHubConnection()
        {

            //1. Para a conexão com o HUB e a conexão
            if (_cosmosHubConnection != null && _cosmosHubConnection.State != HubConnectionState.Disconnected)
            {
                //para a conexão com o HUB
                await _cosmosHubConnection.StopAsync(BootStrapAbortStopCancellationSource.Token);

                //dispara o processo de negociação novamente.
                await QueueBootStrapJob();
            }

        }

        public event EventHandler NewApplicationAvailable;
        protected virtual void OnNewApplicationAvailable(EventArgs e)
        {
            NewApplicationAvailable?.Invoke(this, e);
        }
    }
}
