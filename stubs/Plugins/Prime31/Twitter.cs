// Stand-in for the Prime31 Twitter plugin for Android (namespace Prime31): signs in the local player and answers requests about it; other API requests go over WWW; not the library's code.
using System;
using System.Collections;
using System.Collections.Generic;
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
        // credentials, its user record, the accounts it follows): made from that player, who has
        // the default picture, no followers and follows nobody. Other requests go to the Twitter API.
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
                { "profile_image_url", "http://abs.twimg.com/sticky/default_profile_images/default_profile_normal.png" }, { "followers_count", 0L },
            };
        }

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
