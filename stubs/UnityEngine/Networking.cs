// Part of the stand-in engine: web requests (UnityWebRequest, WWW). file:// URLs are read from disk; http(s) goes through HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        internal bool m_Done;
        public bool isDone => m_Done;
        public byte[] data => m_Data;
        public string text => m_Data != null ? Encoding.UTF8.GetString(m_Data) : null;
        public string error { get; internal set; }
        internal virtual void Received(byte[] bytes, UnityWebRequest request) { m_Data = bytes; m_Done = true; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;
        public DownloadHandlerFile(string path) { m_Path = path; }
        public bool removeFileOnAbort { get; set; }
        internal override void Received(byte[] bytes, UnityWebRequest request) { base.Received(bytes, request); File.WriteAllBytes(m_Path, bytes); }
    }
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_Texture;
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture => m_Texture;
        internal override void Received(byte[] bytes, UnityWebRequest request) { base.Received(bytes, request); m_Texture = new Texture2D(2, 2); m_Texture.LoadImage(bytes); }
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip m_Clip;
        readonly AudioType m_Type;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Type = audioType; }
        public AudioClip audioClip => m_Clip;
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        internal override void Received(byte[] bytes, UnityWebRequest request)
        {
            base.Received(bytes, request);
            m_Clip = AudioDecoder.FromBytes(Path.GetFileNameWithoutExtension(request.url), bytes, m_Type);
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    /// <summary>The length of a clip from its header (WAV exactly; other formats by size at 128 kbit/s).</summary>
    static class AudioDecoder
    {
        internal static AudioClip FromBytes(string name, byte[] bytes, AudioType type)
        {
            int frequency = 44100, channels = 2; float seconds;
            if (bytes.Length > 44 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F')
            {
                channels = Math.Max(1, (int)BitConverter.ToInt16(bytes, 22));
                frequency = Math.Max(1, BitConverter.ToInt32(bytes, 24));
                int byteRate = Math.Max(1, BitConverter.ToInt32(bytes, 28));
                seconds = (float)(bytes.Length - 44) / byteRate;
            }
            else seconds = bytes.Length / 16000f;
            return AudioClip.Create(name, Math.Max(1, (int)(seconds * frequency)), channels, frequency, false);
        }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE";
        static readonly System.Net.Http.HttpClient s_Client = new System.Net.Http.HttpClient();
        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        Task m_Task;
        volatile bool m_Done;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public UnityWebRequest(Uri uri) : this(uri.ToString()) { }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public bool chunkedTransfer { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public int redirectLimit { get; set; } = 32;
        public bool useHttpContinue { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; }
        public bool isDone => m_Done;
        [Obsolete] public bool isNetworkError => result == Result.ConnectionError;
        [Obsolete] public bool isHttpError => result == Result.ProtocolError;
        /// <summary>
        /// Progress jumps straight from 0 to 1 when the request finishes, unlike Unity, which
        /// reports intermediate values while the transfer runs.
        /// </summary>
        public float downloadProgress => m_Done ? 1 : 0;
        public float uploadProgress => m_Done ? 1 : 0;
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);
        public ulong uploadedBytes => (ulong)(uploadHandler?.data?.Length ?? 0);
        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;
        public string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out var v) ? v : null;
        /// <summary>
        /// Response headers are never kept here, so this always gives null and GetResponseHeaders
        /// always gives an empty dictionary, unlike Unity, which returns the headers the server
        /// sent.
        /// </summary>
        public string GetResponseHeader(string name) => null;
        public Dictionary<string, string> GetResponseHeaders() => new Dictionary<string, string>();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest Post(string uri, string postData) => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = "application/x-www-form-urlencoded" });
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data) { contentType = "application/x-www-form-urlencoded" });
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");

        /// <summary>Starts the request on a worker; the operation completes when it is done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.m_IsDone = () => m_Done;
            m_Task = Task.Run(() =>
            {
                try
                {
                    byte[] bytes = Fetch();
                    downloadHandler?.Received(bytes, this);
                    if (result == Result.InProgress) result = Result.Success;
                }
                catch (Exception e) { error = e.Message; result = Result.ConnectionError; }
                finally { m_Done = true; }
            });
            return op;
        }
        [Obsolete] public UnityWebRequestAsyncOperation Send() => SendWebRequest();

        byte[] Fetch()
        {
            var u = new Uri(url, UriKind.RelativeOrAbsolute);
            if (!u.IsAbsoluteUri || u.IsFile)
            {
                string path = u.IsAbsoluteUri ? u.LocalPath : url;
                if (!File.Exists(path)) { responseCode = 404; error = "Cannot connect to destination host"; result = Result.ConnectionError; return new byte[0]; }
                responseCode = 200;
                return File.ReadAllBytes(path);
            }
            using (var msg = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), u))
            {
                if (uploadHandler?.data != null)
                {
                    msg.Content = new System.Net.Http.ByteArrayContent(uploadHandler.data);
                    if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in m_Headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                // A timeout of zero or less falls back to 100 seconds here, unlike Unity, where
                // zero means no timeout at all.
                var cts = new System.Threading.CancellationTokenSource(timeout > 0 ? timeout * 1000 : 100000);
                var response = s_Client.SendAsync(msg, cts.Token).GetAwaiter().GetResult();
                responseCode = (long)response.StatusCode;
                var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode) { error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; result = Result.ProtocolError; }
                return bytes;
            }
        }

        public void Abort() { error = "Request aborted"; result = Result.ConnectionError; m_Done = true; }
        public void Dispose() { if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose(); }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => GetTexture(uri);
    }
    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri), null);
        /// <summary>
        /// The crc is ignored, unlike Unity, which checks the downloaded bundle against it when it
        /// is nonzero.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, uint crc) => GetAssetBundle(uri);
    }
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        readonly string m_Url;
        AssetBundle m_Bundle;
        public DownloadHandlerAssetBundle(string url, uint crc = 0) { m_Url = url; }
        public AssetBundle assetBundle => m_Bundle;
        internal override void Received(byte[] bytes, UnityWebRequest request) { base.Received(bytes, request); m_Done = true; }
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            var h = www.downloadHandler as DownloadHandlerAssetBundle;
            if (h == null) return null;
            if (h.m_Bundle == null)
            {
                var u = new Uri(h.m_Url, UriKind.RelativeOrAbsolute);
                h.m_Bundle = (!u.IsAbsoluteUri || u.IsFile) ? AssetBundle.LoadFromFile(u.IsAbsoluteUri ? u.LocalPath : h.m_Url) : AssetBundle.LoadFromMemory(h.m_Data);
            }
            return h.m_Bundle;
        }
    }
}

namespace UnityEngine
{
    public sealed class WWWForm
    {
        readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => m_Fields.Add(new KeyValuePair<string, string>(fieldName, value));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        public void AddBinaryData(string fieldName, byte[] contents) => AddField(fieldName, Convert.ToBase64String(contents));
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) => AddBinaryData(fieldName, contents);
        public byte[] data
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var f in m_Fields) { if (sb.Length > 0) sb.Append('&'); sb.Append(Uri.EscapeDataString(f.Key)).Append('=').Append(Uri.EscapeDataString(f.Value ?? "")); }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };
    }

    /// <summary>The old web access class, over UnityWebRequest.</summary>
    [Obsolete("Use UnityWebRequest")]
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Networking.UnityWebRequest m_Request;
        public WWW(string url) : this(url, (byte[])null) { }
        public WWW(string url, WWWForm form) : this(url, form.data) { }
        public WWW(string url, byte[] postData)
        {
            m_Request = new Networking.UnityWebRequest(url, postData == null ? "GET" : "POST", new Networking.DownloadHandlerBuffer(), postData != null ? new Networking.UploadHandlerRaw(postData) : null);
            m_Request.SendWebRequest();
        }
        /// <summary>
        /// The extra headers are dropped and never sent, unlike Unity's WWW, which adds them to the
        /// request.
        /// </summary>
        public WWW(string url, byte[] postData, Dictionary<string, string> headers) : this(url, postData) { }
        public override bool keepWaiting => !m_Request.isDone;
        public bool isDone => m_Request.isDone;
        public string url => m_Request.url;
        public string error => m_Request.error;
        public byte[] bytes => m_Request.downloadHandler?.data ?? new byte[0];
        public string text => m_Request.downloadHandler?.text ?? "";
        public int bytesDownloaded => bytes.Length;
        public float progress => isDone ? 1 : 0;
        public float uploadProgress => isDone ? 1 : 0;
        public Dictionary<string, string> responseHeaders => new Dictionary<string, string>();
        public Texture2D texture { get { var t = new Texture2D(2, 2); t.LoadImage(bytes); return t; } }
        public Texture2D textureNonReadable => texture;
        public AudioClip GetAudioClip() => GetAudioClip(true, false);
        public AudioClip GetAudioClip(bool threeD) => GetAudioClip(threeD, false);
        public AudioClip GetAudioClip(bool threeD, bool stream) => Networking.AudioDecoder.FromBytes(System.IO.Path.GetFileNameWithoutExtension(url), bytes, AudioType.UNKNOWN);
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) => GetAudioClip(threeD, stream);
        public AssetBundle assetBundle => AssetBundle.LoadFromMemory(bytes);
        public void LoadImageIntoTexture(Texture2D tex) => tex.LoadImage(bytes);
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");
        public static WWW LoadFromCacheOrDownload(string url, int version) => new WWW(url);
        public void Dispose() => m_Request.Dispose();
    }
}
