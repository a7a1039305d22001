/*
 * Carries everything needed to run one database command: connection fields, the command text with
 * its named parameters, a timeout that starts at 30, and a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;

namespace SendDataAgent.Services.Hosted.DatabaseRunner.DTO
{
    public class DatabaseRunnerCommandRequest
    {
        public Dictionary<string, object> Parameters { get; set; }
        public string Command { get; set; }
        public string InitialCatalog { get; set; }
        public string HostName { get; set; }
        public string Password { get; set; }
        public int ServicePort { get; set; }
        public string User { get; set; }
        public int DbType { get; set; }
        public int CommandTimeout { get; set; } = 30;
        public CancellationToken Token { get; set; }
    }
}
