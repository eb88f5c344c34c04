/*
 * Keeps at most one SendToServerPopup on screen for callers that may ask to show it repeatedly.
 * Show replaces the callbacks on every call but creates the popup only when none is showing. Text
 * set before that is applied once the popup exists. Hide pops the popup and clears all callbacks.
 */
using UnityEngine;

public class SharedSendToServerPopup {
    private SendToServerPopup popup;

    public System.Action onTryAgain;
    public System.Action onCancel;
    public System.Action onUpdate;
    
    private string            text;

    public bool               isShowing {
        get {
            return popup != null;
        }
    }

    public bool isFailure {
        get {
            return popup != null && popup.isFailure;
        }
    }

    public void Show(System.Action onTryAgain = null, System.Action onCancel = null, System.Action onUpdate = null) {
        this.onTryAgain = onTryAgain;
        this.onCancel = onCancel;
        this.onUpdate = onUpdate;          
        if (popup == null) {
            popup = SendToServerPopup.Show();            
            // The popup calls back into this wrapper, which then forwards to whichever callbacks
            // are current.
            popup.onTryAgain = TryAgain;
            popup.onCancel = Cancel;
            popup.onUpdate = Update;
            // Applies text stored by an earlier SetText to the new popup.
            if (!string.IsNullOrEmpty(text))
                popup.SetText(text);
        }
    }

    public void SetText(string text) {
        this.text = text;
        if (popup != null)
            popup.SetText(text);
    }

    public void Cancel() {
        // Copied first, because Hide clears onCancel.
        var tmp = onCancel;
        Hide();
        if (tmp != null)
            tmp();
    }

    public void SetFailure() {
        if (popup != null)
            popup.SetFailure(true);
    }

    public void TryAgain() {
        // Retrying clears the failure look before the caller's retry runs.
        if (popup != null)
            popup.SetFailure(false);
        if (onTryAgain != null)
            onTryAgain();
    }

    private void Update() {
        if (onUpdate != null)
            onUpdate();
    }

    public void Hide() {
        if (popup != null) {
            // This pops the top popup, so Hide must be called while the send popup is on top.
            MonoSingleton<PopupSystem>.instance.Pop();
            popup = null;
            
            onTryAgain = null;
            onCancel = null;
            onUpdate = null;
        }
    }

    // Hide popup and open another one
    public void Swap(Popup popup) {
        var stack = MonoSingleton<PopupSystem>.instance;
        // With no send popup showing, or an empty stack, the new popup is simply pushed.
        if (this.popup == null || stack.IsEmpty()) {
            stack.Push(popup);
            return;
        }
        // Inserted at position Count - 1; Hide then pops the send popup from the top.
        stack.Insert(popup, stack.menuStack.Count - 1);
        Hide();
    }
}
