// Stand-in for Unity's UnityWebRequest: real HTTP through HttpClient; completion is reported on the frame loop's thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public string contentType { get; set; }
        public byte[] data => m_Data;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data = Array.Empty<byte>();
        public byte[] data => m_Data;
        public string text => Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// The shared client keeps HttpClient's default timeout of 100 seconds, so a slower request
        /// fails even with timeout left at 0, which in Unity means no limit. That cancellation does
        /// not come from m_Cancel, so the request ends as a ConnectionError with the error "Request
        /// aborted".
        /// </summary>
        static readonly HttpClient s_Client = new HttpClient();
        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        CancellationTokenSource m_Cancel;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Task.Run(async () =>
            {
                long code = 0; byte[] body = null; string err = null; Result res;
                try
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler?.data != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data);
                        if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                    }
                    foreach (var h in m_Headers)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                        {
                            msg.Content.Headers.Remove(h.Key);
                            msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    using HttpResponseMessage response = await s_Client.SendAsync(msg, m_Cancel.Token);
                    code = (long)response.StatusCode;
                    body = await response.Content.ReadAsByteArrayAsync();
                    res = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (res == Result.ProtocolError) err = "HTTP/1.1 " + code + " " + response.ReasonPhrase;
                }
                catch (OperationCanceledException) { res = Result.ConnectionError; err = m_Cancel.IsCancellationRequested && !m_Aborted ? "Request timeout" : "Request aborted"; }
                catch (Exception e) { res = Result.ConnectionError; err = "Cannot connect to destination host: " + e.Message; }
                EngineLoop.Post(() =>
                {
                    responseCode = code; error = err; result = res; isDone = true;
                    if (downloadHandler != null) { downloadHandler.m_Data = body ?? Array.Empty<byte>(); downloadHandler.isDone = true; }
                    op.Complete();
                });
            });
            return op;
        }

        bool m_Aborted;
        public void Abort() { m_Aborted = true; m_Cancel?.Cancel(); }
        public void Dispose() { m_Cancel?.Dispose(); uploadHandler?.Dispose(); downloadHandler?.Dispose(); }
    }
}
