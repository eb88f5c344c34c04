/*
 * A MonoBehaviour that walks the player through signing in with an identity provider. It ends by
 * invoking the success, failure or cancel callback and then destroying itself. Login clears any
 * existing login for the credential type, shows a cancellable activity popup and asks the subclass
 * to sign in to the provider; the subclass returns credentials through PromptUser. With an
 * authenticated TurboNet session, the credentials are attached to it after the player confirms.
 * Otherwise the server is asked whether the provider id already has an account, which leads either
 * to logging in as that account or to choosing a nation and name for a new one. Update polls the
 * pending requests, and AbortLogin resets state.
 */
using System;
using UnityEngine;
using Drasania.Net;

public abstract class IdProviderLoginFlow<Credentials> : MonoBehaviour 
	where Credentials : IdProviderCredentials 
{
	private Action<User, DummyFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccessAction;
	private Action onFailedAction;
	private Action onCanceledAction;

	/// <summary>
	/// Guards OnDestroy so an unfinished flow is aborted when the component goes away; set by
	/// AbortLogin and on success.
	/// </summary>
	private bool done = false;

	private User user = null;
	private DummyFriendManager friendManager = null;
	/// <summary>
	/// Filled only on the new-account path, so onSuccessAction gets null here when an existing
	/// account was used.
	/// </summary>
	private TurboNetLoginFlow.NewAccountInfo newAccountInfo = null;

	private Credentials credentials = null;
	private IdProviderLogin<Credentials> login = null;
	private AttachIdProvider<Credentials> attach = null;

	protected IdProviderLoginFlow()
	{
	}

	protected abstract AttachIdProvider<Credentials> CreateAttach(string game, string gameVersion, string platform, User user, Credentials credentials, AttachIdProvider<Credentials>.FinishedDelegate onFinish, AttachIdProvider<Credentials>.FailedDelegate onFail);

	protected abstract IdProviderLogin<Credentials> CreateLogin(string game, string gameVersion, string platform, Credentials credentials
																							, AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish
																							, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail);

	abstract protected string GetProviderName();
	abstract protected void LoginToProvider();
	abstract protected void LogOut();

	/// <summary>
	/// Any existing TurboNet login for this credential type is dropped first, so the flow always
	/// starts from a logged-out state for that provider.
	/// </summary>
	protected void Login(Action<User, DummyFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccess, Action onFailed, Action onCanceled)
	{
		// Should there be any connection (error or user cancel related), the quick solution is to always close the channel while the app lives.
		MonoSingleton<TurboNet>.instance.LogOut<Credentials>();

		Debug.Log("Logging in with " + GetProviderName());
		done = false;

		onSuccessAction = onSuccess;
		onFailedAction = onFailed;
		onCanceledAction = onCanceled;

		// Closing the popup cancels the whole flow through LoginCanceled.
		ActivityPopup.Show(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_CONNECTING", GetProviderName()), () => { LoginCanceled("User closed activity popup."); });
		LoginToProvider();
	}

	/// <summary>
	/// Called by subclasses once the provider has produced credentials; the credentials are kept
	/// for the later attach, login or account-creation steps.
	/// </summary>
	protected void PromptUser(Credentials credentials)
	{
		this.credentials = credentials;

		TurboNet tn = MonoSingleton<TurboNet>.instance;
		if (tn.IsAuthenticated())
		{
			ActivityPopup.Hide();
			LoginTurboNetUser();
		}
		else
		{
			// Each id is non-null only for its own credential type; for GooglePlayCredentials,
			// googlePlayId is playerId and every other id is null.
			string facebookId = credentials is FacebookCredentials ? (credentials as FacebookCredentials).facebookId : null;
			string appFacebookId = credentials is FacebookCredentials ? (credentials as FacebookCredentials).appFacebookId : null;
			string accessToken = credentials is FacebookCredentials ? (credentials as FacebookCredentials).accessToken : null;

			string twitterId = credentials is TwitterCredentials ? (credentials as TwitterCredentials).twitterId : null;

			string googlePlayId = credentials is GooglePlayCredentials ? (credentials as GooglePlayCredentials).playerId : null;

			string gameCenterId = credentials is GameCenterCredentials ? (credentials as GameCenterCredentials).playerId : null;

			string gameCircleId = credentials is GameCircleCredentials ? (credentials as GameCircleCredentials).playerId : null;

			tn.IsConnected(facebookId, appFacebookId, accessToken, twitterId, null, googlePlayId, gameCenterId, gameCircleId, null, (userId, userName) =>
			{
				// A non-empty userId means an account is already linked to this provider id, so
				// the player is asked whether to sign in as it.
				if (!string.IsNullOrEmpty(userId))
				{
					tn.GetPublicProfile(userId, (publicProfile) =>
					{
						ActivityPopup.Hide();

						// A null profile or one with an empty userId counts as not existing, which
						// is passed to the confirmation screen.
						bool profileExists = publicProfile != null && !string.IsNullOrEmpty(publicProfile.userId);

						LoginFlowVerifyLogin exisitngProfileFlow = LoginFlowVerifyLogin.Show();
						exisitngProfileFlow.InitExistingAccount(userId, userName, profileExists, () =>
						{
							this.LoginTurboNetUser();
						}, () =>
						{
							AbortLogin();
							LoginCanceled("User didn't want to log in as " + userName);
						});
					}, (status, message) =>
					{
						LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + message);
					});
				}
				else
				{
					ActivityPopup.Hide();

					LoginFlowVerifyLogin newProfileFlow = LoginFlowVerifyLogin.Show();
					newProfileFlow.InitNewAccount(credentials, () =>
					{
						CreateTurboNetUser();
					}, () =>
					{
						AbortLogin();
						LoginCanceled("User didn't want to create an account with " + credentials.providerName);
					});
				}
			}, (status, message) =>
			{
				LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + message);
			});
		}
	}

	/// <summary>
	/// Reached when the session is already authenticated, after the player confirms an existing
	/// account, and after new-account details are entered. The authenticated branch attaches the
	/// credentials; the other branch starts a provider login request.
	/// </summary>
	protected void LoginTurboNetUser()
	{
		done = false;

		if (MonoSingleton<TurboNet>.instance.IsAuthenticated())
		{
			// attach
			string factionName = credentials.alias;
			Alert.Show(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_CONNECT", credentials.providerName), 
					   Language.GetTranslatedText("IDPROVIDERLOGINFLOW_VERIFYCONNECT", factionName, MonoSingleton<TurboNet>.instance.user.username), 
					   Alert.Type.YesNo, 
					   (popup, action) =>
			{
				// Any popup action other than "Yes" is treated as declining and cancels the flow.
				if (action == "Yes")
				{
					Debug.Log("Attach " + credentials.providerName + " to the current account.");
					attach = CreateAttach(MonoSingleton<TurboNet>.instance.game, MonoSingleton<TurboNet>.instance.gameVersion, MonoSingleton<TurboNet>.instance.platform, MonoSingleton<TurboNet>.instance.user, credentials, AttachSuccessful, AttachFailed);
				}
				else
				{
					LoginCanceled("User didn't want to attach " + credentials.providerName);
				}
			});
		}
		else
		{
			// login turbo net user
			ActivityPopup.Show(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_CONNECTING", GetProviderName()), null);
			// Stored so Update keeps polling it until TurboNetLoginSuccessful or
			// TurboNetLoginFailed clears or abandons it.
			login = CreateLogin(MonoSingleton<TurboNet>.instance.game, MonoSingleton<TurboNet>.instance.gameVersion, MonoSingleton<TurboNet>.instance.platform, credentials, TurboNetLoginSuccessful, TurboNetLoginFailed);
		}
	}

    private void CreateTurboNetUser()
    {
        // The nation-and-name screen is shown only after a country code is known; if none exists
        // yet, detection runs first behind a cancellable popup.
        if (String.IsNullOrEmpty(MonoSingleton<CountryDetection>.instance.countryCode))
        {
            ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOCATINGCOUNTRY"), () =>
            {
                MonoSingleton<CountryDetection>.instance.StopLocating();
				AbortLogin();
				LoginCanceled("User cancelled while detecting country");
            });

            MonoSingleton<CountryDetection>.instance.LocateNow(() =>
            {
                ActivityPopup.Hide();
                
				LoginFlowNationAndName nationAndNameFlow = LoginFlowNationAndName.Show();
                // LoginCanceled serves directly as the screen's cancel callback; the provider
                // alias pre-fills the name field.
                nationAndNameFlow.Init(OnNationAndNameComplete, LoginCanceled);
                nationAndNameFlow.SetDefaultText(credentials.alias);
            });
        }
        else
        {
            ActivityPopup.Hide();

			LoginFlowNationAndName nationAndNameFlow = LoginFlowNationAndName.Show();
            nationAndNameFlow.Init(OnNationAndNameComplete, LoginCanceled);
            nationAndNameFlow.SetDefaultText(credentials.alias);
        }
    }

    private void OnNationAndNameComplete(string name, Nation country, Region location)
    {
		// Kept until success so onSuccessAction receives the chosen name, nation and region.
		newAccountInfo = new TurboNetLoginFlow.NewAccountInfo
		{
			username = name,
			nation = country,
			region = location
		};

		ActivityPopup.Show(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_CONNECTING", GetProviderName()), null);
		LoginTurboNetUser();
	}

	/// <summary>
	/// AbortLogin runs before the callback and sets done, so the Destroy at the end does not abort
	/// a second time through OnDestroy.
	/// </summary>
	protected void LoginFailed(string userFriendlyMessage, string errorMessage = null)
	{
		string message = userFriendlyMessage;
		if (errorMessage != null)
		{
			message += "\n" + errorMessage;
		}

		Debug.LogWarning("Login failed: " + message);
		AbortLogin();
		if (onFailedAction != null)
		{
			onFailedAction();
		}
		// The alert gets the friendly and technical messages separately; the combined text is only
		// logged.
		Alert.ShowError(userFriendlyMessage, errorMessage);
		Destroy(this);
    }

	protected void LoginCanceled(string cancelMessage)
	{
		Debug.Log("Login canceled: " + cancelMessage);
		AbortLogin();
		if (onCanceledAction != null)
		{
			onCanceledAction();
		}
		Destroy(this);
	}

	/// <summary>
	/// The session's user is rebuilt with the attached credentials, keeping its id, password, names
	/// and gender.
	/// </summary>
	private void AttachSuccessful(Credentials credentials)
	{
		attach = null;

		// Minimal TurboNet user information is updated, because the only the credentials information is changed and TN user data is still valid.
		User turboNetUser = MonoSingleton<TurboNet>.instance.user;
		this.user = new User(turboNetUser.userId, turboNetUser.password, turboNetUser.username, turboNetUser.name, turboNetUser.gender, credentials);

		FetchFriends();
	}

	private void AttachFailed(Credentials credentials, ResponseStatus status, string errorMessage)
	{
		// USER_MESSAGE shows the server's message as the user-facing text; BELONGS_TO_OTHER_USER
		// names the provider and alias in the message.
		switch (status)
		{
			case ResponseStatus.BELONGS_TO_OTHER_USER:
				LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_IDPROVIDERISREGISTEREDTOANOTHERUSER", credentials.providerName, credentials.alias), errorMessage);
				break;
			case ResponseStatus.USER_MESSAGE:
				LoginFailed(errorMessage);
				break;
			case ResponseStatus.WWW_ERROR:
				LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET"), errorMessage);
				break;
			default:
				LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + errorMessage);
				break;
		}
	}

	/// <summary>
	/// Dropping the login, attach and friend manager references stops Update from polling them.
	/// LogOut then leaves the provider session, and done marks the flow finished.
	/// </summary>
	private void AbortLogin()
	{
		ActivityPopup.Hide();
		login = null;
		attach = null;
		friendManager = null;
		newAccountInfo = null;

		LogOut();
		done = true;
	}

	#region login success/fail
	/// <summary>
	/// Both the login and attach paths converge on FetchFriends, which completes the flow.
	/// </summary>
	private void TurboNetLoginSuccessful(User user)
	{
		this.user = user;
		login = null;

		FetchFriends();
	}
	
	private void TurboNetLoginFailed(ResponseStatus status, string errorMessage)
	{
		switch (status)
		{
			case ResponseStatus.BELONGS_TO_OTHER_USER:
				// For a plain login, BELONGS_TO_OTHER_USER is shown as a taken username, unlike
				// the attach case.
				LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_USERNAMEISTAKEN"), errorMessage);
				break;

			case ResponseStatus.USER_MESSAGE:
				LoginFailed(errorMessage);
				break;

			case ResponseStatus.WWW_ERROR:
				LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET"), errorMessage);
				break;

			default:
				LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTSIGNINTOSERVER", "Mad Skills BMX 2"), status + ": " + errorMessage);
				break;
		}
	}
	#endregion

	#region friend service callbacks
	private void FetchFriends()
	{
		// A DummyFriendManager is created and success is reported immediately with friendsChanged
		// set to true.
		friendManager = new DummyFriendManager(user);

        Debug.Log("Skip fetching friends for now.");

        FriendsUpdated(friendManager, true);
	}

	private void FriendsUpdated(DummyFriendManager manager, bool friendsChanged)
	{
		Debug.Log(GetProviderName() + " login successful.");

		// done is set before the callback and Destroy, so OnDestroy does not abort a completed
		// login.
		done = true;
		onSuccessAction(user, friendManager, newAccountInfo);
		Destroy(this);
	}

	private void FriendsUpdateFailed(DummyFriendManager manager)
	{
		LoginFailed(Language.GetTranslatedText("IDPROVIDERLOGINFLOW_COULDNOTFETCHFRIENDS", GetProviderName()));
	}
	#endregion

	#region unity stuff
	/// <summary>
	/// Only requests still referenced are polled; clearing a field is what stops its polling.
	/// </summary>
	private void Update()
	{
		if (login != null)
		{
			login.Poll();
		}

		if (attach != null)
		{
			attach.Poll();
		}

		if (friendManager != null)
		{
			friendManager.Poll();
		}
	}

	private void OnDestroy()
	{
		// Destroying the component mid-flow aborts it and logs out of the provider without
		// invoking any callback.
		if (!done)
		{
			AbortLogin();
		}
	}
	#endregion
}
