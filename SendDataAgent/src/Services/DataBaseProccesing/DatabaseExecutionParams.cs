/*
 * Bundles one run's inputs: the raw job JSON and its deserialized request, the attempt number sent
 * with each status report, and the cancellation token checked between stages.
 */
using System.Threading;

namespace SendDataAgent.Services.DataBaseProccesing
{
    public class DatabaseExecutionParams
    {
        public string jobExecutionJson { get; set; }
        public int jobExectutionAttempt { get; set; }
        public ulong deliveryTag { get; set; }
        public JobExecutionRequest JobExecutionRequest { get; set; }

        public CancellationToken CancellationToken { get; set; }
    }
}
