// Stand-in for the Unity engine's web requests: WWW and UnityWebRequest over file paths, file://, http:// and https:// (done when they return).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace UnityEngine
{
    internal static class WebFetch
    {
        /// <summary>Reads a file path or file:// URL, or sends an HTTP request through .NET's default proxy.</summary>
        public static byte[] Fetch(string url, string method, byte[] body, Dictionary<string, string> headers, out string error, out long code)
        {
            error = null;
            code = 0;
            try
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var request = new HttpRequestMessage(new HttpMethod(method), url);
                    if (body != null) request.Content = new ByteArrayContent(body);
                    foreach (var h in headers)
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                            request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    // A client per request picks up HttpClient.DefaultProxy as it is now.
                    using (var client = new HttpClient())
                    using (var response = client.Send(request))
                    {
                        code = (long)response.StatusCode;
                        var data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode) error = code + " " + response.ReasonPhrase;
                        return data;
                    }
                }
                var path = url;
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    path = "/" + Uri.UnescapeDataString(url.Substring(7)).TrimStart('/');
                else if (url.Contains("://")) throw new NotSupportedException("unsupported URL: " + url);
                var bytes = File.ReadAllBytes(path);
                code = 200;
                return bytes;
            }
            catch (Exception e)
            {
                error = e is HttpRequestException && e.InnerException != null ? e.InnerException.Message : e.Message;
                return new byte[0];
            }
        }

        public static string Text(byte[] data)
        {
            return new StreamReader(new MemoryStream(data), System.Text.Encoding.UTF8, true).ReadToEnd();
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly byte[] m_bytes;

        public WWW(string url)
        {
            this.url = url;
            m_bytes = WebFetch.Fetch(url, "GET", null, new Dictionary<string, string>(), out var error, out _);
            this.error = error;
        }

        public string url { get; }
        public string error { get; }
        public bool isDone { get { return true; } }
        public byte[] bytes { get { return m_bytes; } }
        public string text { get { return WebFetch.Text(m_bytes); } }

        public Texture2D texture
        {
            get
            {
                var tex = new Texture2D(2, 2);
                tex.LoadImage(m_bytes);
                return tex;
            }
        }

        public override bool keepWaiting { get { return !isDone; } }

        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; } = new byte[0];
        /// <summary>
        /// Data is always decoded as UTF-8, and only a byte-order mark can change that. Unity's
        /// download handler takes the charset from the response's Content-Type.
        /// </summary>
        public string text { get { return WebFetch.Text(data); } }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        private readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) { m_headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var data = WebFetch.Fetch(url, method, uploadHandler == null ? null : uploadHandler.data, m_headers, out var err, out var code);
            error = err;
            responseCode = code;
            if (downloadHandler != null) downloadHandler.data = data;
            isDone = true;
            return new UnityWebRequestAsyncOperation();
        }

        public UnityWebRequestAsyncOperation Send() { return SendWebRequest(); }

        /// <summary>
        /// This does nothing. Unity's Dispose frees the native request and, by default, its upload
        /// and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}
