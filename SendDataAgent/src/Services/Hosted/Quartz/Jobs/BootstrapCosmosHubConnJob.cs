/*
 * Attempts the hub connection bootstrap each time its repeating trigger fires. Once BootStrap
 * reports success, it removes that trigger and the retries end. DisallowConcurrentExecution keeps
 * the attempts from overlapping.
 */
using System.Threading.Tasks;
using Quartz;
using Serilog;
using SendDataAgent.Services.Hosted.SignalR;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{

    [DisallowConcurrentExecution]
    public class BootstrapCosmosHubConnJob : IJob
    {
        private readonly ISignalrConnectionService _signalrConnectionService;

        public BootstrapCosmosHubConnJob(ISignalrConnectionService signalrConnectionService)
        {
            _signalrConnectionService = signalrConnectionService;
        }

        public async Task Execute(IJobExecutionContext context)
        {

            if (await _signalrConnectionService.BootStrap())
            {

                await context.Scheduler.UnscheduleJob(context.Trigger.Key);
            }
        }
    }
}
