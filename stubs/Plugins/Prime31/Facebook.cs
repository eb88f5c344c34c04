// Stand-in for the Prime31 Facebook plugin for Android (namespace Prime31): signs in the local player; not the library's code.
using System;
using UnityEngine;

namespace Prime31
{
    public static class FacebookManager
    {
        public static event Action sessionOpenedEvent;
        public static event Action<P31Error> loginFailedEvent;

        internal static void RaiseSessionOpened() { var h = sessionOpenedEvent; if (h != null) h(); }
    }

    // A login opens a session for the local player on the next frame (the phone's Facebook app
    // has the player signed in). Graph calls are the game's own and go over WWW.
    public static class FacebookAndroid
    {
        static bool s_Session;

        public static void init(bool printDebugInfo = true) { }

        public static bool isSessionValid() { return s_Session; }

        public static string getAccessToken() { return s_Session ? LocalPlayer.Token("facebook") : ""; }

        public static void loginWithReadPermissions(string[] permissions)
        {
            NativeDispatcher.NextFrame(() =>
            {
                s_Session = true;
                FacebookGraph.SessionOpened();
                FacebookManager.RaiseSessionOpened();
            });
        }

        public static void logout() { s_Session = false; }

        public static void showAppInviteDialog(string appLinkUrl, string previewImageUrl) { }
    }
}
