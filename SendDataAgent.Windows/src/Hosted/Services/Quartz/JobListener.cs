/*
 * Logs Quartz job events through the shared Serilog logger. Vetoes are logged at Information,
 * upcoming runs at Debug, and failures at Error with the job key; a successful completion writes
 * nothing.
 */
using Quartz;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Windows.Hosted.Services.Quartz
{
    public class JobListener : IJobListener
    {
        public string Name { get; } = "SendDataAgentJobListener";
        private readonly ILogger _logger;

        public JobListener(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// These async methods contain no await, so each one completes synchronously once its log
        /// call returns.
        /// </summary>
        public async Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            _logger.Information("a execução da tarefa {job} foi cancelada", context.JobDetail.Key);
        }

        public async Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            _logger.Debug("a tarefa {job} será executada", context.JobDetail.Key);
        }

        /// <summary>
        /// jobException is non-null when the job threw. AutoUpdateWindowsServiceJob wraps its
        /// failures in JobExecutionException, so those failures are logged here.
        /// </summary>
        public async Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            if (jobException != null)
            {
                _logger.Error(jobException, "erro ao executar uma job {job}", context.JobDetail.Key);
            }
        }
    }
}
