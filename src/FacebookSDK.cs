using System;
using Prime31;
using UnityEngine;

public static class FacebookSDK {
	public const string facebookApi = "2.0";

	public static string accessToken { 
		get {
			string accessToken = string.Empty;
	#if UNITY_ANDROID && !UNITY_EDITOR
			accessToken = FacebookAndroid.getAccessToken();
	#endif
			return accessToken;
		}
	}

	/// checks to see if an active session is available
	public static bool isSessionValid() {
		bool session = false;
	#if UNITY_ANDROID && !UNITY_EDITOR
		session = FacebookAndroid.isSessionValid() && !string.IsNullOrEmpty(FacebookAndroid.getAccessToken());
	#endif
		return session;
	}

	public static void Init() {
#if UNITY_ANDROID && !UNITY_EDITOR
		Debug.Log ("Facebook SDK Init");
		FacebookAndroid.init(true);
#endif
	}

	public static void LoginWithReadPermissions(string[] permissions) {
#if UNITY_ANDROID && !UNITY_EDITOR
		FacebookAndroid.loginWithReadPermissions(permissions);
#endif
	}

	public static void AddLoginListeners(Action loginSuccessful, Action<P31Error> loginFailed) {
#if UNITY_ANDROID && !UNITY_EDITOR
		FacebookManager.sessionOpenedEvent += loginSuccessful;
		FacebookManager.loginFailedEvent += loginFailed;
#endif
	}

	public static void RemoveLoginListeners(Action loginSuccessful, Action<P31Error> loginFailed) {
#if UNITY_ANDROID && !UNITY_EDITOR
		FacebookManager.sessionOpenedEvent -= loginSuccessful;
		FacebookManager.loginFailedEvent -= loginFailed;
#endif
	}

	public static bool canComposeMessage { get { return false; } }
	
	public static void ComposeMessage(string message) {
	}

	public static void ShowInviteDialog() {
#if UNITY_ANDROID && !UNITY_EDITOR
		FacebookAndroid.showAppInviteDialog(Game.appStoreUrl, null);
#endif
	}

	public static void Logout()
	{
#if UNITY_ANDROID && !UNITY_EDITOR
		FacebookAndroid.logout();
#endif
	}
}
