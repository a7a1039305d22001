/*
 * Keeps message consumption alive on a schedule. If the connection reports it is down, the
 * consumer is stopped and started again. A failure is logged and rethrown to the scheduler.
 */
using Quartz;
using Serilog;
using SendDataAgent.Services.Hosted.Rabbit;
using System;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    /// <summary>
    /// Quartz will not run two instances of this job at once, so a slow restart cannot overlap the
    /// next firing.
    /// </summary>
    [DisallowConcurrentExecution]
    public class StartRabbitConsumerJob : IJob
    {
        private readonly RabbitConnection _connection;
        private readonly RabbitConsumer _consumer;
        private readonly ILogger _logger;

        public StartRabbitConsumerJob(RabbitConnection connection,RabbitConsumer consumer,ILogger logger)
        {
            _connection = connection;
            _consumer = consumer;
            _logger = logger;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            if (_connection.IsConnected())
                return;
            try
            {
                await _consumer.StopAsync();
                await _consumer.StartAsync(context.CancellationToken);
            }
            catch(Exception ex)
            {
                _logger.Fatal(ex,"Não foi possivel iniciar o consumo de mensagens, verifique a sua conexão com a internet");
                // False tells Quartz not to refire immediately, so the next firing of the trigger
                // is the retry.
                throw new JobExecutionException(ex, false);
            }

        }
    }
}
