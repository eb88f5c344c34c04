// Stand-in for the game's online server (the TurboNet servlets): a plain loopback HTTP server answering the game's client; not the real service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace LocalServer
{
    // Serves http://127.0.0.1:<port>/ (port 0: a free one). A POST carries the client's envelope
    // {version, game, gameVersion, platform, userId?, password?, data, includeUserDataSession} as
    // the form field "json" (plus a "blob" file for uploads); the reply is a JSON object with
    // "result" (a ResponseStatus name), "errorMessage" on failure, "serverTime", and for a signed-in
    // user the user-data session. State lives in memory and, with a data path, in a JSON file.
    public partial class GameServer : IDisposable
    {
        readonly int requestedPort;
        readonly string dataPath;
        readonly object gate = new object();
        HttpListener listener;
        Thread thread;
        ServerState state;

        public GameServer(int port = 0, string dataPath = null)
        {
            requestedPort = port;
            this.dataPath = dataPath;
            RegisterServlets();
            RegisterTracks();
        }

        public int Port { get; private set; }

        // The base URL without a trailing slash; the client adds "/" + servlet path.
        public string Url { get { return "http://127.0.0.1:" + Port; } }

        // Where one line per request goes (null: quiet).
        public TextWriter Log { get; set; }

        public void Start()
        {
            if (listener != null) return;
            state = ServerState.Load(dataPath);
            for (int attempt = 0; ; attempt++)
            {
                int port = requestedPort != 0 ? requestedPort : FreePort();
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try
                {
                    l.Start();
                    listener = l;
                    Port = port;
                    break;
                }
                catch (HttpListenerException) when (requestedPort == 0 && attempt < 5)
                {
                    l.Close();
                }
            }
            LoadContent();
            var running = listener;
            thread = new Thread(() => Serve(running)) { IsBackground = true, Name = "GameServer" };
            thread.Start();
        }

        public void Stop()
        {
            var l = listener;
            if (l == null) return;
            listener = null;
            try { l.Stop(); l.Close(); } catch (Exception) { }
            thread?.Join(2000);
            lock (gate) state.Save(dataPath);
        }

        public void Dispose()
        {
            Stop();
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        sealed class Reply
        {
            public int code = 200;
            public string type = "application/json; charset=utf-8";
            public byte[] body;
            public string note;

            public static Reply Json(JsonObject o, string note)
            {
                return new Reply { body = Encoding.UTF8.GetBytes(o.ToJsonString(jsonOptions)), note = note };
            }

            public static Reply Bytes(byte[] b, string type)
            {
                return new Reply { body = b, type = type, note = b.Length + " bytes" };
            }

            public static Reply NotFound(string what)
            {
                return new Reply { code = 404, type = "text/plain; charset=utf-8", body = Encoding.UTF8.GetBytes("Not found: " + what), note = "404" };
            }
        }

        // A failed servlet: status is the ResponseStatus name the client parses.
        sealed class ServletError : Exception
        {
            public readonly string status;
            public ServletError(string status, string message) : base(message) { this.status = status; }
        }

        // One POST to a servlet: the envelope's data, the signed-in account (if any) and the files.
        sealed class Request
        {
            public string path;
            public JsonObject data;
            public Account user;
            public bool includeSession;
            public Dictionary<string, byte[]> fields;

            public Account Me
            {
                get
                {
                    if (user == null) throw new ServletError("INVALID_CREDENTIALS", "Servlet " + path + " needs a signed-in user");
                    return user;
                }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            string path = Normalize(ctx.Request.Url.AbsolutePath);
            try
            {
                reply = Answer(ctx.Request, path);
            }
            catch (Exception e)
            {
                reply = new Reply { code = 500, type = "text/plain; charset=utf-8", body = Encoding.UTF8.GetBytes(e.ToString()), note = "500 " + e.Message };
            }
            var log = Log;
            if (log != null)
            {
                lock (log) log.WriteLine("[server] " + ctx.Request.HttpMethod + " /" + path + " -> " + reply.note);
            }
            try
            {
                var response = ctx.Response;
                response.StatusCode = reply.code;
                response.ContentType = reply.type;
                response.ContentLength64 = reply.body.Length;
                response.OutputStream.Write(reply.body, 0, reply.body.Length);
                response.Close();
            }
            catch (Exception) { }
        }

        static string Normalize(string absolutePath)
        {
            var parts = new List<string>();
            foreach (var p in absolutePath.Split('/'))
            {
                if (p.Length > 0) parts.Add(Uri.UnescapeDataString(p));
            }
            return string.Join("/", parts);
        }

        Reply Answer(HttpListenerRequest r, string path)
        {
            if (r.HttpMethod != "POST")
            {
                var content = Content(path);
                if (content != null) return content;
                lock (gate) return Get(path);
            }
            byte[] raw;
            using (var ms = new MemoryStream())
            {
                r.InputStream.CopyTo(ms);
                raw = ms.ToArray();
            }
            var fields = ParseForm(r.ContentType, raw);
            JsonObject envelope = null;
            byte[] json;
            if (fields.TryGetValue("json", out json))
            {
                try { envelope = JsonNode.Parse(Encoding.UTF8.GetString(json)) as JsonObject; }
                catch (Exception) { envelope = null; }
            }
            lock (gate) return Post(path, envelope, fields);
        }

        Reply Post(string path, JsonObject envelope, Dictionary<string, byte[]> fields)
        {
            var req = new Request { path = path, fields = fields, data = new JsonObject() };
            JsonObject body;
            try
            {
                if (envelope == null) throw new ServletError("WRONG_PARAMETERS", "No JSON envelope in form field \"json\"");
                req.data = envelope["data"] as JsonObject ?? new JsonObject();
                req.includeSession = Bool(envelope, "includeUserDataSession");
                req.user = Authenticate(envelope);
                Func<Request, Reply> rawServlet;
                if (rawServlets.TryGetValue(path, out rawServlet)) return rawServlet(req);
                Func<Request, JsonObject> servlet;
                if (!servlets.TryGetValue(path, out servlet)) throw new ServletError("FAILED", "Unknown servlet: " + path);
                body = servlet(req) ?? new JsonObject();
                body = WithResult("SUCCESS", body);
                state.Save(dataPath);
            }
            catch (ServletError e)
            {
                body = new JsonObject { ["result"] = e.status, ["errorMessage"] = e.Message };
            }
            body["serverTime"] = Now();
            var user = req.user;
            if (user != null && req.includeSession && user.sessionOwner != null && !body.ContainsKey("userDataOwnerId"))
            {
                body["userDataOwnerId"] = user.sessionOwner;
                body["userDataTimestamp"] = user.dataTimestamp;
            }
            return Reply.Json(body, (string)body["result"]);
        }

        static JsonObject WithResult(string result, JsonObject o)
        {
            var r = new JsonObject { ["result"] = result };
            var keys = new List<string>();
            foreach (var kv in o) keys.Add(kv.Key);
            foreach (var k in keys)
            {
                var node = o[k];
                o.Remove(k);
                r[k] = node;
            }
            return r;
        }

        Account Authenticate(JsonObject envelope)
        {
            string id = Str(envelope, "userId");
            if (id == null) return null;
            Account a;
            if (!state.users.TryGetValue(id, out a) || a.password != Str(envelope, "password"))
                throw new ServletError("INVALID_CREDENTIALS", "Unknown user or wrong password: " + id);
            return a;
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // Form fields of a POST body: application/x-www-form-urlencoded or multipart/form-data.
        static Dictionary<string, byte[]> ParseForm(string contentType, byte[] body)
        {
            var fields = new Dictionary<string, byte[]>();
            var m = contentType == null ? null : Regex.Match(contentType, "multipart/form-data;.*boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (m == null || !m.Success)
            {
                foreach (var pair in Encoding.UTF8.GetString(body).Split('&'))
                {
                    if (pair.Length == 0) continue;
                    int eq = pair.IndexOf('=');
                    string k = eq < 0 ? pair : pair.Substring(0, eq);
                    string v = eq < 0 ? "" : pair.Substring(eq + 1);
                    fields[FormUnescape(k)] = Encoding.UTF8.GetBytes(FormUnescape(v));
                }
                return fields;
            }
            byte[] delim = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                start += 2;
                int next = IndexOf(body, delim, start);
                int headerEnd = IndexOf(body, blank, start);
                if (next < 0 || headerEnd < 0 || headerEnd > next) break;
                string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var name = Regex.Match(headers, "name=\"([^\"]*)\"");
                int dataStart = headerEnd + blank.Length;
                int dataEnd = Math.Max(dataStart, next - 2);
                if (name.Success) fields[name.Groups[1].Value] = body.AsSpan(dataStart, dataEnd - dataStart).ToArray();
                pos = next;
            }
            return fields;
        }

        static string FormUnescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        static int IndexOf(byte[] data, byte[] what, int from)
        {
            if (from >= data.Length) return -1;
            int i = data.AsSpan(from).IndexOf(what);
            return i < 0 ? -1 : from + i;
        }

        // Reading the client's JSON.

        static string Str(JsonObject o, string key)
        {
            JsonNode n;
            string s;
            return o != null && o.TryGetPropertyValue(key, out n) && n is JsonValue v && v.TryGetValue(out s) ? s : null;
        }

        static long? LongOf(JsonNode n)
        {
            var v = n as JsonValue;
            if (v == null) return null;
            long l;
            double d;
            string s;
            if (v.TryGetValue(out l)) return l;
            if (v.TryGetValue(out d)) return (long)d;
            if (v.TryGetValue(out s) && long.TryParse(s, out l)) return l;
            return null;
        }

        static long? Long(JsonObject o, string key)
        {
            JsonNode n;
            return o != null && o.TryGetPropertyValue(key, out n) ? LongOf(n) : null;
        }

        static double Double(JsonObject o, string key)
        {
            JsonNode n;
            double d;
            return o != null && o.TryGetPropertyValue(key, out n) && n is JsonValue v && v.TryGetValue(out d) ? d : 0;
        }

        static bool Bool(JsonObject o, string key, bool otherwise = false)
        {
            JsonNode n;
            bool b;
            string s;
            if (o == null || !o.TryGetPropertyValue(key, out n) || !(n is JsonValue v)) return otherwise;
            if (v.TryGetValue(out b)) return b;
            if (v.TryGetValue(out s) && bool.TryParse(s, out b)) return b;
            return otherwise;
        }

        static List<string> Strings(JsonObject o, string key)
        {
            var list = new List<string>();
            JsonNode n;
            if (o == null || !o.TryGetPropertyValue(key, out n)) return list;
            if (n is JsonArray a)
            {
                foreach (var e in a)
                {
                    string s;
                    if (e is JsonValue v && v.TryGetValue(out s)) list.Add(s);
                }
            }
            else if (n is JsonValue single && single.TryGetValue(out string one))
            {
                list.Add(one);
            }
            return list;
        }

        static List<long?> Longs(JsonObject o, string key)
        {
            JsonNode n;
            if (o == null || !o.TryGetPropertyValue(key, out n) || !(n is JsonArray a)) return null;
            var list = new List<long?>();
            foreach (var e in a) list.Add(LongOf(e));
            return list;
        }
    }
}
