/*
 * On start, schedules the consumer restart job on the scheduler named QuartzInternalAgent, and on
 * stop, stops message consumption. Scheduling happens only when the job key is not already stored,
 * so an existing job and its trigger are left unchanged.
 */
using Microsoft.Extensions.Hosting;
using Quartz;
using SendDataAgent.Services.Hosted.Quartz.Jobs;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace SendDataAgent.Services.Hosted.Rabbit
{
    public class RabbitService : IHostedService
    {
        private readonly ISchedulerFactory _schedulerFactory;
        private readonly RabbitConsumer _consumer;
        private readonly JobKey _jobKey = new JobKey("StartRabbitConsumerJob", "InternalAgent");
        public RabbitService(ISchedulerFactory schedulerFactory,RabbitConsumer consumer)
        {
            _schedulerFactory = schedulerFactory;
            _consumer = consumer;
        }
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            var scheduler = await _schedulerFactory.GetScheduler("QuartzInternalAgent");

            var triggerKey = new TriggerKey("StartRabbitConsumerTrigger", "InternalAgent");            
            if (!await scheduler.CheckExists(_jobKey))
            {
                // StoreDurably keeps the job stored even when no triggers point to it.
                var job = JobBuilder.Create<StartRabbitConsumerJob>()
                    .StoreDurably(true)
                    .WithIdentity(_jobKey)
                    .WithDescription("Tarefa para executar Inicio do consumo do quartz")
                    .Build();

                var trigger = TriggerBuilder.Create().
                    WithIdentity(triggerKey)
                    .StartAt(DateTimeOffset.Now.AddSeconds(30))
                    .WithSimpleSchedule(x => 
                    {
                        x.WithInterval(TimeSpan.FromMinutes(10))
                            .RepeatForever();  })
                    .WithDescription("Trigger simples de recorrencia infinita de 1min").
                    Build();                

                await scheduler.ScheduleJob(job, trigger);
            }
        }
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Only consumption is stopped here; the scheduler and its trigger are left as they
            // are.
            await _consumer.StopAsync();
        }
    }
}
