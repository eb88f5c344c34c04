/*
 * Runs the interactive TurboNet login as a chain of popups and asynchronous calls, driven by an
 * owner that calls Poll. Start shows the provider chooser. A provider login either attaches the
 * method to an already authenticated user and finishes at once, or goes on through profile
 * download, friend following, username and country entry, progress synchronization and a menu
 * scene load before LoginSuccess. Work in flight lives in fields that AbortLogin clears. Failure
 * and cancel both abort and, once the chooser has been shown, show it again. The static
 * isLoginInProgress marks a running attempt.
 */
using UnityEngine;
using System;
using Drasania.Utils;
using Drasania.Attributes;
using Drasania.Net;

public class TurboNetLoginFlow : Pollable
{
    private Action onSuccess;
    private Action onFailure;
    private Action onCancelled;

    private GameObject attachee;

    private User user;
    private FacebookFriendManager fbFriendManager;
    private TwitterFriendManager twFriendManager;
    /// <summary>
    /// Friend managers from the provider that succeeded. AddFriendManagers installs only the ones
    /// that are non-null.
    /// </summary>
    private DummyFriendManager gpFriendManager;
    private FollowManager followManager;
    /// <summary>
    /// While this is true, Poll drives followManager on every call until it reports completion or a
    /// failed request.
    /// </summary>
    private bool updatingFollowManager;

    private NewAccountInfo newAccountInfo;

    private AuthenticatedClient client;

    /// <summary>
    /// Set by the first OpenLoginFlowFirst. From then on, failure and cancel reopen the chooser
    /// instead of calling onFailure or onCancelled.
    /// </summary>
    private bool didOpenLoginFlowFirst = false;
    private string openedFromMenu;

    [DebugInformation] private AvatarManager avatarManager;
    [DebugInformation] private PublicProfile downloadedProfile;
    [DebugInformation] private JamManager jamManager;
    [DebugInformation] private JamDivision downloadedJamDivision;
    /// <summary>
    /// Set by BeginLogin from TurboNet.IsAuthenticated at the start of each provider login. When
    /// true, a provider success attaches the method and skips the profile, follow and sync steps.
    /// </summary>
    [DebugInformation] private bool isAttachingLoginMethod;

    /// <summary>
    /// When false, FinishLoginFlow calls LoginSuccess right after the menu loads instead of waiting
    /// for Done on the attach popup.
    /// </summary>
    public bool showAttachPopup = true;

    public TurboNetLoginFlow(GameObject attachee, string openedFromMenu, Action onSuccess, Action onFailure, Action onCancelled)
    {
        this.openedFromMenu = openedFromMenu;
        this.onSuccess = onSuccess;
        this.onFailure = onFailure;
        this.onCancelled = onCancelled;
        this.attachee = attachee;
    }

    /// <summary>
    /// Static, so every instance shares it. BeginLogin sets it, and LoginSuccess and AbortLogin
    /// clear it.
    /// </summary>
    [DebugInformation] public static bool isLoginInProgress { get ; private set; }

    public void Start()
    {
        OpenLoginFlowFirst(false);
    }

    private void OpenLoginFlowFirst(bool didFailOrCancel)
    {
        PopupSystem popupSystem = PopupSystem.instance;
        LoginFlowFirst popup = popupSystem.CreatePopup<LoginFlowFirst>("LoginFlowFirst");
        popup.onClickFacebook =     LoginFacebook;
        popup.onClickTwitter =      LoginTwitter;
        popup.onClickGooglePlay =   () => LoginGooglePlay();
        // Once the chooser has been shown, cancelling it is the only path that reaches
        // onCancelled; LoginCancelled reopens the chooser instead.
        popup.onClickCancel =       delegate { AbortLogin(); if (onCancelled != null) onCancelled(); };
        popupSystem.Push(popup);

        didOpenLoginFlowFirst = true;
    }

    public void LoginFacebook()
    {
        BeginLogin();
        Analytics.instance.SendStartedSocialNetworkLogin("facebook");
        // All three provider methods follow the same shape. They store the user, the friend
        // manager and the new-account info, then either attach the method or load the profile, and
        // send the analytics completion after that branch starts.
        FacebookLoginFlow.Login(attachee, delegate(User user, FacebookFriendManager fbFriendManager, NewAccountInfo newAccountInfo)
            {
                this.user = user;
                this.fbFriendManager = fbFriendManager;
                this.newAccountInfo = newAccountInfo;
                if (this.isAttachingLoginMethod)
                {
                    AttachUtils.FacebookAttachSuccessful(user, fbFriendManager, newAccountInfo);
                    LoginSuccess();
                }
                else
                    LoadProfile();

                Analytics.instance.SendCompletedSocialNetworkLogin("facebook");

            }, LoginFailed, LoginCancelled);
    }

    public void LoginTwitter()
    {
        BeginLogin();
        Analytics.instance.SendStartedSocialNetworkLogin("twitter");
        TwitterLoginFlow.Login(attachee, delegate(User user, TwitterFriendManager twFriendManager, NewAccountInfo newAccountInfo)
            {
                this.user = user;
                this.twFriendManager = twFriendManager;
                this.newAccountInfo = newAccountInfo;
                if (this.isAttachingLoginMethod)
                {
                    AttachUtils.TwitterAttachSuccessful(user, twFriendManager, newAccountInfo);
                    LoginSuccess();
                }
                else
                    LoadProfile();

                Analytics.instance.SendCompletedSocialNetworkLogin("twitter");

            }, LoginFailed, LoginCancelled);
    }

    public void LoginGooglePlay()
    {
        BeginLogin();
        Analytics.instance.SendStartedSocialNetworkLogin("googlePlay");
        GooglePlayLoginFlow.Login(attachee, delegate (User user, DummyFriendManager gpFriendManager, NewAccountInfo newAccountInfo)
            {
                this.user = user;
                this.gpFriendManager = gpFriendManager;
                this.newAccountInfo = newAccountInfo;
                if (this.isAttachingLoginMethod)
                {
                    AttachUtils.GooglePlayAttachSuccessful(user, gpFriendManager, newAccountInfo);
                    LoginSuccess();
                }
                else
                    LoadProfile();

                Analytics.instance.SendCompletedSocialNetworkLogin("googlePlay");

            }, LoginFailed, LoginCancelled);
    }

    private void BeginLogin()
    {
        isLoginInProgress = true;
        isAttachingLoginMethod = TurboNet.instance.IsAuthenticated();
    }

    private void LoadProfile()
    {
        TurboNet turboNet = TurboNet.instance;
        // The client is reused across retries and created only when missing. The failure path of
        // OnCreatedNewAccount clears it, so the next call builds a fresh one.
        client = client ?? new AuthenticatedClient(turboNet.game, turboNet.gameVersion, turboNet.platform, "0.7", user);
        ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOADINGPROFILE"), LoginCancelled);

        // A fresh profile is created on each attempt and filled by GetUserData; later steps read
        // its nation and region.
        downloadedProfile = new PublicProfile();

        client.GetUserData(user.userId, delegate
            {
                // Account info supplied by the provider skips straight to saving the username.
                // Otherwise the existing account goes on to following friends.
                if (newAccountInfo == null)
                    FollowFriends();
                else
                    OnCreatedNewAccount(newAccountInfo.username, newAccountInfo.nation, newAccountInfo.region);

            }, delegate (ResponseStatus status, string errorMessage)
            {
                ActivityPopup.Hide();
                // No cancel action is passed, so declining the retry ends in LoginFailed.
                AlertRetry(status, Language.GetTranslatedText("TURBONETLOGINFLOW_FAILEDTODOWNLOADPROFILE"), errorMessage, LoadProfile);

            }, downloadedProfile);
    }

    private void FollowFriends()
    {
        ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_FOLLOWFRIENDS"), LoginCancelled);

        followManager = TurboNet.instance.followManager;
        // Only a Facebook friend manager is handed to the follow manager here. The Twitter and
        // Google Play managers are installed later by AddFriendManagers.
        if (fbFriendManager != null)
            followManager.SetFacebookFriendManager(fbFriendManager);
        // A user already set on the follow manager is kept. AbortLogin clears the user only if it
        // is still this flow's user.
        if (followManager.user == null)
            followManager.user = user;

        // Completion is detected in Poll, which then calls FollowFriendsCompleted.
        updatingFollowManager = true;
    }

    private void FollowFriendsCompleted(bool success)
    {
        updatingFollowManager = false;

        // A failed follow is only logged, and the flow continues either way.
        if (!success)
            Debug.LogWarning("Failed to follow Facebook friends right now. Will try again later.");
        
        // Picks the next step by what is still missing. Example: an account with no username goes
        // to name and country entry. After OnCreatedNewAccount saves the name and sets the nation,
        // the flow comes back here and reaches LoginSuccessful.
        if (string.IsNullOrEmpty(user.username))
            DetectUsernameAndCountry();
        else if (downloadedProfile.nation == null)
            DetectCountry();
        else
            LoginSuccessful();
    }

    private void DetectUsernameAndCountry()
    {
        // Country detection runs first only when no country code is known. Either way the name and
        // nation popup follows, and its result goes to OnCreatedNewAccount.
        if (string.IsNullOrEmpty(CountryDetection.instance.countryCode))
        {
            ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOCATINGCOUNTRY"), delegate
                {
                    CountryDetection.instance.StopLocating();
                    AbortLogin();
                    LoginCancelled();
                });

            CountryDetection.instance.LocateNow(delegate
                {
                    ActivityPopup.Hide();
                    LoginFlowNationAndName popup = LoginFlowNationAndName.Show();
                    popup.Init(
                        delegate (string username, Nation nation, Region region) { OnCreatedNewAccount(username, nation, region); },
                        delegate { LoginCancelled(); });
                });
        }
        else 
        {
            ActivityPopup.Hide();
            LoginFlowNationAndName popup = LoginFlowNationAndName.Show();
            popup.Init(
                delegate (string username, Nation nation, Region region) { OnCreatedNewAccount(username, nation, region); },
                delegate { LoginCancelled(); });
        }
    }

    private void OnCreatedNewAccount(string username, Nation nation, Region region)
    {
        TurboNet turboNet = TurboNet.instance;
        // Nation and region are stored on the downloaded profile before the username save
        // succeeds. FinishLoginFlow later copies them to the public profile.
        downloadedProfile.nation = nation;
        downloadedProfile.region = region;
        client = client ?? new AuthenticatedClient(turboNet.game, turboNet.gameVersion, turboNet.platform, "0.7", user);

        ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_SAVINGUSERNAME"), LoginCancelled);
        // On success the flow returns to FollowFriends rather than finishing directly, so the
        // follow step runs again with the saved username.
        client.UpdateUser(username, delegate
            {
                user.username = username;
                AdjustSDK.createdNewAccount.Track();
                FollowFriends();

            }, delegate(ResponseStatus status, string message)
            {
                ActivityPopup.Hide();
                // Cleared so that the next attempt builds a new client.
                client = null;

                // A username that is already taken reopens the name popup with an alert on top of
                // it. Any other error offers a retry that also reopens the popup.
                if (status == ResponseStatus.BELONGS_TO_OTHER_USER)
                {
                    DetectUsernameAndCountry();
                    Alert.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_USERNAMENOTAVAILABLE"), Alert.Type.Ok, null);
                }
                else
                    AlertRetry(status, Language.GetTranslatedText("TURBONETLOGINFLOW_FAILEDTOSAVEUSERNAME"), message, DetectUsernameAndCountry);
            });
    }

    private void DetectCountry()
    {
        if (string.IsNullOrEmpty(CountryDetection.instance.countryCode))
        {
            ActivityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOCATINGCOUNTRY"), delegate 
                {
                    CountryDetection.instance.StopLocating(); 
                    LoginCancelled(); 
                });
            
            // Once a country code is found, the nation popup opens. Its Done button stores the
            // nation and region and finishes through LoginSuccessful.
            CountryDetection.instance.LocateNow(delegate { ActivityPopup.Hide(); OpenLoginFlowNation(); });
        }
        else
        {
            ActivityPopup.Hide();
            OpenLoginFlowNation();
        }
    }

    private void OpenLoginFlowNation()
    {
        PopupSystem popupSystem = PopupSystem.instance;
        LoginFlowNation popup = popupSystem.CreatePopup<LoginFlowNation>("LoginFlowNation");
        popup.onClickDone = OnClickNationDone;
        popup.onClickCancel = LoginCancelled;
        popupSystem.Push(popup);
    }

    private void OnClickNationDone(Nation nation, Region region)
    {
        downloadedProfile.nation = nation;
        downloadedProfile.region = region;
        LoginSuccessful();
    }

    private void OpenLoginFlowAttach(Action onClickDone)
    {
        PopupSystem popupSystem = PopupSystem.instance;
        LoginFlowAttach popup = popupSystem.CreatePopup<LoginFlowAttach>("LoginFlowAttach");
        popup.Init(openedFromMenu);
        popup.onClickDone = onClickDone;
        popupSystem.Push(popup);
    }

    private void AlertRetry(ResponseStatus status, string userFriendlyMessage, string errorMessage, Action onRetry, Action onCancel = null)
    {
        // For WWW_ERROR the visible text is replaced with the no-internet message and the detail
        // is left as it is. Any other status is prefixed to the detail, giving "<status>:
        // <message>".
        if (status == ResponseStatus.WWW_ERROR)
        {
            userFriendlyMessage = Language.GetTranslatedText("TURBONETLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET");
        }
        else
        {
            errorMessage = status + ": " + errorMessage;
        }

        userFriendlyMessage += "\n";
        userFriendlyMessage += Language.GetTranslatedText("TURBONETLOGINFLOW_WOULDYOULIKETOTRYAGAIN");

        Alert.ShowError(userFriendlyMessage, errorMessage,
            Alert.Type.YesNo, delegate(MessagePopup popup, string action)
            {
                // Only an action of exactly "Yes" retries. Any other answer runs onCancel, or
                // LoginFailed when none was given.
                if (action == "Yes")
                    onRetry();
                else if (onCancel == null)
                    LoginFailed();
                else
                    onCancel();
            });
    }

    private void LoginSuccessful()
    {
        // TrackLoggedIn is called once SynchronizeProgress returns. The rest of the flow continues
        // from its download callback in FinishLoginFlow.
        SynchronizeProgress();
        AdjustSDK.TrackLoggedIn(user.userId);
    }

    private void SynchronizeProgress()
    {
        ActivityPopup.Show(Language.GetTranslatedText("SPINNER_LOGINFLOWATTACH_SYNCHRONIZING"), LoginCancelled);

        TurboNet turboNet = TurboNet.instance;
        Synchronizer synchronizer = Synchronizer.instance;

        Wallet.EnsureExistance();
        PublicProfile.GetMe();
        PrivateProfile.EnsureExistance();
        TurboVariables.EnsureExistance();
        GameProgress.EnsureExistance();
        PremiumTracksManager.EnsureExistance();

        // Each retry builds a new JamManager. Only the last one is kept, and FinishLoginFlow hands
        // it to TurboNet.
        jamManager = new JamManager(turboNet.game, turboNet.platform, "0.7", user);
        downloadedJamDivision = jamManager.jamDivision;

        // This registration is undone in AbortLogin. A retry of SynchronizeProgress replaces the
        // previous division, which has the same identifier.
        synchronizer.AddSynchronizeable(downloadedJamDivision);
        // If the download fails and the retry is declined, the flow ends in LoginFailed, whose
        // AbortLogin removes the division registered above.
        synchronizer.DownloadUserData(client, delegate { FinishLoginFlow(); }, 
            delegate(ResponseStatus status, string error)
            {
                AlertRetry(status, Language.GetTranslatedText("TURBONETLOGINFLOW_FAILEDTOSYNCHRONIZEPROGRESS"), error, SynchronizeProgress);
            }, true);
    }

    private void AddFriendManagers()
    {
        TurboNet turboNet = TurboNet.instance;

        if (fbFriendManager != null)
            turboNet.SetFacebookFriendManager(fbFriendManager, addToSynchronizer: true);

        if (twFriendManager != null)
            turboNet.SetTwitterFriendManager(twFriendManager, addToSynchronizer: true);

        if (gpFriendManager != null)
            turboNet.SetGooglePlayFriendManager(gpFriendManager, addToSynchronizer: true);
    }

    private void FinishLoginFlow()
    {
        TurboNet turboNet = TurboNet.instance;

        // On the non-attach path, this is the point where TurboNet receives the user, the jam
        // manager and the friend managers.
        turboNet.ConnectUser(user);
        turboNet.jamManager = jamManager;
        AddFriendManagers();

        PublicProfile profile = PublicProfile.GetMe();
        profile.CopyFromUser(user);

        // Records whether the nation or region differ from the chosen values, and is passed to
        // Save.
        bool didChangePublic = false;

        if (profile.nation != downloadedProfile.nation)
        {
            profile.nation = downloadedProfile.nation;
            didChangePublic = true;
        }
        if (profile.region != downloadedProfile.region)
        {
            profile.region = downloadedProfile.region;
            didChangePublic = true;
        }

        profile.Save(didChangePublic);

        // The "login" menu item is completed only the first time; later logins skip it.
        if (!GameProgress.instance.IsItemCompleted("login"))
        {
            MainMenuItemList.instance.GetItem("login").Complete();
        }

        ActivityPopup.Hide();

        AchievementSystem.instance.FullUnlockCheck();

        ExternalAchievementService.instance.VerifyAchievements();

        TurboNet.instance.UploadSocialAvatar();
        PublicProfile.GetMe().UpdateGameVersion();
        PremiumTracksManager.instance.DownloadMissingTracks();

        // The remaining steps run after the menu scene has loaded. Unused assets are unloaded and
        // the main menu is pushed. Then comes either the attach popup, whose Done calls
        // LoginSuccess, or LoginSuccess directly.
        SceneLoader.Load(Scenes.menuScene, delegate
            {
                Resources.UnloadUnusedAssets();
                System.GC.Collect();
                
                MenuSystem.instance.Push("MainMenu");
                if (showAttachPopup)
                {
                    OpenLoginFlowAttach(LoginSuccess);
                }
                else
                    LoginSuccess();
            });
    }

    private void LoginSuccess()
    {
        // The static flag is cleared before the callback runs, so the callback sees no login in
        // progress.
        isLoginInProgress = false;

        if (onSuccess != null)
            onSuccess();

        GameAchievements.LoginTurboNet();
    }

    private void LoginFailed()
    {
        AbortLogin();

        // After Start this always reopens the chooser, so onFailure is reached only when a
        // provider login was started without calling Start.
        if (didOpenLoginFlowFirst)
            OpenLoginFlowFirst(true);
        else
            if (onFailure != null)
                onFailure();
    }

    /// <summary>
    /// Works like LoginFailed but logs and uses onCancelled. The cancel buttons of the activity
    /// popups in this flow lead here.
    /// </summary>
    private void LoginCancelled()
    {
        Debug.Log("Login cancelled");
        AbortLogin();

        if (didOpenLoginFlowFirst)
            OpenLoginFlowFirst(true);
        else
            if (onCancelled != null)
                onCancelled();

    }

    private void AbortLogin()
    {
        isLoginInProgress = false;

        ActivityPopup.Hide();

        client = null;

        // SDK sessions are logged out only for the providers whose credentials this attempt's user
        // holds.
        if (user != null)
        {
            if (user.IsLoggedIn<FacebookCredentials>())
                FacebookSDK.Logout();

            if (user.IsLoggedIn<TwitterCredentials>())
                TwitterSDK.Logout();
        }

        if (followManager != null)
        {
            followManager.SetFacebookFriendManager(null);
            // The shared follow manager keeps a user set elsewhere; only this flow's user is
            // removed.
            if (followManager.user == user)
                followManager.user = null;
            followManager = null;
        }

        updatingFollowManager = false;

        newAccountInfo = null;
        downloadedProfile = null;
        jamManager = null;
        // Undoes the AddSynchronizeable call in SynchronizeProgress, so an aborted attempt leaves
        // no division registered with the synchronizer.
        if (downloadedJamDivision != null)
        {
            Synchronizer.instance.RemoveSynchronizeable(downloadedJamDivision);
            downloadedJamDivision = null;
        }
        
    }

    public void Poll()
    {
        if (client != null)
            client.Poll();

        // Each poll requests an immediate following update and pumps the manager. Completion or a
        // failed last request ends the step, with allFollowingsCompleted passed as the success
        // value.
        if (followManager != null && updatingFollowManager)
        {
            followManager.UpdateFollowingNow();
            followManager.Poll();

            if (followManager.allFollowingsCompleted || followManager.lastRequestFailed)
                FollowFriendsCompleted(followManager.allFollowingsCompleted);
        }
    }

    /// <summary>
    /// Filled by a provider flow for a new account. When it is present, LoadProfile goes straight
    /// to OnCreatedNewAccount with these values.
    /// </summary>
    public class NewAccountInfo
    {
        public string username;
        public Nation nation;
        public Region region;
    }
}
