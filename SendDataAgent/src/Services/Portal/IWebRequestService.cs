/*
 * Declares HTTP helpers: a GET that returns the body, status code, success flag and message, and a
 * POST that returns only success and message.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Portal
{
    public interface IWebRequestService
    {
        Task<(string response, int statusCode, bool isSuccess, string message)> WebGetRequestAsync(string MethodUri, CancellationToken cancellationToken = default);
        Task<(bool success, string message)> WebPostRequestAsync(string MethodUri, string data, CancellationToken cancellationToken = default);
    }
}
