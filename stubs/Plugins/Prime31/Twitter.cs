// Stand-in for the Prime31 Twitter plugin for Android (namespace Prime31): signs in the local player and answers requests about it; other API requests go over WWW; not the library's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using UnityEngine;

namespace Prime31
{
    public static class TwitterManager
    {
        public static event Action<string> loginSucceededEvent;
        public static event Action<string> loginFailedEvent;
        public static event Action<object> requestDidFinishEvent;
        public static event Action<string> requestDidFailEvent;

        internal static void RaiseLoginSucceeded(string screenName) { var h = loginSucceededEvent; if (h != null) h(screenName); }
        internal static void RaiseRequestDidFinish(object response) { var h = requestDidFinishEvent; if (h != null) h(response); }
        internal static void RaiseRequestDidFail(string error) { var h = requestDidFailEvent; if (h != null) h(error); }
    }

    // The login dialog signs in the local player on the next frame. Requests about that player
    // are answered here; others go to the Twitter API over WWW and report the parsed JSON reply
    // or the error (offline: the error).
    public static class TwitterAndroid
    {
        const string apiUrl = "https://api.twitter.com";
        static bool s_LoggedIn;

        public static void init(string consumerKey, string consumerSecret, string callbackUrlScheme) { }

        public static bool isLoggedIn() { return s_LoggedIn; }

        public static void showLoginDialog(bool forceLogin = false)
        {
            NativeDispatcher.NextFrame(() =>
            {
                s_LoggedIn = true;
                TwitterManager.RaiseLoginSucceeded(LocalPlayer.name);
            });
        }

        public static string getAccessToken() { return s_LoggedIn ? LocalPlayer.Token("twitter") : null; }

        public static string getTokenSecret() { return s_LoggedIn ? LocalPlayer.Token("twitter-secret") : null; }

        public static void logout() { s_LoggedIn = false; }

        public static void performRequest(string methodType, string path, Dictionary<string, string> parameters)
        {
            var me = AboutLocalPlayer(path);
            if (me != null)
                NativeDispatcher.NextFrame(() => TwitterManager.RaiseRequestDidFinish(me));
            else
                NativeDispatcher.Run(Request(methodType, path, parameters));
        }

        // The plugin's answer to a request about the signed-in local player itself (its
        // credentials, its user record, the accounts it follows): made from that player, who has a
        // blank picture on this machine, no followers and follows nobody. Other requests go to the
        // Twitter API.
        static Dictionary<string, object> AboutLocalPlayer(string path)
        {
            int q = path.IndexOf('?');
            var query = q < 0 ? new string[0] : path.Substring(q + 1).Split('&');
            path = q < 0 ? path : path.Substring(0, q);
            string id = LocalPlayer.NumericId("twitter");
            bool byId = Array.IndexOf(query, "user_id=" + id) >= 0;
            bool friends = path.EndsWith("/friends/list.json") && byId;
            if (!friends && !path.EndsWith("/account/verify_credentials.json") && !(path.EndsWith("/users/show.json") && byId)) return null;
            if (!s_LoggedIn)
                return new Dictionary<string, object> { { "errors", new List<object> { new Dictionary<string, object> { { "code", 215L }, { "message", "Bad Authentication data." } } } } };
            if (friends)
                return new Dictionary<string, object> { { "users", new List<object>() }, { "previous_cursor_str", "0" }, { "next_cursor_str", "0" } };
            return new Dictionary<string, object>
            {
                { "id_str", id }, { "screen_name", LocalPlayer.name },
                { "profile_image_url", PictureUrl() + "/profile_images/" + id + "/picture_normal.png" }, { "followers_count", 0L },
            };
        }

        // The local player's picture, served on this machine: a blank placeholder, 48 pixels in
        // the "_normal" size and 400 in the full one (as Twitter gives them); other paths: 404.
        static string PictureUrl()
        {
            if (s_PictureUrl == null) s_PictureUrl = Loopback.Start("TwitterPictures", (HttpListenerRequest request, out int code, out string type) =>
            {
                string prefix = "/profile_images/" + LocalPlayer.NumericId("twitter") + "/picture";
                string path = request.Url.AbsolutePath;
                bool normal = path == prefix + "_normal.png";
                code = normal || path == prefix + ".png" ? 200 : 404;
                type = code == 200 ? "image/png" : "text/plain; charset=utf-8";
                return code == 200 ? Loopback.BlankPicture(normal ? 48 : 400, normal ? 48 : 400) : Encoding.UTF8.GetBytes("Not found: " + path);
            });
            return s_PictureUrl;
        }

        static string s_PictureUrl;

        static IEnumerator Request(string methodType, string path, Dictionary<string, string> parameters)
        {
            var query = new StringBuilder();
            if (parameters != null)
                foreach (var kv in parameters)
                {
                    if (query.Length > 0) query.Append('&');
                    query.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
                }
            string url = apiUrl + path;
            WWW www;
            if (string.Equals(methodType, "post", StringComparison.OrdinalIgnoreCase))
                www = new WWW(url, Encoding.UTF8.GetBytes(query.ToString()), new Dictionary<string, string>());
            else
                www = new WWW(query.Length > 0 ? url + "?" + query : url);
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
                TwitterManager.RaiseRequestDidFail(www.error);
            else
                TwitterManager.RaiseRequestDidFinish(MiniJSON.Json.Deserialize(www.text));
        }
    }
}
