// Stand-in for the Unity engine: UnityWebRequest and its download handlers. Requests are real:
// they hand on to HttpClient on a worker task, and file:/// URLs read the local file. As in the
// engine, an HTTP error response's body reaches the download handler too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result also has DataProcessingError; this stub never reports it.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private readonly string _url;
        private readonly string _method;
        private long _received;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        /// <summary>Seconds; 0 waits as long as it takes.</summary>
        public int timeout;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes { get { return (ulong)Interlocked.Read(ref _received); } }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value) { _headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                await Send();
                op.Finish();
            });
            return op;
        }

        private async Task Send()
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
                try
                {
                    if (_url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    {
                        // file:///C:/x on Windows, file:////home/x (as "file:///" + path) elsewhere.
                        string path = _url.Substring("file://".Length).TrimStart('/');
                        if (Path.DirectorySeparatorChar == '/') path = "/" + path;
                        await Receive(new MemoryStream(File.ReadAllBytes(path)), cts.Token);
                    }
                    else
                    {
                        HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(_method), _url);
                        foreach (KeyValuePair<string, string> header in _headers)
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        using (HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                        {
                            responseCode = (long)response.StatusCode;
                            await Receive(await response.Content.ReadAsStreamAsync(cts.Token), cts.Token);
                            if (!response.IsSuccessStatusCode)
                            {
                                Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                                return;
                            }
                        }
                    }
                    Finish(Result.Success, null);
                }
                catch (Exception e)
                {
                    Finish(Result.ConnectionError, cts.IsCancellationRequested ? "Request timeout" : e.Message);
                }
            }
        }

        private async Task Receive(Stream body, CancellationToken token)
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                downloadHandler?.ReceiveData(buffer, read);
                Interlocked.Add(ref _received, read);
            }
        }

        private void Finish(Result outcome, string message)
        {
            result = outcome;
            error = message;
            downloadHandler?.Complete(outcome == Result.ConnectionError);
        }

        public void Dispose() { downloadHandler?.Dispose(); }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    /// <summary>Keeps the body in memory unless a subclass stores it elsewhere.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        public byte[] data { get { return _buffer.ToArray(); } }
        /// <summary>
        /// Always decodes as UTF-8, whereas Unity's DownloadHandler takes the encoding from the
        /// response's Content-Type charset and falls back to UTF-8.
        /// </summary>
        public string text { get { return Encoding.UTF8.GetString(data); } }

        internal virtual void ReceiveData(byte[] bytes, int count) { _buffer.Write(bytes, 0, count); }
        internal virtual void Complete(bool aborted) { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Writes the body to a file, or appends to it; a transfer that breaks off removes the
    /// file when removeFileOnAbort is set.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;
        private readonly FileStream _file;
        public bool removeFileOnAbort;

        public DownloadHandlerFile(string path, bool append)
        {
            _path = path;
            _file = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }

        internal override void ReceiveData(byte[] bytes, int count) { _file.Write(bytes, 0, count); }

        internal override void Complete(bool aborted)
        {
            _file.Dispose();
            if (aborted && removeFileOnAbort) File.Delete(_path);
        }

        public override void Dispose() { _file.Dispose(); }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }

        /// <summary>
        /// Hands back the raw downloaded bytes undecoded, whereas Unity decodes the body into
        /// playable audio of the given AudioType; the url and audioType given to the constructor
        /// are ignored here.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return new AudioClip(www.downloadHandler.data);
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }
}
