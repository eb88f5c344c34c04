/*
 * Blocking progress popup for a server request. Its failure state lives only in the animator's
 * "failed" bool. Its buttons and per-frame Update just forward to delegates that the caller sets.
 */
using UnityEngine;

public class SendToServerPopup : Popup {
    public  delegate void CancelDelegate(SendToServerPopup popup);

    [SerializeField]
    private TurboLabel label;
    [SerializeField]
    private Animator   animator;

    public  bool       isFailure {
        get {
            // Read back from the animator, since no field holds the failure state.
            return animator.GetBool("failed");
        }
    }

    public System.Action onTryAgain;
    public System.Action onCancel;
    public System.Action onUpdate;

    public static SendToServerPopup Show() {
        var stack  = MonoSingleton<PopupSystem>.instance;
        var popup  = stack.CreatePopup<SendToServerPopup>("SendToServerPopup");
        stack.Push(popup);

        return popup;
    }

    private void Awake() {
        // Every instance starts in the non-failed state.
        SetFailure(false);
    }

    public void SetText(string text) {
        label.text = text;
    }

    public void SetFailure(bool failure) {
        animator.SetBool("failed", failure);
    }

    private void OnClickTryAgain() {
        if (onTryAgain != null)
            onTryAgain();
    }

    private void OnClickCancel() {
        if (onCancel != null)
            onCancel();
    }

    protected override void Update() {
        base.Update();
        if (onUpdate != null)
            onUpdate();
    }

    /// <summary>
    /// Empty, so the back button cannot dismiss it; the owner has to pop it.
    /// </summary>
    public override void OnClickBack() {}
}
