// Stand-in for the engine's UnityEngine.Networking: UnityWebRequest.Get makes a real HTTP GET, run on
// a Task; the operation SendWebRequest returns is done when the answer (or the failure) is in.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        /// <summary>
        /// Dispose frees nothing here, unlike Unity's handler, which releases its native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly CancellationTokenSource abort = new CancellationTokenSource();

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            // The request runs on a thread-pool task, so the operation completes off the main
            // thread; Unity completes it on the main thread.
            Task.Run(async () =>
            {
                try
                {
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
                    if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
                    using var request = new HttpRequestMessage(new HttpMethod(method), url);
                    using var response = await Http.SendAsync(request, limit.Token);
                    var body = await response.Content.ReadAsByteArrayAsync(limit.Token);
                    responseCode = (long)response.StatusCode;
                    if (downloadHandler != null) downloadHandler.data = body;
                    if (response.IsSuccessStatusCode) result = Result.Success;
                    else
                    {
                        result = Result.ProtocolError;
                        error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    }
                }
                catch (OperationCanceledException)
                {
                    result = Result.ConnectionError;
                    error = abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.InnerException?.Message ?? e.Message;
                }
                operation.Complete();
            });
            return operation;
        }

        public void Dispose() => abort.Cancel();
    }
}
