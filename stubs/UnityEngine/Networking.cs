// Stand-in for the Unity engine's UnityWebRequest family: Unity is not rebuilt; only what the SDK and
// its example host call. Requests go over real HTTP (one shared HttpClient, in the background) or
// read file:// URLs; results are applied on the engine thread at the next frame, so isDone and the
// response fields change together before any coroutine resumes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> m_fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) { m_fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }

        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

        /// <summary>application/x-www-form-urlencoded body.</summary>
        internal byte[] Encode()
        {
            return Encoding.UTF8.GetBytes(string.Join("&", m_fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        internal static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly Dictionary<string, string> m_requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_responseHeaders;
        private readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation m_operation;
        private byte[] m_body;
        private string m_contentType;

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds for the whole request; 0 means none.</summary>
        public int timeout { get; set; }

        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isNetworkError { get { return result == Result.ConnectionError; } }
        public bool isHttpError { get { return result == Result.ProtocolError; } }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri)
            {
                method = kHttpVerbPOST,
                downloadHandler = new DownloadHandlerBuffer(),
                m_body = formData != null ? formData.Encode() : new byte[0],
                m_contentType = "application/x-www-form-urlencoded"
            };
        }

        public static string EscapeURL(string s) { return Uri.EscapeDataString(s); }

        public void SetRequestHeader(string name, string value)
        {
            if (m_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            m_requestHeaders[name] = value;
        }

        /// <summary>Response and content headers, case-insensitive; null when absent.</summary>
        public string GetResponseHeader(string name)
        {
            return m_responseHeaders != null && m_responseHeaders.TryGetValue(name, out string v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin another request");
            m_operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0) m_cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Execute);
            return m_operation;
        }

        public void Dispose()
        {
            m_cancel.Cancel();
            downloadHandler?.Dispose();
        }

        internal static string LocalPath(string fileUrl)
        {
            if (fileUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(fileUrl, UriKind.Absolute, out Uri uri) && uri.IsFile)
            {
                return uri.LocalPath;
            }
            return fileUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? fileUrl.Substring(7) : fileUrl;
        }

        // Background: everything a response brings, then one hand-over to the engine thread.
        private async Task Execute()
        {
            long code = 0;
            Result outcome;
            string message = null;
            byte[] body = null;
            Dictionary<string, string> headers = null;
            DownloadHandler handler = downloadHandler;
            try
            {
                if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    string path = LocalPath(url);
                    if (!File.Exists(path))
                    {
                        outcome = Result.ConnectionError;
                        message = "Cannot connect to destination host";
                    }
                    else
                    {
                        using (FileStream file = File.OpenRead(path))
                        {
                            body = handler != null ? await handler.ReceiveAsync(file, m_cancel.Token).ConfigureAwait(false) : null;
                        }
                        outcome = Result.Success;
                    }
                }
                else if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    outcome = Result.ConnectionError;
                    message = "Malformed URL";
                }
                else
                {
                    using (HttpRequestMessage request = BuildRequest(uri))
                    using (HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, m_cancel.Token).ConfigureAwait(false))
                    {
                        code = (long)response.StatusCode;
                        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in response.Headers.Concat(response.Content.Headers)) headers[h.Key] = string.Join(", ", h.Value);
                        using (Stream stream = await response.Content.ReadAsStreamAsync(m_cancel.Token).ConfigureAwait(false))
                        {
                            body = handler != null ? await handler.ReceiveAsync(stream, m_cancel.Token).ConfigureAwait(false) : null;
                        }
                        outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                        if (code >= 400) message = "HTTP/1.1 " + code + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                message = m_cancel.IsCancellationRequested && timeout > 0 ? "Request timeout" : "Request aborted";
            }
            catch (HttpRequestException e)
            {
                outcome = Result.ConnectionError;
                message = e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (HttpIOException)
            {
                outcome = Result.ConnectionError;
                message = "Cannot connect to destination host";
            }
            catch (IOException e)
            {
                outcome = code > 0 ? Result.DataProcessingError : Result.ConnectionError;
                message = code > 0 ? e.Message : "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                outcome = Result.DataProcessingError;
                message = e.Message;
            }
            Engine.Post(() =>
            {
                responseCode = code;
                m_responseHeaders = headers;
                result = outcome;
                error = message;
                handler?.Complete(body, outcome == Result.Success);
                m_operation.isDone = true;
            });
        }

        private HttpRequestMessage BuildRequest(Uri uri)
        {
            var request = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), uri);
            if (m_body != null)
            {
                request.Content = new ByteArrayContent(m_body);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(m_contentType);
            }
            foreach (KeyValuePair<string, string> h in m_requestHeaders)
            {
                if (request.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    request.Content.Headers.Remove(h.Key);
                    request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else
                {
                    request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            if (!m_requestHeaders.ContainsKey("User-Agent"))
            {
                request.Headers.TryAddWithoutValidation("User-Agent", "UnityPlayer/" + Application.unityVersion + " (UnityWebRequest/1.0)");
            }
            return request;
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] m_data;

        /// <summary>The body once the request is done (null before).</summary>
        public byte[] data { get { return m_data; } }

        /// <summary>The body as UTF-8 ("" when there is none).</summary>
        public string text { get { return m_data == null || m_data.Length == 0 ? "" : Encoding.UTF8.GetString(m_data); } }

        public virtual void Dispose() { }

        /// <summary>Background: reads the body; returns what Complete will receive.</summary>
        internal virtual async Task<byte[]> ReceiveAsync(Stream body, CancellationToken token)
        {
            var buffer = new MemoryStream();
            await body.CopyToAsync(buffer, token).ConfigureAwait(false);
            return buffer.ToArray();
        }

        /// <summary>Engine thread, just before isDone becomes true.</summary>
        internal virtual void Complete(byte[] body, bool success) { m_data = body; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Writes the body to the file as it arrives; data and text stay null/empty.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_path;

        public DownloadHandlerFile(string path) { m_path = path; }

        /// <summary>Deletes the file when the request does not succeed.</summary>
        public bool removeFileOnAbort { get; set; }

        /// <summary>
        /// Unity's DownloadHandlerFile throws NotSupportedException when data or text is read; here
        /// this returns null, so data stays null and text gives "" instead.
        /// </summary>
        internal override async Task<byte[]> ReceiveAsync(Stream body, CancellationToken token)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(m_path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using (FileStream file = File.Create(m_path))
            {
                await body.CopyToAsync(file, token).ConfigureAwait(false);
            }
            return null;
        }

        internal override void Complete(byte[] body, bool success)
        {
            if (success || !removeFileOnAbort) return;
            try
            {
                File.Delete(m_path);
            }
            catch (IOException)
            {
            }
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D m_texture;

        /// <summary>
        /// readable is ignored here; in Unity it decides whether the downloaded texture's pixel
        /// data stays readable from scripts.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }

        /// <summary>Sized from the image data; null when the data is not an image.</summary>
        public Texture2D texture { get { return m_texture ?? (m_texture = Texture2D.FromImageBytes(m_data)); } }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            // A request whose download handler is missing or is not a DownloadHandlerTexture gives
            // null here, where Unity's GetContent throws instead.
            return (www.downloadHandler as DownloadHandlerTexture)?.texture;
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string m_url;
        private readonly AudioType m_type;
        private AudioClip m_clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_url = url;
            m_type = audioType;
        }

        /// <summary>WAV data gives a clip of its real length; other types or bad data give null.</summary>
        public AudioClip audioClip
        {
            get
            {
                // Only WAV data is decoded; Unity also decodes other audio types such as OGG and
                // MPEG, which give null here.
                if (m_clip == null && m_type == AudioType.WAV)
                {
                    m_clip = AudioClip.FromWav(m_data, Path.GetFileNameWithoutExtension(m_url ?? ""));
                }
                return m_clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            // A request whose download handler is missing or is not a DownloadHandlerAudioClip
            // gives null here, where Unity's GetContent throws instead.
            return (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture(!nonReadable) };
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }
}
