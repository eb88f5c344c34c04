// Stand-in for the Facebook Graph API as the Prime31 Facebook plugin's session sees it: a loopback answerer for the signed-in local player; not Facebook's service.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Prime31
{
    // Answers the Graph paths the game calls (app, me, me/friends, any API version) for the token
    // of the local player's open session, on http://127.0.0.1:<port>. The host setting
    // UnityEngine.LocalHosts points the Graph host here. The local player has no Facebook friends
    // who play, and no picture (other paths: 404); another token is refused as Facebook does (HTTP 400).
    public static class FacebookGraph
    {
        static HttpListener s_Listener;
        static string s_Url;
        static Func<string> s_AppId;
        static volatile string s_SessionAppId;

        // Starts the answerer (once); appId gives the id of the app a session's tokens belong to,
        // asked on the game's thread as the session opens.
        public static string Start(Func<string> appId)
        {
            s_AppId = appId;
            if (s_Listener == null)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                s_Listener = new HttpListener();
                s_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                s_Listener.Start();
                s_Url = "http://127.0.0.1:" + port;
                var listener = s_Listener;
                new Thread(() => Serve(listener)) { IsBackground = true, Name = "FacebookGraph" }.Start();
            }
            return s_Url;
        }

        internal static void SessionOpened()
        {
            s_SessionAppId = s_AppId == null ? null : s_AppId();
        }

        static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                int code;
                string body = Answer(ctx.Request, out code);
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.StatusCode = code;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        }

        static string Answer(HttpListenerRequest request, out int code)
        {
            // "/v2.0/me/friends" -> "me/friends"
            string path = request.Url.AbsolutePath.Trim('/');
            if (path.StartsWith("v") && path.IndexOf('/') > 0) path = path.Substring(path.IndexOf('/') + 1);
            code = 404;
            if (path != "app" && path != "me" && path != "me/friends") return Error("Unknown path components: /" + path, 2500);
            code = 400;
            if (!FacebookAndroid.isSessionValid() || request.QueryString["access_token"] != FacebookAndroid.getAccessToken())
                return Error("Invalid OAuth access token.", 190);
            code = 200;
            if (path == "app")
                return MiniJSON.Json.Serialize(new Dictionary<string, object> { { "id", s_SessionAppId } });
            if (path == "me")
                return MiniJSON.Json.Serialize(new Dictionary<string, object> { { "id", LocalPlayer.NumericId("facebook") }, { "name", LocalPlayer.name } });
            return MiniJSON.Json.Serialize(new Dictionary<string, object> { { "data", new List<object>() } });
        }

        static string Error(string message, int errorCode)
        {
            return MiniJSON.Json.Serialize(new Dictionary<string, object>
            {
                { "error", new Dictionary<string, object> { { "message", message }, { "type", "OAuthException" }, { "code", errorCode } } },
            });
        }
    }
}
