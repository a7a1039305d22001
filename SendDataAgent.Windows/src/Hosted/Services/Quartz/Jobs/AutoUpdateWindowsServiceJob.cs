/*
 * Quartz job that asks AutoUpdateService for an update check, skipped entirely in DEBUG builds.
 * DisallowConcurrentExecution stops a slow check from overlapping the next hourly firing. Any
 * exception is wrapped in JobExecutionException so that JobListener logs it.
 */
using Quartz;
using Serilog;
using System.Diagnostics;
using System.Threading.Tasks;
using SendDataAgent.Windows.Services;
using System;

namespace SendDataAgent.Windows.Hosted.Services.Quartz.Jobs
{
    [DisallowConcurrentExecution]
    public class AutoUpdateWindowsServiceJob : IJob
    {
        private bool Debuging = false;
        private readonly AutoUpdateService _AutoUpdateService;
        private readonly ILogger _Logger;

        public AutoUpdateWindowsServiceJob(ILogger logger, AutoUpdateService autoUpdateService)
        {
            _Logger = logger;
            _AutoUpdateService = autoUpdateService;
            SetInDebuging();
       }

        public async Task Execute(IJobExecutionContext context)
        {
            _Logger.Debug($"AutoUpdate (Debug:{Debuging})");
            if (Debuging) return;
            try
            {
                await _AutoUpdateService.CheckForUpdates();
            }
            catch (Exception e)
            {
                throw new JobExecutionException(e);
            }
        }

        /// <summary>
        /// The constructor's call to this method is compiled only when DEBUG is defined, so
        /// Debuging stays false in other builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void SetInDebuging()
        {
            Debuging = true;
        }
    }
}
