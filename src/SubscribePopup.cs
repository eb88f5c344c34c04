/*
 * Yes/no prompt with a caller-supplied message and an optional privacy link.
 */
using UnityEngine;

public class SubscribePopup : Popup {
    [SerializeField]
    private TurboLabel   messageLabel;
    [SerializeField]
    private GameObject   privacyButton;

    private System.Action onYes;
    private System.Action onNo;
    private string        privacyLink;
    
    public void Init(System.Action onYes, System.Action onNo, string privacyLink, string subscribeText) {
        messageLabel.text = subscribeText;
        // The privacy button is shown only when a link is given.
        privacyButton.SetActive(!string.IsNullOrEmpty(privacyLink));
        this.privacyLink = privacyLink;
        this.onNo = onNo;
        this.onYes = onYes;            
    }

    private void OnClickYes() {
        // The popup is popped before the callback runs, so the callback runs after this popup has
        // started leaving.
        MonoSingleton<PopupSystem>.instance.Pop();
        if (onYes != null)
            onYes();
    }

    private void OnClickNo() {
        MonoSingleton<PopupSystem>.instance.Pop();
        if (onNo != null)
            onNo();
    }

    private void OnClickPrivacy() {
        Application.OpenURL(privacyLink);
    }
}
