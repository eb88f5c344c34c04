// Stand-in for the Adjust purchase SDK (namespace com.adjust.sdk.purchase; ADJPVerificationInfo and JSON are the game's own files): a verification never passes; not the library's code.
using System;
using System.Text.Json;

namespace com.adjust.sdk.purchase
{
    public enum ADJPEnvironment { Sandbox, Production }

    public enum ADJPVerificationState
    {
        ADJPVerificationStatePassed,
        ADJPVerificationStateFailed,
        ADJPVerificationStateUnknown,
        ADJPVerificationStateNotVerified,
    }

    public class ADJPConfig
    {
        internal readonly string appToken;
        internal readonly ADJPEnvironment environment;

        public ADJPConfig(string appToken, ADJPEnvironment environment)
        {
            this.appToken = appToken;
            this.environment = environment;
        }
    }

    public static class AdjustPurchase
    {
        static ADJPConfig s_Config;

        public static void Init(ADJPConfig config) { s_Config = config; }

        // The verification server cannot be reached, so the answer (on the next frame) is
        // "unknown". The answer object is the game's ADJPVerificationInfo, made from the reply
        // text as the native side does; T is its type.
        public static void VerifyPurchaseAndroid<T>(string itemSku, string itemToken, string developerPayload, Action<T> verificationInfoCallback, string sceneName = "AdjustPurchase")
        {
            const string reply = "{\"message\":\"The verification server could not be reached.\",\"statusCode\":0,\"verificationState\":\"ADJPVerificationStateUnknown\"}";
            Prime31.NativeDispatcher.NextFrame(() =>
            {
                if (verificationInfoCallback != null) verificationInfoCallback((T)Activator.CreateInstance(typeof(T), reply));
            });
        }
    }

    public static class ADJPUtils
    {
        public const string KeyMessage = "message";
        public const string KeyStatusCode = "statusCode";
        public const string KeyVerificationState = "verificationState";

        public static string GetJsonString(JSONNode node, string key)
        {
            if (ReferenceEquals(node, null)) return null;
            var value = node[key];
            return ReferenceEquals(value, null) ? null : value.Value;
        }

        public static ADJPVerificationState? StringToVerificationState(string state)
        {
            ADJPVerificationState s;
            return Enum.TryParse(state, out s) ? s : (ADJPVerificationState?)null;
        }
    }

    // A parsed JSON value (the SimpleJSON copy that ships with the purchase SDK).
    public class JSONNode
    {
        readonly JsonElement element;

        JSONNode(JsonElement element) { this.element = element; }

        public static JSONNode Parse(string aJSON)
        {
            if (string.IsNullOrEmpty(aJSON)) return null;
            try
            {
                using (var doc = JsonDocument.Parse(aJSON)) return new JSONNode(doc.RootElement.Clone());
            }
            catch (JsonException) { return null; }
        }

        public JSONNode this[string aKey]
        {
            get
            {
                JsonElement v;
                return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(aKey, out v) ? new JSONNode(v) : null;
            }
        }

        public string Value
        {
            get
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String: return element.GetString();
                    case JsonValueKind.Null:
                    case JsonValueKind.Undefined: return "";
                    default: return element.GetRawText();
                }
            }
        }
    }
}
