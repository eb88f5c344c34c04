// Stand-in for the Prime31 plugins' shared types (namespaces Prime31, P31RestKit): plain replacement; not the library's code.
using System.Collections.Generic;

namespace Prime31
{
    public class P31Error
    {
        public string message;
        public string domain;
        public int code;
        public Dictionary<string, object> userInfo;

        public P31Error(string message) { this.message = message; }

        public override string ToString()
        {
            return string.Format("<P31Error> message: {0}, domain: {1}, code: {2}", message, domain, code);
        }
    }

    public static class Json
    {
        public static bool useSimpleJson;
    }
}

namespace P31RestKit
{
    internal static class NamespaceMarker { }
}
