/*
 * Base for the agent's Quartz jobs: Execute runs the subclass's ExecuteJob and wraps any
 * exception, cancellation included, in a JobExecutionException, which Quartz hands to job
 * listeners after the run.
 */
using Newtonsoft.Json;
using Quartz;
using Serilog;
using System;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.Quartz.Jobs.Abstract
{
    public abstract class AbastractJobBase : IJob
    {
        protected readonly ILogger _baseLogger;

        protected AbastractJobBase(ILogger logger)
        {
            _baseLogger = logger;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                await ExecuteJob(context);
            }
            catch (Exception e)
            {
                throw new JobExecutionException("erro na execução da tarefa", e);
            }
        }
        public abstract Task ExecuteJob(IJobExecutionContext context);
    }
}
