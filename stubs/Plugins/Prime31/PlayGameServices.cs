// Stand-in for the Prime31 Google Play Game Services plugin (namespace Prime31): signs in the local player; not the library's code.
using System;

namespace Prime31
{
    public class GPGPlayerInfo
    {
        public string playerId;
        public string name;
        public string avatarUrl;
        public string avatarUrlHiRes;
    }

    public static class GPGManager
    {
        public static event Action<string> authenticationSucceededEvent;
        public static event Action<string> authenticationFailedEvent;

        internal static void RaiseAuthenticationSucceeded(string playerId) { var h = authenticationSucceededEvent; if (h != null) h(playerId); }
    }

    // Authentication signs in the local player on the next frame. The player has no picture,
    // so no avatar URL is given.
    public static class PlayGameServices
    {
        static GPGPlayerInfo s_Player;

        public static bool isSignedIn() { return s_Player != null; }

        public static void authenticate() { SignInLater(); }

        public static void attemptSilentAuthentication() { SignInLater(); }

        public static void signOut() { s_Player = null; }

        public static GPGPlayerInfo getLocalPlayerInfo() { return s_Player; }

        static void SignInLater()
        {
            NativeDispatcher.NextFrame(() =>
            {
                s_Player = new GPGPlayerInfo { playerId = "g" + LocalPlayer.NumericId("googleplay"), name = LocalPlayer.name };
                GPGManager.RaiseAuthenticationSucceeded(s_Player.playerId);
            });
        }
    }
}
