/*
 * Sends requests to a game service and turns its JSON replies into a ResponseStatus and a success
 * flag for callers. The constructor builds one envelope dictionary holding game, version, platform
 * and optional credentials. Each POST path writes the caller's parameters into the envelope's
 * "data" entry and sends the envelope, either through the JSON handler or serialized into a form
 * field for the raw HTTP handler. Relative paths are resolved against turbonetUrl. JSON replies
 * pass through JSONResponseHandler, which syncs server time and session data before invoking the
 * callback.
 */
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;

namespace Drasania.Net {
    public class TNRequestHandler : Pollable {
        public delegate void TNResponseDelegate(IDictionary<string, object> responseData, bool success, ResponseStatus status);

        public delegate void TNResponseHTTPDelegate(IWWW www, bool success);

        private static readonly string jsonFieldName = "json";

        public static string turbonetUrl = "https://game-services.example/";

        private readonly JSONRequestHandler jsonRequestHandler;
        private readonly HTTPRequestHandler httpRequestHandler;

        private readonly IDictionary<string, object> turbonetInput;

        /// <summary>
        /// This field is read when each JSON reply arrives, not when the request was sent, because
        /// the callbacks read it through the instance; false skips all status parsing.
        /// </summary>
        public bool isTurbonetRequest = true;

        public TNRequestHandler(string game, string gameVersion, string platform, string protocolVersion, string userId = null, string password = null) : base() {
            jsonRequestHandler = new JSONRequestHandler(jsonFieldName);
            httpRequestHandler = new HTTPRequestHandler();

            turbonetInput = new Dictionary<string, object>();

            turbonetInput["version"] = protocolVersion;
            turbonetInput["game"] = game;
            turbonetInput["gameVersion"] = gameVersion;
            turbonetInput["platform"] = platform;
            if (userId != null) {
                turbonetInput["userId"] = userId;
            }
            if (password != null) {
                turbonetInput["password"] = password;
            }
            // "data" stays an empty string until the first POST replaces it with caller
            // parameters; the dictionary then keeps the last parameters between calls.
            turbonetInput["data"] = string.Empty;
        }
        
        public void SendRequest(string urlOrServletPath, HTTPRequestHandler.Method method, IDictionary<string, object> parameters, TNResponseDelegate onFinish) {
            if (method == HTTPRequestHandler.Method.POST) {
                SendRequest(urlOrServletPath, parameters, onFinish);
            } else {
                // Non-POST requests send the caller's parameters as they are, without the
                // envelope, but the reply still goes through JSONResponseHandler.
                string url = GetUrl(urlOrServletPath);
                
                jsonRequestHandler.SendRequest(method, url, parameters, (responseData, success) => JSONResponseHandler(isTurbonetRequest, onFinish, responseData, success, url));
            }
        }

        public void SendRequest(string servletPath, IDictionary<string, object> parameters, TNResponseDelegate onFinish, string blobName = null, byte[] blobData = null) {
            string url = GetUrl(servletPath);

            // A file is attached only when both the name and the bytes are given; if either is
            // null, the request falls back to a plain POST of the envelope.
            if (blobName != null && blobData != null) {
                KeyValuePair<string, byte[]> blob = new KeyValuePair<string, byte[]>(blobName, blobData);

                turbonetInput["data"] = parameters;
                turbonetInput["includeUserDataSession"] = true;

                jsonRequestHandler.SendRequestWithFiles(HTTPRequestHandler.Method.POST, url, turbonetInput, (responseData, success) => JSONResponseHandler(isTurbonetRequest, onFinish, responseData, success, url), blob);
            } else {
                turbonetInput["data"] = parameters;
                turbonetInput["includeUserDataSession"] = true;

                jsonRequestHandler.SendRequest(HTTPRequestHandler.Method.POST, url, turbonetInput, (responseData, success) => JSONResponseHandler(isTurbonetRequest, onFinish, responseData, success, url));
            }
        }

        public void SendJSONWWWRequest(string servletPath, IDictionary<string, object> parameters, TNResponseHTTPDelegate onFinish) {
            string url = GetUrl(servletPath);

            turbonetInput["data"] = parameters;
            turbonetInput["includeUserDataSession"] = true;

            // The envelope is serialized into a single form field, and this reply is not parsed:
            // the caller receives the raw IWWW and the transport success flag.
            IDictionary<string, object> postParameters = new Dictionary<string, object>();
            postParameters["json"] = Json.Serialize(turbonetInput);

            httpRequestHandler.SendRequest(HTTPRequestHandler.Method.POST, url, postParameters, (www, success) => onFinish(www, success), false);
        }

        private static string GetUrl(string urlOrServletPath) {
            // Any string containing a scheme is used as a full URL; otherwise a leading slash is
            // ensured, so "user/save" and "/user/save" both become turbonetUrl + "/user/save".
            if (urlOrServletPath.Contains("http://") || urlOrServletPath.Contains("https://")) {
                return urlOrServletPath;
            } else {
                if (!urlOrServletPath.StartsWith("/")) {
                    urlOrServletPath = "/" + urlOrServletPath;
                }
                
                return turbonetUrl + urlOrServletPath;
            }
        }

        public void Poll() {
            // Forwarding to both handlers lets one call service requests made through both the
            // JSON path and the raw HTTP path.
            httpRequestHandler.Poll();
            jsonRequestHandler.Poll();
        }

        private static void JSONResponseHandler(bool isTurbonetRequest, TNResponseDelegate turbonetHandler, IDictionary<string, object> responseData, bool success, string url) {
            if (!isTurbonetRequest) {
                // Outside TurboNet mode the status reflects only transport success, as SUCCESS or
                // WWW_ERROR.
                turbonetHandler.Invoke(responseData, success, success ? ResponseStatus.SUCCESS : ResponseStatus.WWW_ERROR);
                return;
            }

            // Server time is synced whenever the key is present, even when the transport failed.
            if (responseData.ContainsKey("serverTime")) {
                long serverTime = responseData.GetRequiredValue<long>("serverTime");
                TimeUtil.SyncServerTime(serverTime);
            }

            ResponseStatus status;
            if (success == false) {
                status = ResponseStatus.WWW_ERROR;
                // The transport error is copied into errorMessage, with a placeholder default, so
                // callers read one key for both kinds of failure.
                responseData["errorMessage"] = responseData.GetValue<string>("error", "MISSING ERROR MESSAGE!");
            } else {
                try {
                    // result is matched to ResponseStatus ignoring case, so "success" becomes
                    // SUCCESS; a missing key, a non-string value or an unknown name throws into
                    // the catch.
                    status = (ResponseStatus) System.Enum.Parse(typeof(ResponseStatus), responseData["result"] as string, true);
                    if (responseData.ContainsKey("userDataOwnerId")) {
                        string dataOwnerId = responseData.GetRequiredValue<string>("userDataOwnerId");
                        long timestamp = responseData.GetRequiredValue<long>("userDataTimestamp");
                        // Session info is forwarded only when a Synchronizer exists; an exception
                        // in this block also lands in the catch and turns an already parsed status
                        // into FAILED.
                        if (MonoSingleton<Synchronizer>.hasInstance) {
                            MonoSingleton<Synchronizer>.instance.GotSessionFromServer(dataOwnerId, timestamp);
                        }
                    }
                } catch (System.Exception) {
                    // A missing result gives INVALID_RESPONSE, while a result that is present but
                    // unusable gives FAILED.
                    if (!responseData.ContainsKey("result")) {
                        Debug.LogError("Missing TurboNet response status");
                        status = ResponseStatus.INVALID_RESPONSE;
                    } else {
                        Debug.LogWarning("Unkown TurboNet status received: " + responseData["result"]);
                        status = ResponseStatus.FAILED;
                    }
                }
            }
            // Only server-reported failures are logged here, and errorMessage is preferred over
            // error.
            if (status != ResponseStatus.SUCCESS && status != ResponseStatus.WWW_ERROR) {
                Debug.LogWarning(url + ": " + status + "\nError message: " + responseData.GetValue<string>("errorMessage", responseData.GetValue<string>("error", "MISSING ERROR MESSAGE!")) + "\nResponse Data: " + Json.Serialize(responseData));
            }

            // Callers get success true only when the transport succeeded and the server reported
            // SUCCESS.
            turbonetHandler.Invoke(responseData, success && status == ResponseStatus.SUCCESS, status);
        }
    }
}
