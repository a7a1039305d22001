using Quartz;
using SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    /// <summary>
    /// Job type with an empty body. It completes at once and does nothing.
    /// </summary>
    public class ProcessFileAgentJob : AbastractJobBase
    {
        public override Task ExecuteJob(IJobExecutionContext context)
        {
            return Task.CompletedTask;
        }
    }
}
