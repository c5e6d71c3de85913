// Stand-in for Unity's engine: UnityWebRequest, WWW and WWWForm doing real HTTP (HttpClient). Requests run in
// the background; the player completes them on its own thread at the start of a frame, as coroutines expect.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly HttpMethod m_Method;
        private readonly byte[] m_Body;
        private readonly string m_ContentType;

        public UnityWebRequest(string url, string method, byte[] body = null, string contentType = null)
        {
            this.url = url;
            m_Method = new HttpMethod(method);
            m_Body = body;
            m_ContentType = contentType;
        }

        public string url { get; set; }
        /// <summary>
        /// Every request gets a download handler here, even one made with the constructor; Unity's
        /// constructor leaves downloadHandler null until one is set.
        /// </summary>
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public static UnityWebRequest Post(string uri, WWWForm formData)
            => new UnityWebRequest(uri, "POST", formData.data, "application/x-www-form-urlencoded");

        /// <summary>
        /// A null string gives an empty one here, where Unity's EscapeURL returns null for null.
        /// </summary>
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call starts a new request here, where Unity throws InvalidOperationException
            // when a request is sent a second time.
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            WebRequests.Start(this, op);
            return op;
        }

        internal async Task<Action> Send(HttpClient client)
        {
            try
            {
                using var message = new HttpRequestMessage(m_Method, url);
                if (m_Body != null)
                {
                    message.Content = new ByteArrayContent(m_Body);
                    if (m_ContentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", m_ContentType);
                }
                using HttpResponseMessage response = await client.SendAsync(message).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                return () =>
                {
                    downloadHandler.data = body;
                    bool ok = response.IsSuccessStatusCode;
                    result = ok ? Result.Success : Result.ProtocolError;
                    error = ok ? null : "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException || ex is UriFormatException)
            {
                return () =>
                {
                    result = Result.ConnectionError;
                    error = ex is HttpRequestException ? "Cannot connect to destination host" : ex.Message;
                };
            }
        }

        /// <summary>
        /// Does nothing here, unlike Unity, whose Dispose releases the request and its handlers.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The requests in flight; the player finishes the completed ones at the start of each frame.</summary>
    internal static class WebRequests
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly List<(Task<Action> Task, AsyncOperation Op)> s_Pending = new List<(Task<Action>, AsyncOperation)>();

        public static void Start(UnityWebRequest request, AsyncOperation op)
        {
            lock (s_Pending) s_Pending.Add((request.Send(Client), op));
        }

        public static void Poll()
        {
            List<(Task<Action> Task, AsyncOperation Op)> done;
            lock (s_Pending)
            {
                done = s_Pending.FindAll(p => p.Task.IsCompleted);
                s_Pending.RemoveAll(p => p.Task.IsCompleted);
            }
            foreach (var (task, op) in done)
            {
                task.Result();
                op.isDone = true;
            }
        }
    }
}

namespace UnityEngine
{
    public partial class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>The form, url-encoded as Unity sends a form without binary data.</summary>
        public byte[] data
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var kv in m_Fields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(Networking.UnityWebRequest.EscapeURL(kv.Key)).Append('=').Append(Networking.UnityWebRequest.EscapeURL(kv.Value));
                }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }
    }

    /// <summary>The legacy WWW: a GET started on construction; yield it (or poll isDone) for the answer.</summary>
    public partial class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly Networking.UnityWebRequest m_Request;
        private readonly AsyncOperation m_Op;

        public WWW(string url)
        {
            m_Request = Networking.UnityWebRequest.Get(url);
            m_Op = m_Request.SendWebRequest();
        }

        public bool isDone => m_Op.isDone;
        public override bool keepWaiting => !isDone;
        public string text => isDone ? m_Request.downloadHandler.text : "";
        public string error => isDone ? m_Request.error : null;
        /// <summary>
        /// Empty here, unlike Unity's WWW, whose Dispose releases the request behind it.
        /// </summary>
        public void Dispose() { }
    }
}
