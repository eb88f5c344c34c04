/*
 * Runs the whole Twitter sign-in as a component attached to a GameObject. First the Twitter SDK
 * login, then a verify-credentials request, then a check on the game server for an account tied to
 * the Twitter id. From there it either attaches Twitter to the signed-in account, logs into the
 * linked account, or creates a new one after a nation-and-name form. Update polls whichever
 * request object is pending. Every outcome ends in one of three exits: success, failure or cancel.
 * Each exit calls the matching callback and destroys the component.
 */
using System;
using UnityEngine;
using Drasania.Net;

/// Flow for logging in with Twitter.
public class TwitterLoginFlow : MonoBehaviour
{
	/// <summary>
	/// The component lives on the attachee, so destroying that GameObject mid-flow runs OnDestroy
	/// and aborts the login.
	/// </summary>
	public static TwitterLoginFlow Login(GameObject attachee,
										 Action<User, TwitterFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccess,
										 Action onFailed = null,
										 Action onCanceled = null)
	{
		TwitterLoginFlow twitterLoginFlow = attachee.AddComponent<TwitterLoginFlow>();
		twitterLoginFlow.Login(onSuccess, onFailed, onCanceled);
		return twitterLoginFlow;
	}

	private Action<User, TwitterFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccessAction;
	private Action onFailedAction;
	private Action onCanceledAction;

	/// <summary>
	/// Set by AbortLogin and on success so that OnDestroy does not abort, and log out, a second
	/// time.
	/// </summary>
	private bool done;

	private TwitterCredentials twitterCredentials;
	private User user;
	private TwitterFriendManager twitterFriendManager;
	private TurboNetLoginFlow.NewAccountInfo newAccountInfo;

	private TwitterSDKLogin twitterLoginDialog;
	private TwitterLogin twitterLogin;
	private AttachTwitter attachTwitter;
	private TwitterRequestHandler twitterRequestHandler;

	private void Login(Action<User, TwitterFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccess,
		Action onFailed, Action onCanceled)
	{
		// Any previous Twitter session, both on the server side and in the SDK, is cleared before
		// a new login starts.
		MonoSingleton<TurboNet>.instance.LogOut<TwitterCredentials>();

		TwitterSDK.Logout();

		Debug.Log("Logging in with Twitter.");

		this.done = false;
		this.onSuccessAction = onSuccess;
		this.onFailedAction = onFailed;
		this.onCanceledAction = onCanceled;

		// Closing the popup cancels the whole flow.
		ActivityPopup.Show(Language.GetTranslatedText("TWITTERLOGINFLOW_CONNECTING"), () => {
			LoginCanceled("User closed activity popup.");
		});

		this.twitterLoginDialog = TwitterSDK.Login(new TwitterSDKLogin.OnSuccess(TwitterLoginSuccessful), 
			new TwitterSDKLogin.OnCancel(TwitterLoginCanceled), new TwitterSDKLogin.OnFailure(TwitterLoginFailed));
	}

	private void TwitterLoginSuccessful()
	{
		Debug.Log("TwitterLoginSuccessful");
		this.twitterLoginDialog = null;

		ActivityPopup.Show(Language.GetTranslatedText("TWITTERLOGINFLOW_VERIFYINGCREDENTIALS"), () => {
			LoginCanceled("User closed activity popup.");
		});

		this.twitterRequestHandler = new TwitterRequestHandler();
		// This handler is polled in Update. The response fills the SDK's id and handle before the
		// credentials object is built.
		twitterRequestHandler.SendRequest(HTTPRequestHandler.Method.GET, "account/verify_credentials.json", null, VerifyCredentialsRequestIsFinished);
	}

	private void VerifyCredentialsRequestIsFinished(bool success, System.Collections.Generic.IDictionary<string, object> dictionary, System.Collections.Generic.IList<object> list, string error, int? errorCode)
	{
		twitterRequestHandler = null;

		if (success)
		{
			try 
			{
				TwitterSDK.userId = dictionary.GetRequiredValue<string>("id_str");
				TwitterSDK.twitterHandle = dictionary.GetRequiredValue<string>("screen_name");
				TwitterSDK.profileImageUrl = dictionary.GetValue<string>("profile_image_url", null);
				// A missing follower count is read as 0.
				int followersCount = (int)dictionary.GetValue<long>("followers_count", 0);
				if (PowerUserNotification.IsPowerUser(followersCount))
				{
					PowerUserNotification powerUserNotification = new PowerUserNotification(TwitterSDK.userId, TwitterSDK.twitterHandle, followersCount);
					// The notification is stored only if no email has been sent for it yet.
					if (!powerUserNotification.didSendEmail) // Only bother if we haven't sent on yet.
					{
						MonoSingleton<TurboNet>.instance.powerUserNotification = powerUserNotification;
					}
				}
			}
			catch (Exception exc)
			{
				Debug.LogException(exc);
				LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_INVALIDINFORMATION"), exc.Message);
				return;
			}

			// The token pair comes from the SDK login, and the id and handle come from the
			// verify-credentials response.
			twitterCredentials = new TwitterCredentials(TwitterSDK.userId, TwitterSDK.twitterHandle, TwitterSDK.oauthToken, TwitterSDK.oauthTokenSecret);

			// Only the Twitter id is known here, so every other provider id is passed as null.
			PromptUser(null, null, null, twitterCredentials.twitterId, null, null, null, null, null);
		}
		else
		{
			string errorString = string.Empty;
			if (errorCode != null)
			{
				errorString = string.Format("({0})", errorCode.Value); 
			}
			LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_COULDNOTFETCHINFORMATION", errorString), error);
		}
	}

	private void PromptUser(string facebookId, string appFacebookId, string facebookAccessToken, 
		string twitterId, string email, string googlePlayId, string gameCenterId, string gameCircleId, string steamId)
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		// If someone is already signed in, the server lookup is skipped and the flow goes straight
		// to offering to attach Twitter.
		if (turboNet.IsAuthenticated())
		{
			ActivityPopup.Hide();
			LoginTurboNetUser();
			return;
		}
			
		turboNet.IsConnected(facebookId, appFacebookId, facebookAccessToken, twitterId, email, googlePlayId, gameCenterId, gameCircleId, steamId, (userId, userName) => {
			// An empty user id means no account is linked to this Twitter id, so the user is
			// offered a new account.
			if (string.IsNullOrEmpty(userId)) 
			{
				ActivityPopup.Hide();

				LoginFlowVerifyLogin loginVerification = LoginFlowVerifyLogin.Show();
				loginVerification.InitNewAccount(twitterCredentials, () => {
					CreateTurboNetUser();
				}, () => {
					AbortLogin();
					LoginCanceled("User didn't want to create an account with Twitter");
				});
			}
			else
			{
				turboNet.GetPublicProfile(userId, (publicProfile) => {
					ActivityPopup.Hide();

					LoginFlowVerifyLogin loginVerification = LoginFlowVerifyLogin.Show();

					// The nickname flag is true only when the public profile was found and has a
					// non-empty user id.
					bool userHasNickname = publicProfile != null && !string.IsNullOrEmpty(publicProfile.userId);
					loginVerification.InitExistingAccount(userId, userName, userHasNickname, () => {
						LoginTurboNetUser();
					}, () => {
						AbortLogin();
						LoginCanceled("User didn't want to log in as " + userName);
					});

				}, (status, message) => {
					LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + message);
				});
					
			}
		}, (status, message) => {
			LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + message);
		});
					
		
	}

	private void TwitterLoginCanceled()
	{
		this.twitterLoginDialog = null;
		LoginCanceled("User canceled Twitter login.");
	}

	private void TwitterLoginFailed(string errorMessage)
	{
		Debug.Log("TwitterLoginFailed");
		this.twitterLoginDialog = null;
		LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_COULDNOTLOGIN"), errorMessage);
	}

	private void LoginTurboNetUser()
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		// Reset because this method can be reached again after a cancel-free detour, such as the
		// new-account form.
		done = false;
		if (turboNet.IsAuthenticated()) 
		{
			// Used in the prompt as "@handle", or as a generic phrase when no handle is known.
			string displayTwitterHandle = GetMyAtTwitterHandle();
			Alert.Show(Language.GetTranslatedText("TWITTERLOGINFLOW_CONNECT"),
				Language.GetTranslatedText("TWITTERLOGINFLOW_VERIFYCONNECT", displayTwitterHandle, turboNet.user.username),
				Alert.Type.YesNo, (popup, action) => {
				if (action == "Yes")
				{
					Debug.Log("Attach Twitter to the current account.");
					this.attachTwitter = new AttachTwitter(turboNet.game, turboNet.gameVersion, turboNet.platform, 
						turboNet.user, this.twitterCredentials, false, AttachTwitterSuccessful, AttachTwitterFailed);
				}
				else
				{
					LoginCanceled("User didn't want to attach Twitter.");
				}
			});
		}
		else
		{
			ActivityPopup.Show(Language.GetTranslatedText("TWITTERLOGINFLOW_CONNECTING"), null);

			// Reached for both existing and new accounts when nobody is signed in. For a new
			// account, newAccountInfo has already been filled.
			this.twitterLogin = new TwitterLogin(turboNet.game, turboNet.gameVersion, turboNet.platform, 
				this.twitterCredentials,
				TurboNetTwitterLoginSuccessful, TurboNetTwitterLoginFailed);
		}
	}

	private void CreateTurboNetUser()
	{
		// The nation-and-name form needs a country. If none is known yet, it is located first, and
		// cancelling the locating popup stops the lookup.
		if (string.IsNullOrEmpty(MonoSingleton<CountryDetection>.instance.countryCode))
		{
			ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOCATINGCOUNTRY"), () => {
				MonoSingleton<CountryDetection>.instance.StopLocating();
				AbortLogin();
				LoginCanceled("User cancelled while detecting country");
			});
			MonoSingleton<CountryDetection>.instance.LocateNow(() => {
				ActivityPopup.Hide();

				LoginFlowNationAndName nationAndNameFlow = LoginFlowNationAndName.Show();
				nationAndNameFlow.Init(OnNationAndNameComplete, LoginCanceled);
				// Fills the name field with the Twitter handle.
				nationAndNameFlow.SetDefaultText(twitterCredentials.twitterHandle);
			});
		}
		else // We know the user's country.
		{
			ActivityPopup.Hide();

			LoginFlowNationAndName nationAndNameFlow = LoginFlowNationAndName.Show();
			nationAndNameFlow.Init(OnNationAndNameComplete, LoginCanceled);
			nationAndNameFlow.SetDefaultText(twitterCredentials.twitterHandle);
		}
	}

	private void OnNationAndNameComplete(string name, Nation country, Region location)
	{
		// Stored and handed to onSuccess later. For existing accounts it stays null.
		this.newAccountInfo = new TurboNetLoginFlow.NewAccountInfo {
			username = name,
			nation = country,
			region = location,
		};

		ActivityPopup.Show(Language.GetTranslatedText("TWITTERLOGINFLOW_CONNECTING"), null);
		LoginTurboNetUser();
	}

	private string GetMyAtTwitterHandle()
	{
		// Prefers the flow's own credentials, which the server may have updated, and falls back to
		// the SDK's handle.
		string twitterHandle = this.twitterCredentials == null ? TwitterSDK.twitterHandle : this.twitterCredentials.twitterHandle;
		if (twitterHandle == null)
		{
			return "this Twitter account";
		}

		return "@" + twitterHandle;
	}

	private void TurboNetTwitterLoginSuccessful(User user)
	{
		this.twitterLogin = null;
		this.user = user;
		FetchTwitterFriends();
	}

	private void TurboNetTwitterLoginFailed(ResponseStatus status, string errorMessage)
	{
		switch(status)
		{
			case ResponseStatus.BELONGS_TO_OTHER_USER:
				LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_USERNAMEISTAKEN"), errorMessage);
				break;
			case ResponseStatus.USER_MESSAGE:
				LoginFailed(errorMessage);
				break;
			case ResponseStatus.WWW_ERROR:
				LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET"), errorMessage);
				break;
			default:
				LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + errorMessage);
				break;
		}
	}

	private void AttachTwitterSuccessful(TwitterCredentials credentials)
	{
		this.attachTwitter = null;
		this.twitterCredentials = credentials;
		User oldUser = MonoSingleton<TurboNet>.instance.user;
		// The signed-in account's identity is kept, only with the newly attached Twitter
		// credentials.
		this.user = new TwitterUser(oldUser.userId, oldUser.password, oldUser.username, oldUser.name, credentials);
		FetchTwitterFriends();
	}

	private void AttachTwitterFailed(ResponseStatus status, string errorMessage)
	{
		switch(status)
		{
			// Yes moves the Twitter account from its other owner to this one, and No ends the flow
			// as a cancel.
			case ResponseStatus.BELONGS_TO_OTHER_USER:
				// Yes moves the Twitter account from its other owner to this one; No ends the flow
				// as a cancel.
				Alert.Show(Language.GetTranslatedText("TWITTERLOGINFLOW_TWITTERISREGISTEREDTOANOTHERUSER", GetMyAtTwitterHandle(), MonoSingleton<TurboNet>.instance.user.username),
					Alert.Type.YesNo,
					(popup, action) => {
						if (action == "Yes")
						{
							MoveCredentials();
						}
						else // No
						{
							LoginCanceled("User didn't want to move Twitter to this account.");
						}
					});
				break;
			case ResponseStatus.USER_MESSAGE:
				LoginFailed(errorMessage);
				break;
			case ResponseStatus.WWW_ERROR:
				LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET"), errorMessage);
				break;
			default:
				LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + errorMessage);
				break;
		}
	}

	private void MoveCredentials()
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		bool moveFromAnotherUser = true;
		attachTwitter = new AttachTwitter(turboNet.game, turboNet.gameVersion, turboNet.platform, turboNet.user, this.twitterCredentials, moveFromAnotherUser
		, credentials => {
			AttachTwitterSuccessful(credentials);
		}, (satus, errorMessage) => {
			// Every failure of the move, whatever its status, shows the could-not-move message.
			LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_TWITTERCOULDNOTBEMOVED"), errorMessage);
		});
	}

	private void FetchTwitterFriends()
	{
		// The manager starts with an empty friend list, and success is reported at once without
		// sending a friends request.
		this.twitterFriendManager = new TwitterFriendManager(this.user);
		TwitterFriendsUpdated(twitterFriendManager, true);
	}

	private void TwitterFriendsUpdated(TwitterFriendManager manager, bool friendsChanged)
	{
		Debug.Log("Login successful.");
		// done is set before the callback so that Destroy does not trigger AbortLogin and log out
		// the SDK session just created.
		done = true;
		onSuccessAction(this.user, this.twitterFriendManager, this.newAccountInfo);
		Destroy(this);
	}

	private void TwitterFriendsUpdateFailed(TwitterFriendManager manager)
	{
		LoginFailed(Language.GetTranslatedText("TWITTERLOGINFLOW_COULDNOTFETCHFOLLOWERS"));
	}

	private void LoginFailed(string userFriendlyMessage, string errorMessage = null)
	{
		string message = userFriendlyMessage;
		if (errorMessage != null)
		{
			// The log gets both messages, while the alert below gets them as separate arguments.
			message += "\n" + errorMessage;
		}
		Debug.LogWarning("Login failed: " + message);

		// Aborting first drops every pending request, so no further callback can arrive after the
		// failure is reported.
		AbortLogin();
		if (this.onFailedAction != null)
		{
			this.onFailedAction();
		}

		Alert.ShowError(userFriendlyMessage, errorMessage);
		Destroy(this);
	}

	private void LoginCanceled(string cancelMessage)
	{
		Debug.Log("Login canceled: " + cancelMessage);
		AbortLogin();
		if (this.onCanceledAction != null)
		{
			this.onCanceledAction();
		}
		Destroy(this);
	}

	private void AbortLogin()
	{
		ActivityPopup.Hide();
		twitterLoginDialog = null;
		twitterLogin = null;
		attachTwitter = null;
		twitterFriendManager = null;
		twitterRequestHandler = null;
		TwitterSDK.Logout();
		// Marks the flow finished so that OnDestroy, which Destroy triggers, does not abort again.
		done = true;
	}

	void Update()
	{
		// Each pending operation is driven only while its field is set. Clearing a field, as
		// AbortLogin does, stops it from being polled.
		if (this.twitterLoginDialog != null)
		{
			this.twitterLoginDialog.Poll();
		}
		if (this.twitterLogin != null)
		{
			this.twitterLogin.Poll();
		}
		if (this.attachTwitter != null)
		{
			this.attachTwitter.Poll();
		}
		if (this.twitterFriendManager != null)
		{
			this.twitterFriendManager.Poll();
		}
		if (this.twitterRequestHandler != null)
		{
			this.twitterRequestHandler.Poll();
		}
	}

	private void OnDestroy()
	{
		// If the component is destroyed without reaching any of the three exits, pending requests
		// are dropped and the SDK is logged out.
		if (!done)
		{
			AbortLogin();
		}
	}
}
