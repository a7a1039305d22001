using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Portal
{
    public interface IWebRequestService
    {
        Task<(string, int, bool, string)> WebGetRequestAsync(string MethodUri, CancellationToken cancellationToken = default);
        Task<(bool, string)> WebPostRequestAsync(string MethodUri, string data, CancellationToken cancellationToken = default);
    }
}
