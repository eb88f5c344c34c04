/*
 * Sends GET requests to the Facebook Graph API with the access token appended, delegating
 * transport to an HTTPRequestHandler that advances only when Poll is called. Each response is
 * normalized into a dictionary: on failure it holds an "errorMessage" entry, and the callback also
 * learns whether the failure looked like a rejected token. Changing accessToken affects only
 * requests sent afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net {
    public class FBGraphRequestHandler : Pollable {
        private static readonly string graphApiUrl = "https://graph.facebook.com/v2.0";
        private readonly HTTPRequestHandler httpRequestHandler;

        public delegate void FBResponseDelegate(IDictionary<string, object> responseData, bool success, bool validAccessToken);

        public string accessToken { get; set; }

        public FBGraphRequestHandler(string accessToken) {
            this.accessToken = accessToken;
            this.httpRequestHandler = new HTTPRequestHandler();
        }

        public void SendRequest(string path, IDictionary<string, object> parameters, FBResponseDelegate onFinish) {
            if(!path.StartsWith("/")) {
                path = "/" + path;
            }
            // Captured before the token is appended, so the failure warning does not contain the
            // token.
            string logUrl = graphApiUrl + path;
            // For example "/me" becomes "/me?access_token=X", while "/me?fields=id" becomes
            // "/me?fields=id&access_token=X".
            path += (path.Contains("?") ? "&" : "?") + "access_token=" + this.accessToken;

            httpRequestHandler.SendRequest(HTTPRequestHandler.Method.GET,
                                        graphApiUrl + path,
                                        parameters,
                                        (IWWW www, bool success) => { HTTPResponseHandler(onFinish, www, success, logUrl); },
                                        false);

        }

        public void SendRequest(string path, FBResponseDelegate onFinish) {
            SendRequest(path, null, onFinish);
        }

        private static void HTTPResponseHandler(FBResponseDelegate onFinish, IWWW www, bool success, string url) {
            IDictionary<string, object> result;

            if(success) {

                try {
                    result = JSON.DeserializeString(www.text);
                } catch (System.Exception e) {
                    Debug.LogError("Could not parse JSON due to \"" + e + "\": " + www.text);
                    result = null;
                }

                // Reached when parsing threw or returned null; success is set to false, so the
                // failure branch below fills in errorMessage.
                if(result == null) {

                    Debug.LogError("Bad JSON: " + www.text);
                    result = new Dictionary<string, object>();
                    result["error"] = "Bad JSON";
                    success = false;

                }


            } else {
                // Transport failure: the request's error text becomes the "error" entry.
                result = new Dictionary<string, object>();
                result["error"] = www.error;
            }


            bool tokenValid = true;

            if(!success) {
                // A 400 or 401 status is treated as a token problem, and the authenticate header
                // is used as the message when present.
                if(www.responseHeaders != null && www.responseHeaders.ContainsKey("STATUS")
                    && (www.responseHeaders["STATUS"].Contains("400") || www.responseHeaders["STATUS"].Contains("401"))) {
                    if(www.responseHeaders.ContainsKey("WWW-AUTHENTICATE")) {
                        result["errorMessage"] = www.responseHeaders["WWW-AUTHENTICATE"];
                    } else {
                        result["errorMessage"] = "Bad access token";
                    }
                    tokenValid = false;
                } else {
                    // Any other failure reuses the "error" entry.
                    result["errorMessage"] = result.GetValue("error","MISSING ERROR MESSAGE!");
                }
            } else if(result.ContainsKey("error")) {
                // The HTTP call succeeded but the body reports an error: use the nested "message"
                // of an error object, or the raw value otherwise, and mark the call failed.
                if(result["error"] is IDictionary<string,object>)
                    result["errorMessage"] = (result["error"] as IDictionary<string, object>).GetValue("message","MISSING ERROR MESSAGE FROM FACEBOOK!");
                else
                    result["errorMessage"] = result["error"];
                success = false;
            }

            if(!success) {
                Debug.LogWarning(url + ": \nError message: " + result.GetValue("errorMessage", "MISSING ERROR MESSAGE!") + "\nResponse Data: " + JSON.Serialize(result));
            }

            // tokenValid is false only for the 400/401 case above.
            onFinish(result, success, tokenValid);

        }

        /// <summary>
        /// The owner must keep calling this, because the inner handler is polled only from here.
        /// </summary>
        public void Poll() {
            httpRequestHandler.Poll();
        }

    }
}
