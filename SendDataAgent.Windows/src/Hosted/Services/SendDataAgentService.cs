/*
 * Hosted service that ties the host's start and stop to the Agent. It also sends the Agent's
 * NewApplicationAvailable event straight to an update check.
 */
using Microsoft.Extensions.Hosting;
using SendDataAgent.Windows.Services;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Windows.Hosted.Services
{
    public class SendDataAgentService : IHostedService
    {
        private readonly Agent _agent;
        private readonly ILogger _logger;

        public SendDataAgentService(ILogger logger, Agent agent, AutoUpdateService autoUpdateService)
        {
            _agent = agent;
            _logger = logger;
            // The hub's NewVersionAvailable starts an update check at once.
            _agent.NewApplicationAvailable += (sender, e) => autoUpdateService.CheckForUpdates();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A start failure is logged and rethrown so the host's StartAsync fails, which
                // makes HostService.Start return false.
                await _agent.StartAsync(cancellationToken);
            }
            catch (Exception e)
            {
                _logger.Error(e, "erro ao o sistema de processamento de tarefas");
                throw;
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // The host's cancellation token is passed straight through, and nothing is logged on
            // stop.
            await _agent.StopAsync(cancellationToken);
        }
    }
}
