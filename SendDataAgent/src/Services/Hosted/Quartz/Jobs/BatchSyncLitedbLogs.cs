/*
 * A Quartz job that is barred from overlapping runs; its constructor just hands the logger to the
 * base class.
 */
using Quartz;
using Serilog;
using SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs
{
    [DisallowConcurrentExecution]
    public partial class BatchSyncLitedbLogs : AbastractJobBase
    {
        public BatchSyncLitedbLogs(ILogger logger) : base(logger)
        {
        }
    }
}
