/*
 * Lets a signed-in player link Facebook, Twitter and Google Play accounts to the current user, and
 * offers Facebook "like" and Twitter "follow" buttons. Each login button starts the matching login
 * flow. A successful result goes through AttachUtils, and then ShowOrHideSocialLikeButtons
 * refreshes the extra buttons. Update keeps each login button enabled only while that provider is
 * not yet linked. Like and follow state lives in GamePrefs, so a button that has been used stays
 * hidden in later sessions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Drasania.Net;

public class LoginFlowAttach : Popup {

    #region Callbacks
    public Action onClickDone;
    #endregion

    #region Properties
    [SerializeField]
    private UIButton facebookButton;

    [SerializeField]
    private UIButton facebookLikeButton;

    [SerializeField]
    private UIButton twitterButton;

    [SerializeField]
    private UIButton twitterFollowButton;

    [SerializeField]
    private UIButton vendorSpecificButton;

    [SerializeField]
    private UISprite vendorSpecificButtonIcon;
    #endregion

    #region MonoBehaviour
    private void Awake() {
        deactivateOnPushOut = false;
        // The vendor button's label and icon are fixed to Google Play here, which matches the
        // login flow OnClickVendorSpecific starts.
        vendorSpecificButton.GetComponentInChildren<TurboLabel>().text = "Google Play";
        vendorSpecificButtonIcon.spriteName = "google";

        ShowOrHideSocialLikeButtons();
    }
    #endregion

    private void ShowOrHideSocialLikeButtons() {
        var user = TurboNet.instance.user;
        // A like or follow button shows only when all three hold: the user exists, the user has
        // that provider's credentials, and the button has not been used before. A null user hides
        // both buttons.
        facebookLikeButton.gameObject.SetActive(!GamePrefs.isFacebookLiked && user != null && user.IsLoggedIn<FacebookCredentials>());
        twitterFollowButton.gameObject.SetActive(!GamePrefs.isTwitterFollowed && user != null && user.IsLoggedIn<TwitterCredentials>());
    }

    public void Init(string openedFromMenu) {
        
    }


    #region UI Events
    private void OnClickFacebook() {
        // Only the success callback acts. After the attach, the like button is re-evaluated
        // because the user may now hold Facebook credentials.
        FacebookLoginFlow.Login(gameObject, delegate (User user, FacebookFriendManager fbFriendManager, TurboNetLoginFlow.NewAccountInfo newAccountData) {
            AttachUtils.FacebookAttachSuccessful(user, fbFriendManager, newAccountData);
            ShowOrHideSocialLikeButtons();
        }, delegate () {
        }, delegate () {
        });
    }

    private void OnClickFacebookLike() {
        Alert.Show(
            Language.GetTranslatedText("ALERT_LOGINFLOWATTACH_DIRECTTOFACEBOOK"),
            Alert.Type.Ok,
            delegate (MessagePopup popup, string action) {
                Application.OpenURL("fb://page/000000000000000");
                // The liked flag is set and saved as soon as the alert is answered and the page is
                // opened.
                GamePrefs.isFacebookLiked = true;
                GamePrefs.Save();
                ShowOrHideSocialLikeButtons();
            });
    }

    private void OnClickTwitter() {
        TwitterLoginFlow.Login(gameObject, delegate (User user, TwitterFriendManager twFriendManager, TurboNetLoginFlow.NewAccountInfo newAccountData) {
            AttachUtils.TwitterAttachSuccessful(user, twFriendManager, newAccountData);
            ShowOrHideSocialLikeButtons();
        }, delegate () {
        }, delegate () {
        });
    }

    private void OnClickTwitterFollow() {
        var parameters = new Dictionary<string, string>() {
            { "screen_name", "example_account" },
            { "follow", "true" }
        };
        // The follow flag is set right after the request is issued, without waiting for its
        // result.
        TwitterSDK.PerformRequest("post", "/1.1/friendships/create.json", parameters);
        GamePrefs.isTwitterFollowed = true;
        GamePrefs.Save();
        ShowOrHideSocialLikeButtons();
    }

    private void OnClickVendorSpecific() {
        GooglePlayLoginFlow.Login(gameObject, AttachUtils.GooglePlayAttachSuccessful, delegate () {
        }, delegate () {
        });
    }
    #endregion

    protected override void Update() {
        base.Update();
        var user = TurboNet.instance.user;
        // With no user, the three buttons keep whatever enabled state they last had.
        if (user != null) {
            facebookButton.isEnabled = !user.IsLoggedIn<FacebookCredentials>();
            twitterButton.isEnabled = !user.IsLoggedIn<TwitterCredentials>();
            vendorSpecificButton.isEnabled = !user.IsLoggedIn<GooglePlayCredentials>();
        }
    }
    private void OnClickDone()
    {
        // OnClickBack runs before the callback fires.
        OnClickBack();
        if (onClickDone != null)
        {
            onClickDone();
        }
    }
}
