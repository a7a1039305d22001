/*
 * Schedules the agent's background work on the Quartz scheduler, which is looked up by a fixed
 * name on every call. Message and remote-command jobs get a GUID in their key, so each call queues
 * a separate one-shot run. Database and file jobs are keyed by the execution id, so a second
 * request for an id whose job is still stored is skipped. InterruptProcessJob rebuilds those same
 * keys to stop them. The hub connection job retries every 60 seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quartz;
using SendDataAgent.Services.Hosted.Quartz.Jobs;

namespace SendDataAgent.Services.Hosted.Quartz
{
    public class AgentSchedulerService : IAgentSchedulerService
    {
        private ISchedulerFactory _schedulerFactory;
        public AgentSchedulerService(ISchedulerFactory schedulerFactory)
        {
            _schedulerFactory = schedulerFactory;
        }

        public async Task EnqueuNewMessageProcessingJob(string message)
        {
            var scheduler = await _schedulerFactory.GetScheduler("QuartzInternalAgent");
            // A fresh GUID per call keeps job keys unique, so concurrent messages never collide or
            // replace each other.
            var key = Guid.NewGuid();

            var jobKey = new JobKey($"ProcessNewMessageJob-{key}", "ProcessNewMessageJob");

            // The message is stored under the constant that ProcessIncomingMessageJob reads back
            // from its merged data map.
            IJobDetail job = JobBuilder.Create<ProcessIncomingMessageJob>()
                 .UsingJobData(ProcessIncomingMessageJob.messageDataName, message)
                 .WithIdentity(jobKey)
                 .Build();



            // Without an identity, Quartz generates the trigger key; StartNow with no schedule
            // fires once.
            ITrigger trigger = TriggerBuilder.Create()
                    .StartNow()

                    .Build();

            await scheduler.ScheduleJob(job, trigger);

        }

        public async Task EnqueuNewRemoteCommandProcessingJob(string execution)
        {
            var scheduler = await _schedulerFactory.GetScheduler("QuartzInternalAgent");
            var key = Guid.NewGuid();

            // This shares its group with the message jobs; the name prefix and the GUID keep the
            // keys distinct.
            var jobKey = new JobKey($"ProcessRemoteCommandJob-{key}", "ProcessNewMessageJob");

            IJobDetail job = JobBuilder.Create<ProcessRemoteCommandAsyncJob>()
                 .UsingJobData(ProcessRemoteCommandAsyncJob.messageDataName, execution)
                 .WithIdentity(jobKey)
                 .Build();



            ITrigger trigger = TriggerBuilder.Create()
                    .StartNow()

                    .Build();

            await scheduler.ScheduleJob(job, trigger);
        }

        public async Task TriggerProcessDatabaseJob(string jobExecutionMessage, string jobExecutionId)
        {
            var scheduler = await _schedulerFactory.GetScheduler("QuartzInternalAgent");


            // The id is appended with no separator, so id 42 gives ProcessDatabaseAgentJob42 in
            // group ProcessDatabaseAgentJob.
            var key = new JobKey($"ProcessDatabaseAgentJob" + jobExecutionId, "ProcessDatabaseAgentJob");
            var exists = await scheduler.CheckExists(key);

            // Quartz removes a non-durable job once its only trigger has completed, so the same id
            // can be triggered again after the earlier run ends.
            if (!exists)
            {
                IJobDetail job = JobBuilder.Create<ProcessDatabaseAgentJob>()
                             .WithIdentity(key)
                             .Build();

                // Unlike the message jobs, these values sit on the trigger, and the job sees them
                // through its merged data map.
                ITrigger trigger = TriggerBuilder.Create()
                            .UsingJobData("JobExecution", jobExecutionMessage)
                            .UsingJobData("JobExecutionId", jobExecutionId)
                            .StartNow()
                            .Build();

                await scheduler.ScheduleJob(job, trigger);
            }
        }

        public async Task TriggerProcessFileJob(string jobExecution, string jobExecutionId)
        {
            var scheduler = await _schedulerFactory.GetScheduler("QuartzInternalAgent");
            var key = new JobKey($"ProcessFileAgentJob" + jobExecutionId, "ProcessFileAgentJob");
            var exists = await scheduler.CheckExists(key);

            if (!exists)
            {
                IJobDetail job = JobBuilder.Create<ProcessFileAgentJob>()
                             .WithIdentity(key)
                             .Build();

                ITrigger trigger = TriggerBuilder.Create()
                            .UsingJobData("JobExecution", jobExecution)
                            .UsingJobData("JobExecutionId", jobExecutionId)
                            .StartNow()
                            .Build();

                await scheduler.ScheduleJob(job, trigger);


            }
        }

        public async Task EnqueueBootstrapCosmosHubConnJob(int DelayStartupSeconds = 0)
        {
            var scheduler = await _schedulerFactory.GetScheduler("QuartzInternalAgent");

            var jobKey = new JobKey($"BootStrapCosmosProHubConn", "HubConn");

            IJobDetail job = JobBuilder.Create<BootstrapCosmosHubConnJob>()
                .WithIdentity(jobKey)
                .Build();

            var triggerKey = $"A cada 60 Segundos - {jobKey}";

            // A delay of 30 makes the first attempt 30 seconds from now, then one every 60 seconds
            // until the job unschedules itself.
            var trigger = TriggerBuilder.Create()
                .WithIdentity(triggerKey)
                .StartAt(DateTimeOffset.UtcNow.AddSeconds(DelayStartupSeconds))
                .WithSimpleSchedule(x =>
                {
                    x.WithIntervalInSeconds(60).RepeatForever();

                })
                .Build();

            var triggers = new System.Collections.ObjectModel.ReadOnlyCollection<ITrigger>(
                  new List<ITrigger> { trigger });

            // With replace true, an existing job and trigger with these keys are overwritten
            // instead of failing, so calling this again restarts the schedule.
            await scheduler.ScheduleJob(job, triggers, replace: true);
        }
        public async Task InterruptProcessJob(string jobExecutionId)
        {
            var scheduler = await _schedulerFactory.GetScheduler("QuartzInternalAgent");
            // These keys must stay identical to those built by TriggerProcessDatabaseJob and
            // TriggerProcessFileJob, or no running job would be found.
            var databaseKey = new JobKey($"ProcessDatabaseAgentJob" + jobExecutionId, "ProcessDatabaseAgentJob");
            var fileKey = new JobKey($"ProcessFileAgentJob" + jobExecutionId, "ProcessFileAgentJob");

            // Each key is checked separately, so an id with both a database job and a file job has
            // both interrupted.
            if (await scheduler.CheckExists(databaseKey))
            {
                await scheduler.Interrupt(databaseKey);
            }

            if (await scheduler.CheckExists(fileKey))
            {
                await scheduler.Interrupt(fileKey);
            }
        }
    }
}
