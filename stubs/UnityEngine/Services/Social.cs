// Stand-in for the Unity engine (UnityEngine.Social, UnityEngine.SocialPlatforms, UnityEngine.Analytics): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.GameCenter;

namespace UnityEngine.SocialPlatforms
{
    public enum UserState { Online, OnlineAndAway, OnlineAndBusy, Offline, Playing }

    public interface IUserProfile
    {
        string userName { get; }
        string id { get; }
        bool isFriend { get; }
        UserState state { get; }
    }

    public interface ILocalUser : IUserProfile
    {
        void Authenticate(Action<bool> callback);
        void Authenticate(Action<bool, string> callback);
        void LoadFriends(Action<bool> callback);
        IUserProfile[] friends { get; }
        bool authenticated { get; }
        bool underage { get; }
    }

    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
        void ReportScore(long score, string board, Action<bool> callback);
        void ReportProgress(string achievementID, double progress, Action<bool> callback);
        void ShowAchievementsUI();
        void ShowLeaderboardUI();
    }

    // The local player signs in at once; id made from the machine's user name.
    internal sealed class LocalPlayer : ILocalUser
    {
        static readonly string localName = string.IsNullOrEmpty(Environment.UserName) ? "Player" : Environment.UserName;

        public string userName { get { return localName; } }
        public string id { get { return "local:" + localName; } }
        public bool isFriend { get { return false; } }
        public UserState state { get { return authenticated ? UserState.Online : UserState.Offline; } }
        public IUserProfile[] friends { get; private set; } = new IUserProfile[0];
        public bool authenticated { get; private set; }
        public bool underage { get { return false; } }

        public void Authenticate(Action<bool> callback)
        {
            authenticated = true;
            callback?.Invoke(true);
        }

        public void Authenticate(Action<bool, string> callback)
        {
            authenticated = true;
            callback?.Invoke(true, null);
        }

        public void LoadFriends(Action<bool> callback)
        {
            callback?.Invoke(authenticated);
        }
    }
}

namespace UnityEngine.SocialPlatforms.GameCenter
{
    public class GameCenterPlatform : ISocialPlatform
    {
        readonly LocalPlayer player = new LocalPlayer();
        internal readonly Dictionary<string, long> scores = new Dictionary<string, long>();
        internal readonly Dictionary<string, double> progress = new Dictionary<string, double>();

        public ILocalUser localUser { get { return player; } }

        public void ReportScore(long score, string board, Action<bool> callback)
        {
            scores[board ?? ""] = score;
            callback?.Invoke(player.authenticated);
        }

        public void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            this.progress[achievementID ?? ""] = progress;
            callback?.Invoke(player.authenticated);
        }

        public void ShowAchievementsUI() { }
        public void ShowLeaderboardUI() { }

        public static void ShowDefaultAchievementCompletionBanner(bool value) { }
        public static void ResetAllAchievements(Action<bool> callback) { callback?.Invoke(true); }
    }
}

namespace UnityEngine
{
    public static class Social
    {
        public static ISocialPlatform Active { get; set; } = new GameCenterPlatform();
        public static ILocalUser localUser { get { return Active.localUser; } }

        public static void ReportScore(long score, string board, Action<bool> callback) { Active.ReportScore(score, board, callback); }
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback) { Active.ReportProgress(achievementID, progress, callback); }
        public static void ShowAchievementsUI() { Active.ShowAchievementsUI(); }
        public static void ShowLeaderboardUI() { Active.ShowLeaderboardUI(); }
    }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled, TooManyItems, SizeLimitReached, TooManyRequests, InvalidData, UnsupportedPlatform }

    // Custom events are only recorded.
    public static class Analytics
    {
        internal static readonly List<KeyValuePair<string, IDictionary<string, object>>> recorded = new List<KeyValuePair<string, IDictionary<string, object>>>();

        public static bool enabled { get; set; } = true;

        public static AnalyticsResult CustomEvent(string customEventName)
        {
            return CustomEvent(customEventName, null);
        }

        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            if (string.IsNullOrEmpty(customEventName)) return AnalyticsResult.InvalidData;
            lock (recorded)
                recorded.Add(new KeyValuePair<string, IDictionary<string, object>>(customEventName,
                    eventData == null ? null : new Dictionary<string, object>(eventData)));
            return AnalyticsResult.Ok;
        }

        public static AnalyticsResult FlushEvents() { return AnalyticsResult.Ok; }
    }
}
