using UnityEngine;

/// <summary>
/// Asks a player who is not logged in to log in (shown after the first boss is beaten), with the
/// login reward. Logging in runs the login flow from this popup, which stays open under the login
/// popups and closes once the player is logged in.
/// </summary>
public class EncourageLoginPopup : Popup
{
    [SerializeField]
    private TurboLabel rewardLabel;

    private TurboNetLoginFlow login;

    public static void Show()
    {
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        EncourageLoginPopup popup = popupSystem.CreatePopup<EncourageLoginPopup>();
        popupSystem.Push(popup);
    }

    protected override void Start()
    {
        base.Start();
        rewardLabel.text = Language.GetTranslatedText("MENU_MAIN_LOGINCARD_REWARD", new Money(LoginCard.loginReward).turboLabelString);
    }

    private void OnClickLogin()
    {
        if (login != null)
        {
            return;
        }

        // The login flow lives on this popup, so it has to keep running under the login popups.
        deactivateOnPushOut = false;
        login = new TurboNetLoginFlow(gameObject, "encourage_login", Close, delegate { login = null; }, delegate { login = null; });
        login.Start();
    }

    private void OnClickNoThanks()
    {
        OnClickBack();
    }

    private void Close()
    {
        login = null;

        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        if (popupSystem.Peek() == this)
        {
            popupSystem.Pop();
        }
        else
        {
            popupSystem.menuStack.Remove<EncourageLoginPopup>();
        }
    }

    protected override void Update()
    {
        // Under the login popups the back key belongs to them.
        if (MonoSingleton<PopupSystem>.instance.Peek() == this)
        {
            base.Update();
        }

        if (login != null)
        {
            login.Poll();
        }
    }
}
