// Stand-in for the Prime31 Etcetera plugin for Android (namespace Prime31): keeps the scheduled local notifications and reports the one the app is opened from; not the library's code.
using System;
using System.Collections.Generic;

namespace Prime31
{
    public static class EtceteraAndroidManager
    {
        public static event Action<string> notificationReceivedEvent;

        // Listeners of a game torn down by FrameLoop.Reset (destroyed objects) hear nothing.
        internal static void Received(string extraData)
        {
            if (notificationReceivedEvent == null) return;
            foreach (Action<string> listener in notificationReceivedEvent.GetInvocationList())
                if (!(listener.Target is UnityEngine.Object owner) || owner) listener(extraData);
        }
    }

    // Local notifications are kept in a table: scheduling returns a new, increasing id, and
    // cancelling removes it. The app is opened from a notification only when a test says so
    // (OpenFromNotification); the next check reports that notification's extra data.
    public static class EtceteraAndroid
    {
        static string s_OpenedFrom;

        public static void OpenFromNotification(string extraData) { s_OpenedFrom = extraData; }

        internal sealed class Notification
        {
            public int id;
            public DateTime when;
            public string title, subtitle, tickerText, extraData;
        }

        static readonly Dictionary<int, Notification> s_Scheduled = new Dictionary<int, Notification>();
        static int s_LastId;

        public static int scheduleNotification(long secondsFromNow, string title, string subtitle, string tickerText, string extraData)
        {
            var n = new Notification
            {
                id = ++s_LastId,
                when = DateTime.Now.AddSeconds(secondsFromNow),
                title = title, subtitle = subtitle, tickerText = tickerText, extraData = extraData
            };
            s_Scheduled[n.id] = n;
            return n.id;
        }

        public static void cancelNotification(int notificationId) { s_Scheduled.Remove(notificationId); }

        public static void cancelAllNotifications() { s_Scheduled.Clear(); }

        public static void checkForNotifications()
        {
            string opened = s_OpenedFrom;
            s_OpenedFrom = null;
            if (opened != null) EtceteraAndroidManager.Received(opened);
        }
    }
}
