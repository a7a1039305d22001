using System.Threading;

namespace SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto
{
    /// <summary>
    /// Carries the raw job JSON next to its parsed JobExecutionRequest, with no check that the two
    /// match. An unset CancellationToken defaults to one that never cancels.
    /// </summary>
    public class DatabaseExecutionParams
    {
        /// <summary>
        /// Objeto de imobilização das informações de execução, obtido a partir do canal de recepção de mensagens do SignalR
        /// </summary>
        public string jobExecutionJson { get; set; }

        /// <summary>
        /// Objeto de imobilização das informações de execução, obtido a partir do canal de recepção de mensagens do SignalR
        /// </summary>
        public JobExecutionRequest JobExecutionRequest { get; set; }

        /// <summary>
        /// Token de cancelamento da execução
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

    }
}
