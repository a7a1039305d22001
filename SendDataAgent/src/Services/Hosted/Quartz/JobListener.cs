/*
 * Quartz job listener that only logs. It logs vetoed executions at Information, jobs about to run
 * at Debug, and finished jobs only when they ended with a JobExecutionException. None of the
 * methods awaits anything, so each completes synchronously.
 */
using Quartz;
using Quartz.Impl.Matchers;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz
{
    public class JobListener : IJobListener
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Quartz identifies registered listeners by this name.
        /// </summary>
        public string Name { get; } = "SendDataAgentJobListener";

        public JobListener(ILogger logger)
        {
            _logger = logger;
        }
        public async System.Threading.Tasks.Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            _logger.Information("a execução da tarefa {job} foi cancelada", context.JobDetail.Key);
        }

        public async System.Threading.Tasks.Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            _logger.Debug("a tarefa {job} será executada", context.JobDetail.Key);
        }

        public async System.Threading.Tasks.Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            // Successful runs are not logged; failures arrive here as the JobExecutionException
            // that a job such as AbastractJobBase throws.
            if (jobException != null)
            {
                _logger.Error(jobException, "erro ao executar uma job {job}", context.JobDetail.Key);
            }
        }
    }
}
