/*
 * First-login choice screen. Each provider button pops the top popup and asks
 * EndScreenTools.AskToLeaveRace; only inside that call's continuation does it invoke the matching
 * callback, if one is set. Cancel and back skip the question.
 */
using System;
using UnityEngine;

public class LoginFlowFirst : Popup {
    #region Properties
    [SerializeField]
    private GameObject buttonVendorSpecific;

    [SerializeField]
    private UISprite buttonIconVendorSpecific;

    [SerializeField]
    private TurboLabel buttonLabelVendorSpecific;
    #endregion

    #region Callbacks
    public Action onClickFacebook;
    public Action onClickTwitter;
    public Action onClickGameCenter;
    public Action onClickGooglePlay;
    public Action onClickGameCircle;
    public Action onClickCancel;
    #endregion

    protected override void Start() {
		// The vendor-specific button is labelled and iconed as Google Play before base.Start runs.
		// Its click fires onClickGooglePlay.
		buttonLabelVendorSpecific.text = "Google Play";
		buttonIconVendorSpecific.spriteName = "google";
        base.Start();
    }

    #region UI Events
    private void OnClickFacebook() {
        MonoSingleton<PopupSystem>.instance.Pop(null);
        // The callback is invoked only from AskToLeaveRace's continuation delegate, not directly
        // after the pop.
        EndScreenTools.AskToLeaveRace(delegate () {
            if(onClickFacebook != null) {
                onClickFacebook();
            }
        });
    }

    private void OnClickTwitter() {
        MonoSingleton<PopupSystem>.instance.Pop(null);
        EndScreenTools.AskToLeaveRace(delegate () {
            if(onClickTwitter != null) {
                onClickTwitter();
            }
        });
    }

    private void OnClickVendorSpecific() {
        MonoSingleton<PopupSystem>.instance.Pop(null);
        EndScreenTools.AskToLeaveRace(delegate () {
            if(onClickGooglePlay != null) {
                onClickGooglePlay();
            }
        });
    }

    private void OnClickCancel() {
        MonoSingleton<PopupSystem>.instance.Pop(null);
        if(onClickCancel != null) {
            onClickCancel();
        }
    }

    /// <summary>
    /// Back behaves exactly like Cancel: it pops the popup and fires onClickCancel.
    /// </summary>
    public override void OnClickBack() {
        OnClickCancel();
    }
    #endregion
}
