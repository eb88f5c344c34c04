/*
 * A single menu top bar holding a left navigation button, a pool of extra buttons on the right,
 * the profile picture, currency and progression displays, a help notification badge and playback
 * controls. The instance is built on demand from a prefab under the menu camera, registers itself
 * in Awake and is cleared in OnDestroy. Menus call OnBeforeEnterMenu to reset the extra buttons
 * and mark the navigation button for hiding. They then call OnAfterEnterMenu to show a back button
 * or carry out the hide. Update polls login and avatar loading, animates the currency bar and
 * refreshes the help badge while in menus or paused.
 */
using System;
using UnityEngine;

public class TopBar : ClickTarget
{
    [SerializeField]
    private GameObject navigationButton;       // Left side backwards button. Varies between back/home/game

    /// <summary>
    /// Fixed pool of right-hand buttons, handed out in order from index 0; there must be one entry
    /// for each ShowExtraButton call made for a menu.
    /// </summary>
    [SerializeField]
    private ExtraButton[] extraButtons;

    /// <summary>
    /// Number of pool entries in use, which is also the index handed out next; reset to zero in
    /// OnBeforeEnterMenu.
    /// </summary>
    private int nextExtraButton;

    private static TopBar m_instance;

    public enum Icon
    {
        Back,
        MainMenu,
        Replay,
        Options,
        Refresh,
        Help,
        PreviousJam,
        Achievements,
    }

    [Serializable]
    protected class ExtraButton
    {
        public GameObject gameObject;
        public UISprite icon;
        public TurboLabel text;

        /// <summary>
        /// Set only at runtime by ShowExtraButton and cleared on each menu change.
        /// </summary>
        [NonSerialized]
        public Action onClick;
    }

    public GameObject profile;
    public UITexture profilePicture;
    public UISprite navigationButtonIcon;

    // Sliding parts
    public UIRect anchorTopLeft;
    public UIRect anchorTopRight;
    [SerializeField]
    private Transform animationNode;          // The node that is animated when bar slides on or off screen

    // Money and progression
    public TopBarCurrency topBarCurrency;
    public TopBarProgression topBarProgression;

    /// <summary>
    /// True from the start of a slide tween until its finish callback runs.
    /// </summary>
    [NonSerialized]
    public bool isSliding = false;

    /// <summary>
    /// Whether the navigation button is shown or on its way in; it stops the show or hide tween
    /// from being restarted.
    /// </summary>
    private bool isNavigationButtonOn = false;
    /// <summary>
    /// Set when a hide is requested or a menu change begins, and cleared by ShowNavigationButton; a
    /// deferred show gives up while it is set.
    /// </summary>
    private bool willHideNavigationButton = false;

    /// <summary>
    /// Action and icon of the last show request, kept so DeferredShowNavigationButton can replay
    /// that request.
    /// </summary>
    private Action navigationButtonAction = null;
    private Icon navigationButtonIconImage = Icon.Back;

    // Profile
    private TurboNetLoginFlow login;
    /// <summary>
    /// Created in Start, so Update skips polling it before then.
    /// </summary>
    private AvatarManager avatarManager;


    /// <summary>
    /// Off-screen offset of animationNode, 250 units up.
    /// </summary>
    private readonly static Vector3 slideOutside = new Vector3(0, 250);
    private readonly static Vector3 slideInside = new Vector3(0, 0);

    /// <summary>
    /// Resting position of the navigation button, captured in Awake before any tween moves it.
    /// </summary>
    private Vector3 navigationButtonOrigin;

    // Active players
    [SerializeField]
    private GameObject helpNotification;

    [SerializeField]
    private TurboLabel helpNotificationLabel;

    /// <summary>
    /// Last count written to the help badge; the notification sound plays only when the count
    /// differs from it.
    /// </summary>
    private int helpNotificationCount = 0;

    // Playback
    [SerializeField]
    private UICamera topBarCamera;

    [SerializeField]
    private GameObject playbackRoot;

    [SerializeField]
    private Animator playbackAnimator;

    public RacePlaybackBar playbackBar;
    /// <summary>
    /// Exit callback kept from the last ShowPlayback(true).
    /// </summary>
    private Action onClickExitPlayback;

    [SerializeField]
    private Animator premiumAnimator;

    public bool isShowingPlaybackItem
    {
        get
        {
            // Playback counts as showing while its bar is not hidden, which ShowPlayback keeps in
            // step.
            return !playbackBar.isHidden;
        }
    }

    public static TopBar instance
    {
        get
        {
            // Reading instance can create the bar; hasInstance tests for it without that side
            // effect.
            if (m_instance == null)
                EnsureExistence();

            return m_instance;
        }
    }

    public static bool hasInstance
    {
        get
        {
            return (m_instance != null);
        }
    }

    public static void EnsureExistence()
    {
        if (!hasInstance)
        {
            // The prefab asset is activated before cloning, so the clone starts active and its
            // Awake assigns m_instance.
            GameObject prefab = GameResources.LoadPrefab("MenuParts/TopBar") as GameObject;
            prefab.SetActive(true);

            Transform menuCamera = MenuSystem.instance.menuStack.menuCamera.transform;
            m_instance = GameObjectTools.Instantiate<TopBar>(prefab);
            m_instance.gameObject.name = prefab.name;
            // worldPositionStays false keeps the prefab's local position, rotation and scale under
            // the menu camera.
            m_instance.transform.SetParent(menuCamera, false);
            // A new bar starts off screen, so Slide(true) brings it in.
            m_instance.animationNode.localPosition = slideOutside;
        }
    }

    void Awake()
    {
        m_instance = this;
        // Taken first, while the button is still at its authored position.
        navigationButtonOrigin = navigationButton.transform.localPosition;
        navigationButton.SetActive(false);
        RefreshMoney();
        RefreshProgression();
        ShowPlayback(false);

        // Every extra button starts hidden until a menu claims it.
        for (int i = 0; i < extraButtons.Length; i++)
        {
            extraButtons[i].gameObject.SetActive(false);
        }
    }

    void Start()
    {
        avatarManager = new AvatarManager();
        RefreshAvatar();
        RefreshPremiumBadge();
    }

    void ShowPremiumBadge()
    {
        // Badge changes are dropped while the animator is inactive or disabled.
        if (premiumAnimator.isActiveAndEnabled)
        {
            premiumAnimator.SetBool("HasPremium", true);
        }
    }

    void HidePremiumBadge()
    {
        if (premiumAnimator.isActiveAndEnabled)
        {
            premiumAnimator.SetBool("HasPremium", false);
        }
    }

    public void RefreshPremiumBadge()
    {
        if (Premium.hasPremium)
        {
            // Showing the badge waits one second; hiding it is immediate.
            Invoke("ShowPremiumBadge", 1.0f);
        }
        else
        {
            HidePremiumBadge();
        }
    }

    public void RefreshAvatar()
    {
        PublicProfile me = PublicProfile.GetMe();
        avatarManager.GetAvatar(me, delegate (Avatar avatar)
        {
            AvatarManager.SetPicture(avatar.texture, profilePicture);
        });
    }

    public void Slide(bool intoView)
    {
        // Normal slide: a 0.5-second tween after a 0.25-second delay.
        Slide(0.5f, 0.25f, intoView);
    }

    /// <summary>
    /// Quicker slide; with no argument it slides out of view.
    /// </summary>
    public void SlideFast(bool isVisible = false)
    {
        Slide(0.18f, 0.12f, isVisible);
    }

    private void Slide(float tweenDuration, float tweenDelay, bool intoView)
    {
        Vector3 targetPosition = intoView ? slideInside : slideOutside;
        TweenPosition tween = TweenPosition.Begin(animationNode.gameObject, tweenDuration, targetPosition);
        tween.delay = tweenDelay;
        isSliding = true;
        tween.AddOnFinished(delegate
        {
            isSliding = false;
        });
    }

    public void HideNavigationButton()
    {
        // Set even when the button is already off, so a pending deferred show gives up.
        willHideNavigationButton = true;

        if (isNavigationButtonOn)
        {
            // Clicks during the hide animation do nothing.
            navigationButtonAction = null;

            // Make it smash at us with graphics
            TweenScale.Begin(navigationButton, 0.1f, Vector3.one * 0.8f).delay = 0.0f;
            // The button moves up by 200 from the origin captured in Awake, so a hide during a
            // show tween does not change where later shows land.
            Vector3 hiddenPosition = navigationButtonOrigin + new Vector3(0, 200);
            // The move starts after the 0.1-second shrink and ends at 0.35 seconds, before the
            // button is switched off at 0.4.
            TweenPosition tween = TweenPosition.Begin(navigationButton, 0.25f, hiddenPosition);
            tween.delay = 0.1f;

            // Keeps at most one pending disable.
            CancelInvoke("DisableNavigationButton");

            // Disable in a moment
            Invoke("DisableNavigationButton", 0.4f);

            isNavigationButtonOn = false;
        }
    }

    public void ShowNavigationButton(Icon icon, Action onClick)
    {
        // Overrides an earlier hide request and stores icon and action, which a deferred retry
        // reads back.
        willHideNavigationButton = false;
        navigationButtonAction = onClick;
        navigationButtonIconImage = icon;

        // Already on: only the sprite changes, because the new action was stored above.
        if (isNavigationButtonOn)
        {
            // Just change the sprite
            navigationButtonIcon.spriteName = GetIconSpriteName(icon);
            navigationButtonIcon.MakePixelPerfect();
            return;
        }

        TweenPosition tweenPosition = navigationButton.GetComponent<TweenPosition>();
        TweenScale tweenScale = navigationButton.GetComponent<TweenScale>();

        if (tweenPosition != null && tweenScale != null)
        {
            // While either tween is still running, for example during the 0.4-second hide, the
            // request is retried every 0.1 seconds until both are idle.
            bool isAnimating = tweenPosition.isActiveAndEnabled || tweenScale.isActiveAndEnabled;

            if (isAnimating)
            {
                // give it some time to complete
                Invoke("DeferredShowNavigationButton", 0.1f);
                return;
            }
        }

        // Stops a pending disable from a recent hide, which would otherwise switch the button off
        // just after it appeared.
        CancelInvoke("DisableNavigationButton");
        navigationButtonIcon.spriteName = GetIconSpriteName(icon);
        navigationButtonIcon.MakePixelPerfect();
        navigationButton.SetActive(true);
        // Drops in from 200 above its origin over 0.25 seconds, then scales back from the hide's
        // 0.8 to full size once it has landed.
        navigationButton.transform.localPosition = navigationButtonOrigin + new Vector3(0, 200);
        tweenPosition = TweenPosition.Begin(navigationButton, 0.25f, navigationButtonOrigin);
        tweenPosition.delay = 0.0f;
        tweenScale = TweenScale.Begin(navigationButton, 0.1f, Vector3.one);
        tweenScale.delay = 0.25f;
        isNavigationButtonOn = true;
    }

    public void OnBeforeEnterMenu(Menu menu)
    {
        // The navigation button hides after this menu change unless OnAfterEnterMenu shows a back
        // button.
        willHideNavigationButton = true;

        // Reset the right buttons
        for (int i = 0; i < nextExtraButton; i++)
        {
            extraButtons[i].gameObject.SetActive(false);
            extraButtons[i].onClick = null;
        }

        nextExtraButton = 0;

        // Check if we need an options button
        bool showOptions = !GameSystem.hasInstance;

        if (menu is PauseMenu)
        {
            showOptions = true;
        }
        else if (menu is OptionsMenu)
        {
            showOptions = false;
        }

        // Help is claimed first, so it always takes pool entry 0, and Options, when shown, takes
        // entry 1.
        ShowExtraButton(Icon.Help, ShowContextBasedFAQ);

        HelpshiftInterface hs = MonoSingleton<HelpshiftInterface>.instance;
        // The badge appears when notifications are pending; Update keeps it current afterwards.
        bool notificationActive = hs.notificationCount > 0;
        helpNotification.SetActive(notificationActive);

        if (showOptions)
        {
            ShowExtraButton(Icon.Options, OnClickOptionsButton);
        }
    }

    void ShowContextBasedFAQ()
    {
        // The race scene gets one FAQ section; elsewhere the choice follows the type of the menu
        // on top of the stack, with the full FAQ list as the fallback.
        if (Scenes.IsCurrentScene(Scenes.gameScene))
        {
            MonoSingleton<HelpshiftInterface>.instance.ShowFAQSection("13");
        }
        else
        {
            Menu topMenu = MonoSingleton<MenuSystem>.instance.menuStack.Peek();
            if (topMenu is TimeAttackMenu)
            {
                MonoSingleton<HelpshiftInterface>.instance.ShowSingleFAQ("67");
            }
            else if (topMenu is JamMenu)
            {
                MonoSingleton<HelpshiftInterface>.instance.ShowSingleFAQ("78");
            }
            else if (topMenu is BikeShopMenu || topMenu is RiderShopMenu)
            {
                MonoSingleton<HelpshiftInterface>.instance.ShowFAQSection("14");
            }
            else if (topMenu is AchievementsMenu)
            {
                MonoSingleton<HelpshiftInterface>.instance.ShowFAQSection("12");
            }
            else
            {
                MonoSingleton<HelpshiftInterface>.instance.ShowFAQs();
            }
        }
    }

    public void OnAfterEnterMenu(Menu menu)
    {
        // Menus that ask for a back button get one wired to their OnClickBack; otherwise the hide
        // marked in OnBeforeEnterMenu is carried out.
        if (menu.addBackButton)
        {
            ShowNavigationButton(Icon.Back, menu.OnClickBack);
        }
        else if (willHideNavigationButton)
        {
            HideNavigationButton();
        }
    }

    public void ShowExtraButton(Icon icon, Action onClick)
    {
        ExtraButton extraButton = ShowExtraButton(onClick);

        if (extraButton != null)
        {
            string spriteName = GetIconSpriteName(icon);
            extraButton.text.gameObject.SetActive(false);
            extraButton.icon.gameObject.SetActive(true);
            extraButton.icon.spriteName = spriteName;
            // Free mode lets MakePixelPerfect apply the sprite's native size; the height-based
            // mode and a height of 42 then give every icon the same height.
            extraButton.icon.keepAspectRatio = UIWidget.AspectRatioSource.Free;
            extraButton.icon.MakePixelPerfect();
            extraButton.icon.keepAspectRatio = UIWidget.AspectRatioSource.BasedOnHeight;
            extraButton.icon.height = 42;
        }
    }

    public void ShowExtraButton(string text, Action onClick)
    {
        ExtraButton extraButton = ShowExtraButton(onClick);

        if (extraButton != null)
        {
            extraButton.icon.gameObject.SetActive(false);
            extraButton.text.gameObject.SetActive(true);
            extraButton.text.text = text;
        }
    }

    ExtraButton ShowExtraButton(Action onClick)
    {
        // When every entry is taken, the error is logged and null returned, so callers skip
        // configuring a button.
        if (nextExtraButton == extraButtons.Length)
        {
            Debug.LogError("Not enough top bar extra buttons");
            return null;
        }

        ExtraButton extraButton = extraButtons[nextExtraButton];
        extraButton.gameObject.SetActive(true);
        extraButton.onClick = onClick;
        ++nextExtraButton;

        return extraButton;
    }

    void OnClickExtraButton(MenuButton.ClickEvent click)
    {
        // The click argument is a one-based index: "1" selects extraButtons[0]; int.Parse throws
        // on a non-numeric argument.
        int buttonIndex = int.Parse(click.arguments[0]);
        Action onClick = extraButtons[buttonIndex - 1].onClick;

        if (onClick != null)
        {
            onClick();
        }
    }

    string GetIconSpriteName(Icon icon)
    {
        switch (icon)
        {
            case Icon.Back:
                return "icon_back";

            case Icon.MainMenu:
                return "icon_home";

            case Icon.Replay:
                return "icon_replay";

            case Icon.Options:
                return "icon_options";

            case Icon.Refresh:
                return "icon_refresh";

            case Icon.PreviousJam:
                return "icon_previous_jam";

            case Icon.Help:
                return "icon_help";

            case Icon.Achievements:
                return "icon_achievements";
        }

        // Any value the switch does not list falls back to the back icon.
        return "icon_back";
    }

    void DeferredShowNavigationButton()
    {
        // A hide requested in the meantime wins over the pending show.
        if (willHideNavigationButton)
        {
            return;
        }

        ShowNavigationButton(navigationButtonIconImage, navigationButtonAction);
    }

    void DisableNavigationButton()
    {
        navigationButton.SetActive(false);
    }

    public void RefreshMoney(bool instant = true)
    {
        Wallet wallet = Wallet.instance;

        // Instant sets both the shown and the target amounts, so no count animation runs;
        // otherwise only the targets move and UpdateCurrencyBar counts toward them each frame.
        if (instant)
        {
            topBarCurrency.SetWalletCurrency();
        }
        else
        {
            topBarCurrency.UpdateBalance(Currency.Gold, wallet.GetBalance(Currency.Gold));
            topBarCurrency.UpdateBalance(Currency.Cash, wallet.GetBalance(Currency.Cash));
            topBarCurrency.UpdateRockets(VirtualItemList.instance.rockets.amount);
        }

        RefreshCurrencyActiveState();
    }

    public void RefreshCurrencyActiveState()
    {
        Wallet wallet = Wallet.instance;
        // The currency bar hides only when shops are hidden and the player holds neither currency
        // nor rockets.
        bool showCurrencyBar = !GameProgress.instance.areShopsHidden
            || wallet.hasCurrency
            || wallet.hasRockets;

        topBarCurrency.gameObject.SetActive(showCurrencyBar);
    }

    public void RefreshProgression()
    {
        topBarProgression.ShowProgression(PublicProfile.GetMe().progression);
    }

    public void ShowCantAffordItem(VirtualItems.VirtualItem item, Action onComplete = null)
    {
        ShowCantAffordItem(item.price, onComplete);
    }

    public void ShowCantAffordItem(Money cost, Action onComplete = null)
    {
        PopupSystem popupSystem = PopupSystem.instance;
        NotEnoughCurrencyPopup popup = popupSystem.CreatePopup<NotEnoughCurrencyPopup>("NotEnoughCurrencyPopup");
        popup.Init(cost, onComplete);
        popupSystem.Push(popup);
    }

    void OnClickNavigationButton()
    {
        if (navigationButtonAction != null)
        {
            navigationButtonAction();
        }
    }

    void OnClickOptionsButton()
    {
        MenuSystem menuSystem = MenuSystem.instance;
        var menu = menuSystem.CreateMenu<OptionsMenu>();
        menuSystem.Push(menu);
    }

    void OnClickProfile()
    {
        // Clicks are ignored while the progression bar animates.
        if (topBarProgression.isAnimating)
        {
            return;
        }

        Login();
    }

    public void Login(Action onLoginComplete = null)
    {
        TurboNet turboNet = TurboNet.instance;

        // A signed-in player gets the profile at once; otherwise a login flow is created and then
        // polled from Update.
        if (turboNet.IsAuthenticated())
        {
            PlayerProfilePopup.Show(PublicProfile.GetMe().userId);
        }
        else
        {
            // All three callbacks clear login, which ends the polling; only the first also opens
            // the profile and runs onLoginComplete.
            login = new TurboNetLoginFlow(gameObject, "top-bar", delegate
            {
                login = null;
                PlayerProfilePopup.Show(PublicProfile.GetMe().userId);

                if (onLoginComplete != null)
                {
                    onLoginComplete();
                }
            },

            delegate
            {
                login = null;
            },

            delegate
            {
                login = null;
            });

            login.Start();
        }
    }

    void OnClickStore()
    {
        // If we're in the race screen, show a don't leave popup
        if (Scenes.IsCurrentScene("GameScene"))
        {
            // Only a "Yes" answer leaves the race for the bike shop; any other answer keeps the
            // player in the race.
            Alert.Show(Language.GetTranslatedText("ALERT_LEAVE_RACE_CAPTION"),
                        Language.GetTranslatedText("ALERT_LEAVE_RACE_MESSAGE"), Alert.Type.YesNo,
                        delegate (MessagePopup popup, string action)
            {
                if (action == "Yes")
                {
                    EndScreenTools.ExitToMenu<BikeShopMenu>("BikeShop");
                }
            });
        }
        else
        {
            MenuSystem.instance.Push("BikeShop");
        }
    }

    void OnClickGetGold()
    {
        ShowGetGold();
    }

    void OnClickGetCash()
    {
        ShowGetCash();
    }

    void OnClickBuyRockets()
    {
        PopupSystem popupSystem = PopupSystem.instance;
        BuyRocketsPopup popup = popupSystem.CreatePopup<BuyRocketsPopup>("BuyRocketsPopup");
        popup.Init();
        popupSystem.Push(popup);
    }

    public void ShowGetGold()
    {
        // When purchases failed to initialize, an alert appears instead of the gold popup.
        if (Purchases.instance.hasFailedToInitialize)
        {
            Alert.Show(Language.GetTranslatedText("POPUP_GETGOLD_NOT_INITIALIZED"), Alert.Type.Ok);
        }
        else
        {
            PopupSystem popupSystem = PopupSystem.instance;
            GetGoldPopup popup = CreateGetGoldPopup();
            popupSystem.Push(popup);
        }
    }

    public void ShowGetCash()
    {
        PopupSystem popupSystem = PopupSystem.instance;
        GetCashPopup popup = CreateGetCashPopup();
        popupSystem.Push(popup);
    }

    public GetGoldPopup CreateGetGoldPopup()
    {
        // Update the UI gold package AB test
        RealMoneyItems.UpdateGoldPackABTest();

        PopupSystem popupSystem = PopupSystem.instance;
        GetGoldPopup popup = PopupSystem.instance.CreatePopup<GetGoldPopup>("GetGoldPopup");
        popup.Init();
        return popup;
    }

    public GetCashPopup CreateGetCashPopup()
    {
        PopupSystem popupSystem = PopupSystem.instance;
        GetCashPopup popup = PopupSystem.instance.CreatePopup<GetCashPopup>("GetCashPopup");
        popup.Init();
        return popup;
    }

    public void ShowPlayback(bool show, Action onClickExit = null)
    {
        // The exit callback is replaced only when showing; hiding leaves the previous one in
        // place.
        if (show)
        {
            onClickExitPlayback = onClickExit;
            VideoRecorder.instance.UpdateSettings();
            GameSoundManager.instance.FadeMusicVolume(0, 1);
        }

        playbackRoot.SetActive(show);

        // The animator flag is set only once the animator is initialized, while
        // playbackBar.isHidden is updated either way.
        if (playbackAnimator.isInitialized)
        {
            playbackAnimator.SetBool("Active", show);
        }

        playbackBar.isHidden = !show;
    }

    public void OnClickExitPlayback()
    {
        if (onClickExitPlayback != null)
        {
            onClickExitPlayback();
        }
    }

    public void OnClickResetPlayback()
    {
        if (GameSystem.hasInstance)
        {
            GameSystem gameSystem = GameSystem.instance;

            // The restart happens only while a race replay is running.
            if (gameSystem.isReplayingRace)
            {
                gameSystem.ReplayRace();
            }
        }
    }

    public void UpdateInputEnabledState()
    {
        // The top bar camera, and with it input to the bar, is off while any popup, activity popup
        // or blocking input is up.
        bool inputEnabled = !PopupSystem.instance.IsActive() && !ActivityPopup.IsActive() && !MasterInput.popupBlocksAllInput;
        topBarCamera.enabled = inputEnabled;
    }

    void Update()
    {
        // Login and avatar loading advance only through these per-frame polls.
        if (login != null)
            login.Poll();

        if (avatarManager != null)
            avatarManager.Poll();

        // Runs every frame, in races as well as menus.
        topBarCurrency.UpdateCurrencyBar();

        // Only show help notifications while in the menus or paused
        bool showHelpNotification = !GameSystem.hasInstance || GameSystem.instance.isPaused;
        if (showHelpNotification)
        {
            HelpshiftInterface hs = MonoSingleton<HelpshiftInterface>.instance;
            bool notificationActive = !(hs.notificationCount == 0);
            helpNotification.SetActive(notificationActive);

            // The sound plays only when the count changes to a new non-zero value; a count of 0
            // leaves the cached value in place, so counts of 2, 0, 2 play it only the first time.
            if (notificationActive && helpNotificationCount != hs.notificationCount)
            {
                helpNotificationCount = hs.notificationCount;
                helpNotificationLabel.text = helpNotificationCount.ToString();
                GameSoundManager.instance.PlayNotification();
            }

            hs.PollNotifications();

            // Refresh the premium badge state
            int secondsSinceStart = (int)Time.realtimeSinceStartup;
            // True for every frame within each fifth whole second (0, 5, 10 and so on), so the
            // badge is refreshed many times during those seconds.
            if (secondsSinceStart % 5 == 0)
            {
                RefreshPremiumBadge();
            }
        }
    }

    void OnDestroy()
    {
        // Clearing the static makes hasInstance read false and lets instance build a new bar.
        m_instance = null;
    }
}
