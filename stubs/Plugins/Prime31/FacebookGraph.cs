// Stand-in for the Facebook Graph API as the Prime31 Facebook plugin's session sees it: a loopback answerer for the signed-in local player; not Facebook's service.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Prime31
{
    // Answers the Graph paths the game calls (app, me, me/friends, any API version) for the token
    // of the local player's open session, on http://127.0.0.1:<port>. The host setting
    // UnityEngine.LocalHosts points the Graph host here. The local player has no Facebook friends
    // who play; its picture (ID/picture, no token needed) is a blank placeholder of the asked size.
    // Other paths: 404; another token is refused as Facebook does (HTTP 400). Error bodies are plain
    // text: the game reads the HTTP status only.
    public static class FacebookGraph
    {
        static string s_Url;
        static Func<string> s_AppId;
        static volatile string s_SessionAppId;

        // Starts the answerer (once); appId gives the id of the app a session's tokens belong to,
        // asked on the game's thread as the session opens.
        public static string Start(Func<string> appId)
        {
            s_AppId = appId;
            if (s_Url == null) s_Url = Loopback.Start("FacebookGraph", Answer);
            return s_Url;
        }

        internal static void SessionOpened()
        {
            s_SessionAppId = s_AppId == null ? null : s_AppId();
        }

        static byte[] Answer(HttpListenerRequest request, out int code, out string type)
        {
            // "/v2.0/me/friends" -> "me/friends"
            string path = request.Url.AbsolutePath.Trim('/');
            if (path.StartsWith("v") && path.IndexOf('/') > 0) path = path.Substring(path.IndexOf('/') + 1);
            type = "text/plain; charset=utf-8";
            if (path == LocalPlayer.NumericId("facebook") + "/picture")
            {
                code = 200;
                type = "image/png";
                return Loopback.BlankPicture(Size(request, "width"), Size(request, "height"));
            }
            code = 404;
            if (path != "app" && path != "me" && path != "me/friends") return Encoding.UTF8.GetBytes("Not found: /" + path);
            code = 400;
            if (!FacebookAndroid.isSessionValid() || request.QueryString["access_token"] != FacebookAndroid.getAccessToken())
                return Encoding.UTF8.GetBytes("Invalid access token");
            code = 200;
            type = "application/json; charset=utf-8";
            if (path == "app")
                return Json(new Dictionary<string, object> { { "id", s_SessionAppId } });
            if (path == "me")
                return Json(new Dictionary<string, object> { { "id", LocalPlayer.NumericId("facebook") }, { "name", LocalPlayer.name } });
            return Json(new Dictionary<string, object> { { "data", new List<object>() } });
        }

        // A picture side asked in the query (Facebook's default picture is 50 pixels).
        static int Size(HttpListenerRequest request, string name)
        {
            int size;
            return int.TryParse(request.QueryString[name], out size) && size > 0 ? size : 50;
        }

        static byte[] Json(Dictionary<string, object> o)
        {
            return Encoding.UTF8.GetBytes(MiniJSON.Json.Serialize(o));
        }
    }
}
