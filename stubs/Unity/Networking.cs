// Stand-in for the Unity engine: UnityWebRequest over real HTTP (HttpClient). The request runs in the
// background; its operation completes while frames go on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? null : System.Text.Encoding.UTF8.GetString(data); } }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone { get { return webRequest.isDone; } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        internal static readonly List<Task> inFlight = new List<Task>();

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Task<Answer> task;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() }; }

        public void SetRequestHeader(string name, string value) { headers[name] = value; }
        public string GetResponseHeader(string name) { string v; return responseHeaders.TryGetValue(name, out v) ? v : null; }

        class Answer { public long code; public byte[] body; public Dictionary<string, string> headers; public string error; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
            foreach (var h in headers)
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            int seconds = timeout;
            task = Task.Run(() => send(msg, seconds));
            lock (inFlight) inFlight.Add(task);
            result = Result.InProgress;
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        static async Task<Answer> send(HttpRequestMessage msg, int seconds)
        {
            var answer = new Answer();
            try
            {
                using (var cts = new CancellationTokenSource(seconds > 0 ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan))
                using (HttpResponseMessage resp = await client.SendAsync(msg, cts.Token))
                {
                    answer.code = (long)resp.StatusCode;
                    answer.body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    answer.headers = resp.Headers.Concat(resp.Content.Headers)
                        .GroupBy(h => h.Key).ToDictionary(g => g.Key, g => string.Join(", ", g.First().Value), StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception e) { answer.error = e is OperationCanceledException ? "Request timeout" : e.Message; }
            return answer;
        }

        // The answer is taken over on the main thread, when a frame looks at the request.
        public bool isDone
        {
            get
            {
                if (task == null || !task.IsCompleted) return false;
                if (result != Result.InProgress) return true;
                // The response code, headers, body and result are copied in only when isDone is
                // read, unlike Unity, where they are set as soon as the request finishes.
                Answer a = task.Result;
                responseCode = a.code;
                if (a.headers != null) responseHeaders = a.headers;
                if (downloadHandler != null) downloadHandler.data = a.body;
                // A failed status gives only the number after "HTTP/1.1" here, where Unity also
                // adds the reason phrase.
                if (a.error != null) { result = Result.ConnectionError; error = a.error; }
                else if (a.code >= 200 && a.code < 300) result = Result.Success;
                else { result = Result.ProtocolError; error = "HTTP/1.1 " + a.code; }
                return true;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, where it frees the request and its
        /// upload and download handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
