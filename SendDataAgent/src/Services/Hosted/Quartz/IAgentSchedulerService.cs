using Quartz;
using System.Linq;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz
{
    /// <summary>
    /// Represents a service that creates new workflows for single use job schedules, to allow the creation of multiple schedules using the same job with different data parameters.
    /// </summary>
    public interface IAgentSchedulerService
    {
        /// <summary>
        /// Creates a workflow to initialize the Cosmos Hub Connection Service with a delay set if needs.
        /// </summary>
        /// <param name="DelayStartupSeconds"></param>
        /// <returns></returns>
        Task EnqueueBootstrapCosmosHubConnJob(int DelayStartupSeconds = 0);
        /// <summary>
        /// Creates a workflow to initialize database scan process for a given task.
        /// </summary>
        /// <param name="JobExecution"></param>
        /// <param name="JobExecutionId"></param>
        /// <returns></returns>
        Task TriggerProcessDatabaseJob(string JobExecution, string JobExecutionId);

        /// <summary>
        /// Creates a workflow to initialize file scan process for a given task.
        /// </summary>
        /// <param name="JobExecution"></param>
        /// <param name="JobExecutionId"></param>
        /// <returns></returns>
        Task TriggerProcessFileJob(string JobExecution, string JobExecutionId);

        /// <summary>
        /// Registers a processing job for a new remote command.
        /// </summary>
        /// <param name="execution"></param>
        /// <returns></returns>
        Task EnqueuNewRemoteCommandProcessingJob(string execution);

        /// <summary>
        /// Creates a workflow to initialize the cancellation process to an active process.
        /// </summary>
        /// <param name="jobExecutionId"></param>
        /// <returns></returns>
        Task InterruptProcessJob(string jobExecutionId);
        
        /// <summary>
        /// Creates a workflow to initialize the processing for a new message from Cosmos.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        Task EnqueuNewMessageProcessingJob(string message);
    }
}
