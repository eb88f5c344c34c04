// Stand-in for the Prime31 Flurry plugin (namespace Prime31): analytics calls are ignored; not the library's code.
using System.Collections.Generic;

namespace Prime31
{
    public static class FlurryAnalytics
    {
        public static void startSession(string apiKey, bool enableLogging) { }
        public static void setUserID(string userId) { }
        public static void logEvent(string eventName, bool isTimed = false) { }
        public static void logEvent(string eventName, Dictionary<string, string> parameters, bool isTimed = false) { }
    }
}
