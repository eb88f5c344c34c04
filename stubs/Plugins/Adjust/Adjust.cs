// Stand-in for the Adjust SDK (namespace com.adjust.sdk): events are recorded, nothing is sent; not the library's code.
using System.Collections.Generic;

namespace com.adjust.sdk
{
    public enum AdjustEnvironment { Sandbox, Production }

    public enum AdjustLogLevel { Verbose = 1, Debug, Info, Warn, Error, Assert, Suppress }

    public class AdjustConfig
    {
        internal readonly string appToken;
        internal readonly AdjustEnvironment environment;
        internal readonly bool allowSuppressLogLevel;
        internal AdjustLogLevel logLevel = AdjustLogLevel.Info;

        public AdjustConfig(string appToken, AdjustEnvironment environment, bool allowSuppressLogLevel = false)
        {
            this.appToken = appToken;
            this.environment = environment;
            this.allowSuppressLogLevel = allowSuppressLogLevel;
        }

        public void setLogLevel(AdjustLogLevel logLevel) { this.logLevel = logLevel; }
    }

    public class AdjustEvent
    {
        internal readonly string eventToken;
        internal readonly List<KeyValuePair<string, string>> partnerParameters = new List<KeyValuePair<string, string>>();

        public double? revenue;
        public string currency;

        public AdjustEvent(string eventToken) { this.eventToken = eventToken; }

        public void addPartnerParameter(string key, string value) { partnerParameters.Add(new KeyValuePair<string, string>(key, value)); }
    }

    public static class Adjust
    {
        static AdjustConfig s_Config;
        static readonly List<AdjustEvent> s_Tracked = new List<AdjustEvent>();

        /// <summary>
        /// Only the config is stored here; the real SDK starts tracking sessions and sending
        /// activity at this call.
        /// </summary>
        public static void start(AdjustConfig adjustConfig) { s_Config = adjustConfig; }

        public static void trackEvent(AdjustEvent adjustEvent) { if (adjustEvent != null) s_Tracked.Add(adjustEvent); }
    }
}
