/*
 * Receives Quartz scheduler notifications and writes only scheduler lifecycle changes and
 * scheduler errors to the log. Every job and trigger notification is accepted and ignored by
 * returning a completed task. Quartz raises starting before started and shutting down before
 * shutdown, so a normal run logs those messages in that order.
 */
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Serilog;

namespace SendDataAgent.Services.Hosted.Quartz.Listener
{
    public class SchedulerListener : ISchedulerListener
    {
        private readonly ILogger _logger;

        public SchedulerListener(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// This handler and the other empty ones complete at once without logging, so job
        /// additions, deletions and pauses leave no trace here.
        /// </summary>
        public async Task JobAdded(IJobDetail jobDetail, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobDeleted(JobKey jobKey, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobInterrupted(JobKey jobKey, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobPaused(JobKey jobKey, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobResumed(JobKey jobKey, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobScheduled(ITrigger trigger, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobsPaused(string jobGroup, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobsResumed(string jobGroup, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task JobUnscheduled(TriggerKey triggerKey, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        /// <summary>
        /// Serilog treats msg as a message template, so any braces in it are read as property
        /// placeholders. The exception is attached as the log event's exception.
        /// </summary>
        public async Task SchedulerError(string msg, SchedulerException cause, CancellationToken cancellationToken = default(CancellationToken))
        {

            _logger.Error(cause, msg);
        }

        /// <summary>
        /// Standby pauses trigger firing without shutting the scheduler down.
        /// </summary>
        public async Task SchedulerInStandbyMode(CancellationToken cancellationToken = default(CancellationToken))
        {
            _logger.Information("scheduler entrou em standby.");
        }

        public async Task SchedulerShutdown(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Raised once shutdown has finished, after SchedulerShuttingdown.
            _logger.Information("o scheduler foi parado, devem existir mais informaçoes no log.");

        }

        public async Task SchedulerShuttingdown(CancellationToken cancellationToken = default(CancellationToken))
        {

            // Raised when shutdown begins, before the final shutdown notification.
            _logger.Information("scheduler parando.");
        }

        public async Task SchedulerStarted(CancellationToken cancellationToken = default(CancellationToken))
        {

            // Raised after the scheduler has started, following SchedulerStarting.
            _logger.Information("Scheduler Iniciado");
        }

        public async Task SchedulerStarting(CancellationToken cancellationToken = default(CancellationToken))
        {

            _logger.Information("Scheduler Iniciando");
        }

        /// <summary>
        /// Clearing all scheduling data is ignored, like the job and trigger events.
        /// </summary>
        public async Task SchedulingDataCleared(CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        /// <summary>
        /// A finalized trigger will not fire again; no action is taken here.
        /// </summary>
        public async Task TriggerFinalized(ITrigger trigger, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        /// <summary>
        /// Trigger pause and resume events, single or by group, are ignored as well.
        /// </summary>
        public async Task TriggerPaused(TriggerKey triggerKey, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task TriggerResumed(TriggerKey triggerKey, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task TriggersPaused(string triggerGroup, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

        public async Task TriggersResumed(string triggerGroup, CancellationToken cancellationToken = default(CancellationToken))
        {

        }

    }
}
