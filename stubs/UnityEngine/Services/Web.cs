// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    // A setting of the stand-ins: a host named here is served on this machine instead (e.g.
    // "graph.facebook.com" -> "http://127.0.0.1:PORT", where a sign-in service's stand-in answers
    // its web API); requests to it go to that address with their own path and query.
    public static class LocalHosts
    {
        static readonly Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Map(string host, string loopbackUrl)
        {
            lock (map)
            {
                if (loopbackUrl == null) map.Remove(host);
                else map[host] = loopbackUrl.TrimEnd('/');
            }
        }

        internal static Uri Resolve(Uri uri)
        {
            string target;
            lock (map)
                if (!map.TryGetValue(uri.Host, out target)) return uri;
            return new Uri(target + uri.PathAndQuery);
        }
    }

    // One HTTP (or file) transfer run on a Task. Only the loopback host is ever contacted: any
    // other host fails at once, as on a phone without network.
    internal sealed class WebJob
    {
        public const string OfflineError = "Cannot resolve destination host";

        /// <summary>
        /// Unity follows redirects to any host; here the handler's own redirects are off and
        /// RunHttp follows them itself, at most ten hops, so each hop's host is checked for
        /// loopback before anything is sent.
        /// </summary>
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly CancellationTokenSource cts = new CancellationTokenSource();
        readonly object gate = new object();
        readonly Action<WebJob> onDone;
        volatile bool done;
        bool finishing;
        int lastWaitFrame = -1;
        readonly ManualResetEventSlim signal = new ManualResetEventSlim(false);
        long received, expected;

        public readonly string url;
        public string error;
        public bool networkError;
        public long status;
        public string statusLine;
        public byte[] data = Array.Empty<byte>();
        public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public long uploadSize;

        // A poll while the transfer runs gives it a few milliseconds, once per frame, so a test
        // that steps frames sees a loopback reply within a bounded number of frames.
        public bool isDone
        {
            get
            {
                if (!done && lastWaitFrame != Time.frameCount)
                {
                    lastWaitFrame = Time.frameCount;
                    // Unity's isDone returns at once; this one blocks the calling thread up to 5
                    // ms on the first poll of each frame while the transfer runs, and later polls
                    // in the same frame do not wait.
                    signal.Wait(5);
                }
                return done;
            }
        }
        public float progress { get { return done ? 1f : expected > 0 ? (float)Interlocked.Read(ref received) / expected : 0f; } }

        WebJob(string url, Action<WebJob> onDone) { this.url = url; this.onDone = onDone; }

        public static bool IsLoopback(Uri uri)
        {
            return uri.IsLoopback;
        }

        // Starts the transfer. A request to a host other than loopback is never sent: the job is
        // done at once with the offline error.
        public static WebJob Start(string url, string method, byte[] body, IDictionary<string, string> requestHeaders, int timeoutSeconds, Action<WebJob> onDone)
        {
            var job = new WebJob(url, onDone);
            job.uploadSize = body == null ? 0 : body.Length;
            var hdrs = requestHeaders == null ? new Dictionary<string, string>() : new Dictionary<string, string>(requestHeaders);
            string u = url ?? "";
            if (u.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || u.StartsWith("jar:", StringComparison.OrdinalIgnoreCase))
            {
                Task.Run(() => job.ReadLocal(u));
                return job;
            }
            Uri uri;
            if (!Uri.TryCreate(u, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                job.Fail("Malformed URL", true);
                return job;
            }
            uri = LocalHosts.Resolve(uri);
            if (!IsLoopback(uri))
            {
                job.Fail(OfflineError, true);
                return job;
            }
            if (timeoutSeconds > 0)
                job.cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            Task.Run(() => job.RunHttp(uri, method ?? "GET", body, hdrs));
            return job;
        }

        public void Abort()
        {
            if (finishing) return;
            Fail("Request aborted", true);
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        async Task RunHttp(Uri uri, string method, byte[] body, Dictionary<string, string> hdrs)
        {
            try
            {
                for (int hop = 0; ; hop++)
                {
                    if (!IsLoopback(uri)) { Fail(OfflineError, true); return; }
                    using (var req = new HttpRequestMessage(new HttpMethod(method), uri))
                    {
                        if (body != null)
                            req.Content = new ByteArrayContent(body);
                        foreach (var h in hdrs)
                        {
                            if (req.Headers.TryAddWithoutValidation(h.Key, h.Value)) continue;
                            if (req.Content == null) req.Content = new ByteArrayContent(Array.Empty<byte>());
                            req.Content.Headers.Remove(h.Key);
                            req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                        using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                        {
                            int code = (int)resp.StatusCode;
                            bool redirect = code == 301 || code == 302 || code == 303 || code == 307 || code == 308;
                            if (redirect && resp.Headers.Location != null && hop < 10)
                            {
                                uri = new Uri(uri, resp.Headers.Location);
                                if (code == 303 || ((code == 301 || code == 302) && method == "POST"))
                                {
                                    method = "GET";
                                    body = null;
                                }
                                continue;
                            }
                            var got = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var h in resp.Headers) got[h.Key] = string.Join(", ", h.Value);
                            foreach (var h in resp.Content.Headers) got[h.Key] = string.Join(", ", h.Value);
                            expected = resp.Content.Headers.ContentLength ?? 0;
                            var ms = new MemoryStream();
                            if (method != "HEAD")
                            {
                                using (var s = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
                                {
                                    var buf = new byte[16384];
                                    int n;
                                    while ((n = await s.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                                    {
                                        ms.Write(buf, 0, n);
                                        Interlocked.Add(ref received, n);
                                    }
                                }
                            }
                            string reason = string.IsNullOrEmpty(resp.ReasonPhrase) ? ((HttpStatusCode)code).ToString() : resp.ReasonPhrase;
                            Finish(code, "HTTP/" + resp.Version.Major + "." + resp.Version.Minor + " " + code + " " + reason, got, ms.ToArray(),
                                code >= 400 ? code + " " + reason : null);
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Fail("Request timeout", true);
            }
            catch (HttpRequestException)
            {
                Fail("Cannot connect to destination host", true);
            }
            catch (Exception e)
            {
                Fail(e.Message, true);
            }
        }

        void ReadLocal(string u)
        {
            try
            {
                byte[] bytes;
                if (u.StartsWith("jar:", StringComparison.OrdinalIgnoreCase))
                {
                    int bang = u.IndexOf("!/", StringComparison.Ordinal);
                    if (bang < 0) { Fail("Couldn't open file " + u, true); return; }
                    string zipPath = LocalPath(u.Substring(4, bang - 4));
                    string entryName = u.Substring(bang + 2);
                    using (var zip = ZipFile.OpenRead(zipPath))
                    {
                        var entry = zip.GetEntry(entryName);
                        if (entry == null) { Fail("Couldn't open file " + u, true); return; }
                        using (var s = entry.Open())
                        {
                            var ms = new MemoryStream();
                            s.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                    }
                }
                else
                {
                    string path = LocalPath(u);
                    if (!File.Exists(path)) { Fail("Couldn't open file " + path, true); return; }
                    bytes = File.ReadAllBytes(path);
                }
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Content-Length", bytes.Length.ToString() } };
                Finish(200, "HTTP/1.1 200 OK", h, bytes, null);
            }
            catch (Exception e)
            {
                Fail("Couldn't open file " + u + ": " + e.Message, true);
            }
        }

        static string LocalPath(string fileUrl)
        {
            string p = fileUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? fileUrl.Substring(7)
                : fileUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? fileUrl.Substring(5) : fileUrl;
            if (!File.Exists(p) && p.Contains('%')) p = Uri.UnescapeDataString(p);
            return p;
        }

        void Finish(long code, string line, Dictionary<string, string> got, byte[] bytes, string err)
        {
            lock (gate)
            {
                if (finishing) return;
                finishing = true;
                status = code;
                statusLine = line;
                headers = got;
                data = bytes;
                error = err;
                networkError = false;
            }
            Publish();
        }

        void Fail(string err, bool network)
        {
            lock (gate)
            {
                if (finishing) return;
                finishing = true;
                error = err;
                networkError = network;
                data = Array.Empty<byte>();
            }
            Publish();
        }

        // The owner's handler sees the result before isDone turns true.
        void Publish()
        {
            try { onDone?.Invoke(this); }
            finally { done = true; signal.Set(); }
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly string _url;
        readonly WebJob job;

        public WWW(string url)
        {
            _url = url;
            job = WebJob.Start(url, "GET", null, null, 0, null);
        }

        public WWW(string url, WWWForm form)
        {
            _url = url;
            job = WebJob.Start(url, "POST", form.data, form.headers, 0, null);
        }

        public WWW(string url, byte[] postData) : this(url, postData, null) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            _url = url;
            var h = headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
            if (postData != null && !h.Keys.Any(k => string.Equals(k, "Content-Type", StringComparison.OrdinalIgnoreCase)))
                h["Content-Type"] = "application/x-www-form-urlencoded";
            job = WebJob.Start(url, postData == null ? "GET" : "POST", postData, h, 0, null);
        }

        public override bool keepWaiting { get { return !job.isDone; } }
        public bool isDone { get { return job.isDone; } }
        public string url { get { return _url; } }
        public string error { get { return job.isDone ? job.error : null; } }
        public byte[] bytes { get { return job.isDone ? job.data : Array.Empty<byte>(); } }

        public string text
        {
            get
            {
                var b = bytes;
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(b, skip, b.Length - skip);
            }
        }

        public Dictionary<string, string> responseHeaders
        {
            get
            {
                var d = new Dictionary<string, string>();
                if (!job.isDone || job.statusLine == null) return d;
                d["STATUS"] = job.statusLine;
                foreach (var h in job.headers) d[h.Key.ToUpperInvariant()] = h.Value;
                return d;
            }
        }

        public Texture2D texture
        {
            get
            {
                var tex = new Texture2D(2, 2);
                if (isDone && bytes.Length > 0) tex.LoadImage(bytes);
                return tex;
            }
        }

        public static string EscapeURL(string s)
        {
            return EscapeURL(s, Encoding.UTF8);
        }

        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            return System.Web.HttpUtility.UrlEncode(s, e ?? Encoding.UTF8);
        }

        public void Dispose()
        {
            job.Abort();
        }
    }

    public class WWWForm
    {
        readonly List<string> names = new List<string>();
        readonly List<byte[]> values = new List<byte[]>();
        readonly List<string> fileNames = new List<string>();
        readonly List<string> types = new List<string>();
        bool containsFiles;
        string boundary;

        public WWWForm() { }

        public void AddField(string fieldName, string value)
        {
            AddField(fieldName, value, Encoding.UTF8);
        }

        public void AddField(string fieldName, string value, Encoding e)
        {
            names.Add(fieldName);
            values.Add((e ?? Encoding.UTF8).GetBytes(value ?? ""));
            fileNames.Add(null);
            types.Add("text/plain; charset=\"" + (e ?? Encoding.UTF8).WebName + "\"");
        }

        public void AddBinaryData(string fieldName, byte[] contents)
        {
            AddBinaryData(fieldName, contents, null, null);
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            containsFiles = true;
            names.Add(fieldName);
            values.Add(contents ?? Array.Empty<byte>());
            fileNames.Add(fileName ?? fieldName + ".dat");
            types.Add(mimeType ?? "application/octet-stream");
        }

        string Boundary
        {
            get
            {
                if (boundary == null)
                {
                    const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                    var sb = new StringBuilder();
                    for (int i = 0; i < 40; i++) sb.Append(chars[System.Random.Shared.Next(chars.Length)]);
                    boundary = sb.ToString();
                }
                return boundary;
            }
        }

        public Dictionary<string, string> headers
        {
            get
            {
                var h = new Dictionary<string, string>();
                h["Content-Type"] = containsFiles ? "multipart/form-data; boundary=" + Boundary : "application/x-www-form-urlencoded";
                return h;
            }
        }

        public byte[] data
        {
            get
            {
                var ms = new MemoryStream();
                void Write(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                if (!containsFiles)
                {
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (i > 0) Write("&");
                        Write(Uri.EscapeDataString(names[i]) + "=" + Uri.EscapeDataString(Encoding.UTF8.GetString(values[i])));
                    }
                    return ms.ToArray();
                }
                for (int i = 0; i < names.Count; i++)
                {
                    Write("--" + Boundary + "\r\n");
                    if (fileNames[i] == null)
                        Write("Content-Disposition: form-data; name=\"" + names[i] + "\"\r\nContent-Type: " + types[i] + "\r\n\r\n");
                    else
                        Write("Content-Disposition: form-data; name=\"" + names[i] + "\"; filename=\"" + fileNames[i] + "\"\r\nContent-Type: " + types[i] + "\r\n\r\n");
                    ms.Write(values[i], 0, values[i].Length);
                    Write("\r\n");
                }
                Write("--" + Boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }
}
