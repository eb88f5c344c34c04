/*
 * Wraps the TwitterAndroid plugin behind static state: login, cached account tokens and a queue of
 * API requests. Init stores the consumer keys, restores tokens when the plugin already has a
 * session and subscribes to the TwitterManager events that later complete logins and requests, so
 * it is needed before either is used. PerformRequest only queues. Update sends the head request
 * when none is in flight, and the finish or fail event marks that request, clears currentRequest
 * and dequeues it, so requests run one at a time in order. Login results are set on a shared
 * TwitterSDKLogin that callers poll.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Prime31;

public static class TwitterSDK {
    private static Queue<TwitterSDKRequest> requestQueue = new Queue<TwitterSDKRequest>();

    public static string twitterHandle { get; set; }

    public static string oauthToken { get; set; }
    
    public static string profileImageUrl { get; set; }
    
    public static string oauthTokenSecret { get; set; }

    public static string userId { get; set; }

    public static string consumerKey { get; private set; }

    public static string consumerSecret { get; private set; }

    public const int messageLimit = 140;
    
    /// <summary>
    /// The request sent to the plugin and not yet answered. It stays at the head of requestQueue
    /// until the finish or fail event dequeues it.
    /// </summary>
    private static TwitterSDKRequest currentRequest;
    
    /// <summary>
    /// Shared by every Login call made while a login is pending, until the plugin reports success
    /// or failure.
    /// </summary>
    private static TwitterSDKLogin loginInProgress = null;

    /// Inits the plugin but does not open a Twitter session
    public static void Init(string consumerKey, string consumerSecret) {
        Debug.Log ("Twitter SDK Init");
        TwitterSDK.consumerKey = consumerKey;
        TwitterSDK.consumerSecret = consumerSecret;
        
        TwitterAndroid.init(consumerKey, consumerSecret, "twitterplugin");

        // If the plugin reports a session but the token or secret is empty, that session is logged
        // out rather than kept.
        var loggedIn = TwitterAndroid.isLoggedIn();
        if (loggedIn) {
            Debug.Log("User is logged in with Twitter plugin.");
            string error;
            if (!ParseLoggedInUser(out error)) {
                Debug.LogError("Invalid Twitter plugin credentials. " + error);
                Logout();
            }
        }
        
        TwitterManager.loginSucceededEvent += LoginSuccessful;
        TwitterManager.loginFailedEvent += LoginFailed;
        TwitterManager.requestDidFinishEvent += RequestDidFinish;
        TwitterManager.requestDidFailEvent += RequestDidFail;
    }
    
	/// <summary>
	/// A second call while a login is pending adds its callbacks to the same object and shows the
	/// dialog again, and every caller gets the one result.
	/// </summary>
	public static TwitterSDKLogin Login(
        TwitterSDKLogin.OnSuccess  onSuccess,
        TwitterSDKLogin.OnCancel   onCancel,
        TwitterSDKLogin.OnFailure  onFailure) {

        if (loginInProgress == null) {
            loginInProgress = new TwitterSDKLogin ();
        }

        loginInProgress.onSuccess += onSuccess;
        loginInProgress.onCancel  += onCancel;
        loginInProgress.onFailure += onFailure;

        TwitterAndroid.showLoginDialog(forceLogin: false);

        return loginInProgress;
    }
    
    public static bool IsLoggedIn() {
        // Needs both the cached token, which ParseLoggedInUser sets, and the plugin's own session
        // flag.
        return oauthToken != null && TwitterAndroid.isLoggedIn();
    }
    
    public static bool CanIOSUserTweet() {
        return false;
    }

    public static void ShowIOSTweetComposer(string msg) {
    }

    /// <summary>
    /// Bypasses TwitterRequestHandler, so the path carries the API version itself and no callback
    /// receives the result.
    /// </summary>
    public static void ForcePostStatusUpdate(string status) {
        var parameters = new Dictionary<string, string> {{"status", status}};

        PerformRequest("post", "/1.1/statuses/update.json", parameters);
    }


    /// <summary>
    /// Only msg is URL-escaped; related is inserted as given, so it must already be URL-safe.
    /// </summary>
    public static void OpenBrowserStatusUpdate(string msg, string related=null) {
        string url;

        if (related==null) {
	        url = string.Format("https://twitter.com/intent/tweet?text={0}", WWW.EscapeURL(msg));
        } else {
            url = string.Format("https://twitter.com/intent/tweet?text={0}&related={1}",
                WWW.EscapeURL(msg),
                related);
        }
        
        Application.OpenURL(url);
    }

    /// Makes a network request.
    public static TwitterSDKRequest PerformRequest(string methodType, string path, Dictionary<string, string> parameters) {
        TwitterSDKRequest request = new TwitterSDKRequest(methodType, path, parameters);
        requestQueue.Enqueue(request);
        return request;
    }

    /// <summary>
    /// Must be called repeatedly, since each call sends at most one request and only after the
    /// previous one has been answered.
    /// </summary>
    public static void Update () {
        if (requestQueue.Count > 0 &&
            currentRequest == null) {
            currentRequest = requestQueue.Peek();
            TwitterAndroid.performRequest(currentRequest.methodType, currentRequest.path, currentRequest.parameters);
        }
    }

    /// <summary>
    /// Ends the plugin session and nulls twitterHandle, oauthTokenSecret and userId.
    /// </summary>
    public static void Logout() {
        TwitterAndroid.logout();
        twitterHandle = null;
        oauthTokenSecret = null;
        userId = null;
    }
    
    /// returns true if the user is logged in and credentials are present
    private static bool ParseLoggedInUser(out string errorMessage) {
        twitterHandle = GamePrefs.twitterHandle;
        oauthToken = TwitterAndroid.getAccessToken();
        oauthTokenSecret = TwitterAndroid.getTokenSecret();
        if (string.IsNullOrEmpty(oauthToken)) {
            errorMessage = "Twitter access token is null";
            return false;
        }
        if (string.IsNullOrEmpty(oauthTokenSecret)) {
            errorMessage = "Twitter token secret is null";
            return false;
        }
        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Success needs tokens that can be read from the plugin; otherwise the result goes through
    /// LoginFailed. A failed GamePrefs save is only logged and doesn't stop the login from
    /// succeeding.
    /// </summary>
    private static void LoginSuccessful(string screenName) {
        if (loginInProgress == null) {
            Debug.LogError("Twitter login successful without any login in progress. Screen name: " + screenName);
        } else {
            GamePrefs.twitterHandle = screenName;
            string error;
            if (ParseLoggedInUser(out error)) {
                try {
                    GamePrefs.Save();
                } catch (Exception e) {
                    Debug.LogException(e);
                }
                loginInProgress.status = TwitterSDKLogin.Status.Successful;
                loginInProgress = null;
            } else {
                LoginFailed(error);
            }
        }
    }

    /// <summary>
    /// With no pending login the message is logged, unless it is exactly "twitterInitialized".
    /// </summary>
    private static void LoginFailed(string errorMessage) {
        if (loginInProgress == null) {
            if (errorMessage != "twitterInitialized") {
                Debug.LogError("Twitter login failed without any login in progress. Message: " + errorMessage);
            }
        } else {
            loginInProgress.error = errorMessage;
            loginInProgress.status = TwitterSDKLogin.Status.Failed;
            loginInProgress = null;
        }
    }

    /// <summary>
    /// Treats the event as the answer to currentRequest, which is also the queue head, because
    /// Update sends only one request at a time.
    /// </summary>
    private static void RequestDidFinish(object response) {
        if (currentRequest == null) {
            Debug.LogError("Twitter request finished without any request in progress.");
        } else {
            currentRequest.status = TwitterSDKRequest.Status.Successful;
            currentRequest.response = response;
            currentRequest = null;
            requestQueue.Dequeue();
        }
    }

    private static void RequestDidFail(string error) {
        if (currentRequest == null) {
            Debug.LogError("Twitter request failed without any request in progress. Error: " + error);
        } else {
            // Parameters go into the log only when verbose Twitter logging is on and the request
            // has any.
            if (DebugSettings.instance.verboseTwitterLogging && currentRequest.parameters != null) {
                var parametersString = JSON.Serialize(currentRequest.parameters);
                Debug.LogWarning(
                    "Twitter request failed for path=" + currentRequest.path +
                    " with error=\"" + error + "\"." +
                    "\nParamaters:\n" +
                    parametersString);
            } else {
                Debug.LogWarning(
                    "Twitter request failed for path=" + currentRequest.path +
                    " with error=\"" + error + "\".");
            }

            currentRequest.status = TwitterSDKRequest.Status.Failed;
            currentRequest.error = error;
            currentRequest = null;
            requestQueue.Dequeue();
        }
    }
}
