// Stand-in for the TusDotNetClient library (not served here): a small tus 1.0.0 client
// (creation + PATCH upload) over HttpClient.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace TusDotNetClient
{
    public delegate void ProgressDelegate(long bytesTransferred, long bytesTotal);

    /// <summary>
    /// Carries only the status and the new offset, whereas the library's response also exposes the
    /// headers and the body bytes.
    /// </summary>
    public class TusHttpResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public long UploadOffset { get; set; }
    }

    public class TusException : Exception
    {
        public HttpStatusCode? StatusCode { get; }
        public TusException(string message, HttpStatusCode? statusCode = null) : base(message) => StatusCode = statusCode;
    }

    /// <summary>Awaitable upload; the work starts on the first await, so Progressed handlers attached before are not missed.</summary>
    public class TusOperation<T>
    {
        private readonly Func<ProgressDelegate, Task<T>> _work;
        private Task<T> _task;

        public event ProgressDelegate Progressed;

        internal TusOperation(Func<ProgressDelegate, Task<T>> work) => _work = work;

        public TaskAwaiter<T> GetAwaiter()
        {
            lock (_work) _task ??= _work((done, total) => Progressed?.Invoke(done, total));
            return _task.GetAwaiter();
        }
    }

    public class TusClient
    {
        private const string TusVersion = "1.0.0";
        private readonly HttpClient _http;

        public Dictionary<string, string> AdditionalHeaders { get; } = new();

        public TusClient(int timeout = 100000)
        {
            _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };
        }

        private HttpRequestMessage NewRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.TryAddWithoutValidation("Tus-Resumable", TusVersion);
            foreach (var header in AdditionalHeaders)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return request;
        }

        private static async Task<Exception> Failure(string what, HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            return new TusException($"tus {what} failed: {(int)response.StatusCode} {response.ReasonPhrase} {body}".Trim(), response.StatusCode);
        }

        public async Task<string> CreateAsync(string url, FileInfo file, params (string key, string value)[] metadata)
        {
            using var request = NewRequest(HttpMethod.Post, url);
            request.Headers.TryAddWithoutValidation("Upload-Length", file.Length.ToString());
            if (metadata.Length > 0)
                request.Headers.TryAddWithoutValidation("Upload-Metadata", string.Join(",",
                    metadata.Select(m => m.key + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m.value ?? "")))));
            request.Content = new ByteArrayContent(Array.Empty<byte>());
            using var response = await _http.SendAsync(request);
            if (response.StatusCode != HttpStatusCode.Created)
                throw await Failure("create", response);
            var location = response.Headers.Location ?? throw new TusException("tus create: response has no Location header", response.StatusCode);
            return (location.IsAbsoluteUri ? location : new Uri(new Uri(url), location)).ToString();
        }

        public TusOperation<List<TusHttpResponse>> UploadAsync(string url, Stream stream, double chunkSize = 5.0, CancellationToken cancellationToken = default)
        {
            return new TusOperation<List<TusHttpResponse>>(async progress =>
            {
                var responses = new List<TusHttpResponse>();
                var total = stream.Length;
                var buffer = new byte[Math.Max(1, (int)(chunkSize * 1024 * 1024))];
                // Starts at 0 without asking the server. The library first sends a HEAD request
                // for the stored offset, so an interrupted upload resumes there, while here it
                // always sends from the first byte.
                long offset = 0;
                while (offset < total)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    stream.Seek(offset, SeekOrigin.Begin);
                    int read = await stream.ReadAtLeastAsync(buffer, (int)Math.Min(buffer.Length, total - offset), false, cancellationToken);
                    if (read == 0) throw new TusException($"tus upload: stream ended at {offset} of {total} bytes");
                    using var request = NewRequest(HttpMethod.Patch, url);
                    request.Headers.TryAddWithoutValidation("Upload-Offset", offset.ToString());
                    request.Content = new ByteArrayContent(buffer, 0, read);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/offset+octet-stream");
                    using var response = await _http.SendAsync(request, cancellationToken);
                    if (response.StatusCode != HttpStatusCode.NoContent)
                        throw await Failure("upload", response);
                    if (!response.Headers.TryGetValues("Upload-Offset", out var values) || !long.TryParse(values.FirstOrDefault(), out var newOffset) || newOffset <= offset)
                        throw new TusException("tus upload: missing or invalid Upload-Offset in response", response.StatusCode);
                    offset = newOffset;
                    responses.Add(new TusHttpResponse { StatusCode = response.StatusCode, UploadOffset = offset });
                    progress(offset, total);
                }
                return responses;
            });
        }
    }
}
