/*
 * Registers a per-message handler on the shared connection and then starts consuming. Each
 * delivery is decoded as UTF-8 JSON and registered with the endpoint to obtain an execution
 * attempt number. A status message is sent, and then the message and its delivery tag are handed
 * to the scheduler for processing. StartAsync must assign the handler before ConsumeStart is
 * called, and StopAsync only stops consuming.
 */
using Newtonsoft.Json;
using RabbitMQ.Client.Events;
using Serilog;
using SendDataAgent.Configurations;
using SendDataAgent.Services.DataBaseProccesing;
using SendDataAgent.Services.Hosted.Quartz;
using SendDataAgent.Services.Portal;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace SendDataAgent.Services.Hosted.Rabbit
{
    public class RabbitConsumer
    {
        private readonly IUserConfiguration _config;       
        private readonly AgentScheduler _sched;
        private readonly EndPointOperations _operations;
        private readonly RabbitConnection _connection;
        private readonly ILogger _logger;
        public RabbitConsumer(ILogger logger, IUserConfiguration config, AgentScheduler sched, RabbitConnection connection,EndPointOperations operations)
        {            
            _config = config;            
            _operations = operations;
            _sched = sched;
            _connection = connection;
            _logger = logger;
        }
        public async Task StartAsync(CancellationToken cancellationToken)
        {
           
            _logger.Information("Iniciando Agente");
            // The handler is assigned with =, so it replaces any earlier one. Calling StartAsync
            // again after StopAsync, as the restart job does, therefore does not stack handlers.
            _connection._consumeEvent = async (model,ea) =>
            {
                string message = Encoding.UTF8.GetString(ea.Body.Span);
                JobExecutionRequest job = null;

                int? JobExectutionAttempt = null;
                try
                {
                    // The token passed to StartAsync is captured here. Once it is cancelled, every
                    // later delivery is rejected and requeued instead of being processed.
                    cancellationToken.ThrowIfCancellationRequested();                    
                    job = JsonConvert.DeserializeObject<JobExecutionRequest>(message);
                    JobExectutionAttempt = await _operations.BeginSendAgentProcessAsync(job.JobExecution, _config.Name);
                }
                catch (Exception ex)
                {
                    // job is null when the body is not valid JSON or is the JSON literal null. That
                    // message is also requeued.
                    _logger.Error(ex, $"Não foi possivel marcar essa tentativa de execução - Cod:[{job?.JobExecution}] Name:[{_config?.Name}]");
                    // With multiple set to false and requeue set to true, only this delivery goes
                    // back to the queue for another attempt.
                    _connection.Chanel.BasicNack(ea.DeliveryTag, false, true);
                    return;
                }
                //enviar atualização de status
                try
                {
                    await _operations.SendStatusToEndPointAsync(JobExectutionAttempt.Value, $"Nova tarefa {job.JobId} recebida pelo agente, iniciando processamento");
                }
                catch (Exception ex)
                {
                    // A failed status update is only logged, and processing still goes ahead.
                    _logger.Error(ex, $"Não foi possivel enviar o status da tentativa de execução - Cod:[{job.JobExecution}]");
                }

                //acionar a rotina de processamento
                await _sched.TriggerProcessJob(message, JobExectutionAttempt.Value, ea.DeliveryTag);
            };
            await _connection.ConsumeStart();
        }
        public async Task StopAsync()
        {
            await _connection.ConsumeStop();
        }
    }
}
