/*
 * Runs one Facebook sign-in as a component on a GameObject and reports the outcome through one of
 * three caller callbacks. Login clears old Facebook credentials, starts the SDK login and shows a
 * cancelable activity popup. After the SDK reports success, the Facebook id and app id are fetched
 * side by side. The flow then either attaches Facebook to the already-authenticated TurboNet user
 * or, after asking the user, signs into an existing account or creates one with a chosen name and
 * nation. Each path ends in LoginSuccessful, LoginFailed or LoginCanceled, and each of these
 * destroys the component; the pending request objects only advance while Update polls them.
 */
using Prime31;
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class FacebookLoginFlow : MonoBehaviour {
	/// <summary>
	/// Invoked without a null check in LoginSuccessful, so callers must supply it; the failed and
	/// canceled callbacks may be null.
	/// </summary>
	Action<Drasania.Net.User, FacebookFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccessAction;
	Action onFailedAction;
	Action onCanceledAction;

	/// <summary>
	/// Set once the flow has ended or the application is quitting; OnDestroy reports a cancel only
	/// while this is false.
	/// </summary>
	bool done;
	/// <summary>
	/// The two fetches can finish in either order, so both flags must be true before PromptUser
	/// runs.
	/// </summary>
	bool hasFetchedFacebookId = false;
	bool hasFetchedFacebookAppId = false;
	FacebookCredentials facebookCredentials;
	Drasania.Net.User user;
	FacebookFriendManager fbFriendManager;
	TurboNetLoginFlow.NewAccountInfo newAccountInfo;
	/// <summary>
	/// Each non-null request object below is polled every frame by Update; setting one to null
	/// stops its polling.
	/// </summary>
	FBGraphRequestHandler fbRequestHandler;
	FacebookLogin loginRequest;
	AttachFacebook attachFacebook;

	/// <summary>
	/// Returns null and logs an error when there is no attachee; otherwise the returned component
	/// has already started the SDK login.
	/// </summary>
	public static FacebookLoginFlow Login(GameObject attachee, Action<Drasania.Net.User, FacebookFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccess, Action onFailed = null, Action onCanceled = null) {
		if (attachee == null) {
			Debug.LogError("Trying to log in to Facebook without an attachee, this should not crash but will cause log in problems!!");
			return null;
		}
		FacebookLoginFlow loginFB = attachee.AddComponent<FacebookLoginFlow>();
		loginFB.Login(onSuccess, onFailed, onCanceled);
		return loginFB;
	}
	
	private void Login(Action<Drasania.Net.User, FacebookFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccess, Action onFailed, Action onCanceled) {
		MonoSingleton<TurboNet>.instance.LogOut<FacebookCredentials>();
		Debug.Log("Logging in with Facebook.");

		onSuccessAction = onSuccess;
		onFailedAction = onFailed;
		onCanceledAction = onCanceled;

		// The listeners are registered before the login call so its result events are caught; they
		// are removed on success or in AbortLogin.
		FacebookSDK.AddLoginListeners(OnLoggedInSuccess, OnLoggedInFailed);
		string[] required = new string[] { "public_profile", "user_friends" };
		FacebookSDK.Logout();
		FacebookSDK.LoginWithReadPermissions(required);
		// Closing the popup cancels the flow, and that logs out of the SDK through AbortLogin.
		ActivityPopup.Show(Language.GetTranslatedText("FACEBOOKLOGINFLOW_CONNECTING"), () => { 
			LoginCanceled("User closed activity popup.");
		});
	}

	void OnLoggedInSuccess() {
		StopListeningToFacebookLogin();
		FetchFacebookCredentials();
	}

	/// <summary>
	/// A message containing "canceled" in any letter case, one of the two cancel reasons, or a null
	/// or empty message counts as a cancel, so an error with no message never shows a failure
	/// alert. The disallowed reason shows a failure without details, and anything else shows a
	/// connect failure with the error text.
	/// </summary>
	void OnLoggedInFailed(P31Error error) {
		string message = (error.message ?? string.Empty).ToLower();
		string fbFailReason = string.Empty;
		if (error.userInfo != null) {
			object obj;
			((Dictionary<string, object>)error.userInfo).TryGetValue("com.facebook.sdk:ErrorLoginFailedReason", out obj);
			fbFailReason = obj as string ?? string.Empty;
		}

		if (message.Contains("canceled") || fbFailReason == "com.facebook.sdk:SystemLoginCancelled" || fbFailReason == "com.facebook.sdk:UserLoginCancelled" || string.IsNullOrEmpty(error.message)) {
			LoginCanceled("User canceled the Facebook popup.");
		}
		else if (fbFailReason == "com.facebook.sdk:SystemLoginDisallowedWithoutError") {
			// A thiry party app has killed off the facebook login. Only one login pop up is
			// allowed for all apps, and it has already been shown.
			LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_LOGINFAILED", "Mad Skills BMX 2"), null);
		}
		else {
			LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_COULDNOTCONNECT"), error.ToString());
		}
	}

	void StopListeningToFacebookLogin() {
		FacebookSDK.RemoveLoginListeners(OnLoggedInSuccess, OnLoggedInFailed);
	}

	/// <summary>
	/// Off Android device builds the access token is an empty string. Both fetches share one
	/// handler, which Update polls until DidFetchFacebookInfo clears it.
	/// </summary>
	void FetchFacebookCredentials() {
		string accessToken = FacebookSDK.accessToken;
		FacebookCredentials credentials = new FacebookCredentials(accessToken);
		fbRequestHandler = new FBGraphRequestHandler(accessToken);
		credentials.FetchFacebookId(fbRequestHandler, FetchFacebookIdFinished);
		credentials.FetchFacebookAppId(fbRequestHandler, FetchFacebookAppIdFinished);
	}

	void FetchFacebookIdFinished(bool success, FacebookCredentials credentials, string errorMessage, bool validAccessToken) {
		if (success) {
			facebookCredentials = credentials;
			hasFetchedFacebookId = true;
			DidFetchFacebookInfo();
		}
		else {
			LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_COULDNOTFETCHID"), errorMessage);
		}
	}

	void FetchFacebookAppIdFinished(bool success, string facebookAppId, string errorMessage, bool validAccessToken) {
		if (success) {
			// A returned app id that differs from TurboNet's configured one fails the login with a
			// permission message instead of continuing.
			if (facebookAppId != MonoSingleton<TurboNet>.instance.facebookAppId) {
				LoginFailed("When asked you must allow basic access for Mad Skills BMX 2 on Facebook. Please try again.", null);
				return;
			}
			hasFetchedFacebookAppId = true;
			DidFetchFacebookInfo();
		} else {
			LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_COULDNOTFETCHID"), errorMessage);
		}
	}

	void DidFetchFacebookInfo() {
		// Only the second successful fetch passes this check, so PromptUser runs once.
		if (hasFetchedFacebookId && hasFetchedFacebookAppId) {
			fbRequestHandler = null;
			PromptUser();
		}
	}

	/// <summary>
	/// An already-authenticated TurboNet user goes straight to the attach prompt. Otherwise the
	/// server is asked whether this Facebook identity already has an account.
	/// </summary>
	protected void PromptUser() {
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		if (turboNet.IsAuthenticated()) {
			ActivityPopup.Hide();
			LoginTurboNetUser();
			return;
		}
		turboNet.IsConnected(
			facebookCredentials.facebookId, 
			facebookCredentials.appFacebookId, 
			facebookCredentials.accessToken, 
			null, null, null, null, null, null,
		(string userId, string userName) => {
			// A non-empty userId means an account exists, so its public profile is fetched before
			// asking the user to confirm.
			if (!string.IsNullOrEmpty(userId)) {
				turboNet.GetPublicProfile(userId, (PublicProfile publicProfile) => {
					ActivityPopup.Hide();
					// isMerge is true only when a profile came back with a non-empty user id.
					bool isMerge = publicProfile != null && !string.IsNullOrEmpty(publicProfile.userId);
					LoginFlowVerifyLogin verifyLogin = LoginFlowVerifyLogin.Show();
					verifyLogin.InitExistingAccount(userId, userName, isMerge, () => {
						LoginTurboNetUser();
					}, () => {
						AbortLogin();
						LoginCanceled("User didn't want to log in as " + userName);
					});
				}, (status, message) => {
					LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + message);
				});
				return;
			}
			// An empty userId means no account is linked, so the user is offered a new account.
			ActivityPopup.Hide();
			LoginFlowVerifyLogin verifyNewLogin = LoginFlowVerifyLogin.Show();
			verifyNewLogin.InitNewAccount(facebookCredentials, () => {
				CreateTurboNetUser();
			}, () => {
				AbortLogin();
				LoginCanceled("User didn't want to create an account with Facebook");
			});
		}, (status, message) => {
			LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + message);
		});
	}

	/// <summary>
	/// When TurboNet is authenticated, only a Yes confirms the attach, sent as an AttachFacebook
	/// request without the move flag. Otherwise a FacebookLogin request starts, and its result
	/// arrives through TurboNetFacebookLoginFinished or TurboNetFacebookLoginFailed.
	/// </summary>
	void LoginTurboNetUser() {
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		if (turboNet.IsAuthenticated()) {
			Alert.Show(Language.GetTranslatedText ("FACEBOOKLOGINFLOW_VERIFYCONNECT", facebookCredentials.name, turboNet.user.username), Alert.Type.YesNo, delegate (MessagePopup popup, string action) {
				if (action == "Yes") {
					Debug.Log ("Attach Facebook to the current account.");
					attachFacebook = new AttachFacebook (
						turboNet.game, turboNet.gameVersion, turboNet.platform, 
						turboNet.user, facebookCredentials, false,
						AttachFacebookSuccessful, AttachFacebookFailed
					);
				} else {
					LoginCanceled ("User didn't want to attach Facebook.");
				}
			});
			return;
		}
		ActivityPopup.Show(Language.GetTranslatedText("FACEBOOKLOGINFLOW_CONNECTING"), null);
		loginRequest = new FacebookLogin(turboNet.game, turboNet.gameVersion, turboNet.platform,
			facebookCredentials, TurboNetFacebookLoginFinished, TurboNetFacebookLoginFailed
		);
	}

	void CreateTurboNetUser() {
		// An empty country code triggers a cancelable location lookup first. Both branches end at
		// the nation and name popup, which cancels through LoginCanceled.
		if (string.IsNullOrEmpty(MonoSingleton<CountryDetection>.instance.countryCode)) {
			ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOCATINGCOUNTRY"), delegate {
				MonoSingleton<CountryDetection>.instance.StopLocating();
				AbortLogin();
				LoginCanceled("User cancelled while detecting country");
			});
			MonoSingleton<CountryDetection>.instance.LocateNow(() => {
				ActivityPopup.Hide();
				LoginFlowNationAndName nationAndName = LoginFlowNationAndName.Show();
				nationAndName.Init(OnNationAndNameComplete, LoginCanceled);
			});
			return;
		}
		ActivityPopup.Hide();
		LoginFlowNationAndName nationAndName2 = LoginFlowNationAndName.Show();
		nationAndName2.Init(OnNationAndNameComplete, LoginCanceled);
	}

	private void OnNationAndNameComplete (string name, Drasania.Net.Nation country, Drasania.Net.Region location) {
		// newAccountInfo is not part of the FacebookLogin request; it reaches the caller only
		// through onSuccessAction and stays null on the existing-account and attach paths.
		newAccountInfo = new TurboNetLoginFlow.NewAccountInfo () {
			username = name,
			nation = country,
			region = location,
		};
		ActivityPopup.Show(Language.GetTranslatedText("FACEBOOKLOGINFLOW_CONNECTING"), null);
		// This is reached only from the unauthenticated path, so it sends the FacebookLogin
		// request.
		LoginTurboNetUser ();
	}

	void TurboNetFacebookLoginFinished (Drasania.Net.User user) {
		this.user = user;
		FetchFacebookFriends();
	}

	void TurboNetFacebookLoginFailed (ResponseStatus status, string errorMessage) {
		switch (status) {
			case ResponseStatus.BELONGS_TO_OTHER_USER:
				LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_USERNAMEISTAKEN"), errorMessage);
				break;

			// The server's text is shown to the user as is.
			case ResponseStatus.USER_MESSAGE:
				LoginFailed(errorMessage, null);
				break;

			case ResponseStatus.WWW_ERROR:
				LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET"), errorMessage);
				break;

			default:
				LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + errorMessage);
				break;
		}
	}

	void AttachFacebookSuccessful (FacebookCredentials credentials) {
		attachFacebook = null;
		facebookCredentials = credentials;

		Drasania.Net.User currentUser = MonoSingleton<TurboNet>.instance.user;
		string name = credentials.name;
		string gender = credentials.gender;
		// Combines the current TurboNet account's id, password and username with the Facebook name
		// and gender, so the success callback gets a user that carries these credentials.
		user = new FacebookUser(currentUser.userId, currentUser.password, currentUser.username, name, gender, credentials);
		FetchFacebookFriends();
	}

	void AttachFacebookFailed (ResponseStatus status, string errorMessage) {
		attachFacebook = null;
		switch (status) {
			case ResponseStatus.BELONGS_TO_OTHER_USER:
				// Offers to move the Facebook link from the other account instead of failing
				// outright.
				Alert.Show(
					Language.GetTranslatedText("FACEBOOKLOGINFLOW_FACEBOOKISREGISTEREDTOANOTHERUSER", facebookCredentials.name, MonoSingleton<TurboNet>.instance.user.username),
					Alert.Type.YesNo,
					(popup, action) => {
						// Yes asks the server to move the Facebook link from the other account to
						// this one. No ends the flow as a cancel.
						if (action == "Yes")
							MoveCredentials();
						else
							LoginCanceled("User didn't want to move Facebook from the other account.");
					});
				break;
			case ResponseStatus.USER_MESSAGE:
				LoginFailed(errorMessage, null);
				break;
			case ResponseStatus.WWW_ERROR:
				LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET"), errorMessage);
				break;
			default:
				LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + errorMessage);
				break;
		}
	}

	/// <summary>
	/// Sends the same attach request as the confirm dialog, but with the move flag set. Any failure
	/// shows the could-not-be-moved message, whatever the status.
	/// </summary>
	void MoveCredentials () {
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		bool moveCredentials = true;
		attachFacebook = new AttachFacebook (
			turboNet.game, turboNet.gameVersion, turboNet.platform, 
			turboNet.user, facebookCredentials, moveCredentials, 
			(credentials) => {
				AttachFacebookSuccessful(credentials);
			}, 
			(status, fbErrorMessage) => {
				LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_FACEBOOKCOULDNOTBEMOVED"), fbErrorMessage);
			}
		);
	}

	void FetchFacebookFriends () {
		// user was set by either the FacebookLogin or the attach path; Update polls the manager
		// until it finishes.
		fbFriendManager = new FacebookFriendManager (user, null);
		fbFriendManager.StartUpdateFacebookFriends (FacebookFriendsUpdated, FacebookFriendsUpdateFailed);
	}

	void FacebookFriendsUpdated (FacebookFriendManager manager, bool friendsChanged) {
		fbFriendManager.LogFriends();
		LoginSuccessful();
	}

	void FacebookFriendsUpdateFailed (FacebookFriendManager manager) {
		LoginFailed(Language.GetTranslatedText("FACEBOOKLOGINFLOW_COULDNOTFETCHFRIENDS"), null);
	}

	void LoginSuccessful() {
		Debug.Log("Login successful.");
		// done is set before Destroy so OnDestroy does not also cancel. Unity defers Destroy to
		// the end of the frame, so the tracking call after it still reads facebookCredentials.
		done = true;
		onSuccessAction(user, fbFriendManager, newAccountInfo);
		Destroy(this);
		AdjustSDK.TrackLoggedInFacebook(facebookCredentials.facebookId);
	}

	void LoginFailed(string userFriendlyMessage, string errorMessage = null) {
		var debugMessage = userFriendlyMessage;
		if (errorMessage != null) {
			debugMessage += "\n" + errorMessage;
		}
		Debug.LogWarning("Login failed: " + debugMessage);
		
		// The teardown runs before the caller is notified, and the alert shows the detail text
		// alongside the user message.
		AbortLogin();
		if (onFailedAction != null)
			onFailedAction();

		Alert.ShowError(userFriendlyMessage, errorMessage, Alert.Type.Ok, null);
		Destroy(this);
	}

	void LoginCanceled(string cancelMessage) {
		Debug.Log("Login canceled: " + cancelMessage);
		AbortLogin();

		if (onCanceledAction != null)
			onCanceledAction();
		Destroy(this);
	}

	/// <summary>
	/// Shared teardown for failure and cancel. Nulling the request fields stops all polling, and
	/// the listeners are removed before the SDK logout. Setting done keeps OnDestroy from entering
	/// LoginCanceled a second time.
	/// </summary>
	void AbortLogin() {
		ActivityPopup.Hide();

		fbRequestHandler = null;
		loginRequest = null;
		attachFacebook = null;
		fbFriendManager = null;

		StopListeningToFacebookLogin();

		FacebookSDK.Logout();
		done = true;
	}

	void Update() {
		if (fbRequestHandler != null) {
			fbRequestHandler.Poll();
		}
		
		if (loginRequest != null) {
			loginRequest.Poll();
		}

		if (attachFacebook != null) {
			attachFacebook.Poll();
		}

		if (fbFriendManager != null) {
			fbFriendManager.Poll();
		}
	}

	void OnApplicationQuit() {
		// Prevents the cancel path, with its logout and callback, from running while the
		// application shuts down.
		done = true;
	}

	void OnDestroy() {
		// Destroying the component by any other means before the flow ends counts as a cancel.
		if (!done)
			LoginCanceled("The login game object was destroyed");
	}
}
