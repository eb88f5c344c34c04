/*
 * Shows a popup that offers cash in two ways: watching a rewarded video, or exchanging gold for
 * the first cash pack. Init must run first, because it fills the labels, reads the stored
 * last-video time and sets the video button's state. After that, Update refreshes the button about
 * once per real-time second. A successful video advances a persisted watch counter, starts a
 * cooldown once the counter reaches the limit, then grants the cash and animates it into the top
 * bar.
 */
using UnityEngine;

public class GetCashPopup : Popup
{
    [SerializeField]
    private UIButton videoCashButton;
    [SerializeField]
    private TurboLabel videoCashButtonLabel;
    [SerializeField]
    private TurboLabel videoCashAmountLabel;
    [SerializeField]
    private TurboLabel exchangeCashPriceLabel;
    [SerializeField]
    private TurboLabel exchangeCashAmountLabel;
    [SerializeField]
    private UIWidget videoCashOriginWidget;
    [SerializeField]
    private UIWidget exchangeCashOriginWidget;

    /// <summary>
    /// Cached copy of the persisted cooldown start, which is kept in step with GamePrefs when a
    /// cooldown begins.
    /// </summary>
    private System.DateTime lastVideoTime;
    /// <summary>
    /// Real-time timestamp after which Update refreshes the video button again.
    /// </summary>
    private float videoUpdateTime;

    /// <summary>
    /// Set as soon as a video is attempted, and used by OnClickBack to skip the exit ad.
    /// </summary>
    private bool didStartVideo;

    private int cashReward;

    [SerializeField] private MenuButton videoCashMenuButton;

    public void Init()
    {
        this.cashReward = WatchVideoRewards.cashPopupReward;
        this.videoCashAmountLabel.text = this.cashReward.ToString();

        VirtualItems.VirtualCashPackItem cashPack = MonoSingleton<VirtualItemList>.instance.cashPacks[0];
        cashPack.UpdateABTestPrice();
        this.exchangeCashAmountLabel.text = cashPack.cashInPackage.ToString();
        this.exchangeCashPriceLabel.text = cashPack.price.goldAmount.ToString();

        this.lastVideoTime = GamePrefs.lastCashVideoTime;

        this.UpdateVideoButton();
    }

    public override void OnEnter()
    {
        base.OnEnter();

        MonoSingleton<Analytics>.instance.TrackSwrveEvent("popup.get_cash.enter");
    }

    protected override void Update()
    {
        base.Update();

        // Throttles the label and countdown refresh to roughly one per second instead of every
        // frame.
        if (Time.realtimeSinceStartup > this.videoUpdateTime)
            this.UpdateVideoButton();
    }

    /// <summary>
    /// Returns the cooldown length minus the time since the last video, so zero or negative means a
    /// video is allowed. For example, with 4 cooldown hours and a video 1.5 hours ago it returns
    /// 2.5 hours. A last-video time in the future is clamped to now, which gives the full cooldown.
    /// </summary>
    public static System.TimeSpan CalcTimeUtilNextVideo(System.DateTime lastVideoTime)
    {
        System.DateTime currentTime = System.DateTime.UtcNow;
        // Защита от перевода часов для бесконечной монеты
        if (currentTime < lastVideoTime)
        {
            lastVideoTime = currentTime;
        }

        System.TimeSpan timeFromLastVideo = currentTime - lastVideoTime;
        System.TimeSpan timeBetweenVideo = new System.TimeSpan(GameABTests.cashVideoHours, 0, 0);
        System.TimeSpan ret = timeBetweenVideo - timeFromLastVideo;
        return ret;
    }

    private void UpdateVideoButton()
    {
        System.TimeSpan timeLeft = CalcTimeUtilNextVideo (this.lastVideoTime);

        // The button becomes enabled only when the cooldown has run out, the feature is switched
        // on and an ad is loaded. Each failing branch below clears this flag.
        bool canShowVideo = (timeLeft.Ticks <= 0);
        if (!GameABTests.cashVideoEnabled)
        {
            this.videoCashButtonLabel.text = Language.GetTranslatedText("POPUP_GETCASH_NOTRAILER");
            canShowVideo = false;
        }
        else if (canShowVideo)
        {
			AdManager adManager = MonoSingleton<AdManager>.instance;
            if (adManager.hasRewardedVideo)
            {
                this.videoCashButtonLabel.text = Language.GetTranslatedText("POPUP_GETCASH_WATCHTRAILER");
            }
            else
            {
                this.videoCashButtonLabel.text = Language.GetTranslatedText("POPUP_GETCASH_NOTRAILER");
                canShowVideo = false;
            }
        }
        else
        {
            string nextVideoTime = TimeUtil.GetLocalizedDaysHoursMinutes(timeLeft, string.Empty);
            // While the cooldown runs, the label shows the remaining time as a countdown.
            this.videoCashButtonLabel.text = Language.GetTranslatedText("POPUP_GETCASH_NEXTTRAILER", nextVideoTime);
        }

        this.videoCashButton.isEnabled = canShowVideo;
        // Schedules the next refresh that Update will check.
        this.videoUpdateTime = Time.realtimeSinceStartup + 1.0f;
    }

    private void OnClickExchange(MenuButton.ClickEvent click)
    {
        // The pack index comes from the button's first argument, and int.Parse throws if that
        // argument is not numeric.
        int packIndex = int.Parse(click.arguments[0]);
        VirtualItems.VirtualCashPackItem cashPack = MonoSingleton<VirtualItemList>.instance.cashPacks[packIndex];

        // If the purchase fails, this popup is closed and the top bar's can't-afford message is
        // shown.
        if (!cashPack.Purchase(true))
        {
            MonoSingleton<PopupSystem>.instance.Pop(null);
            TopBar.instance.ShowCantAffordItem(cashPack);
        }
        else if (TopBar.hasInstance)
        {
            // The gold balance is shown right away, while the cash total is only refreshed when
            // the flying-cash animation finishes.
            TopBar.instance.topBarCurrency.ShowBalance(Currency.Gold, MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold));
            TopBar.instance.topBarCurrency.cashRewardAnimation.Animate(cashPack.cashInPackage, this.exchangeCashOriginWidget, () => {
                TopBar.instance.RefreshMoney(true);
                MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardComplete();
            });

            // The sound is chosen by amount: anything above 10 plays the big sound, so exactly 10
            // plays the small one.
            if (cashPack.cashInPackage > 10)
                MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardBig();
            else
                MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardSmall();
        }
    }

    private void OnClickWatchVideo(MenuButton.ClickEvent click)
    {
        // Disables the menu button before showing the ad so a second tap cannot start another
        // video. Each path below that does not grant a reward turns it back on.
        this.SetVideoCashButtonEnabled(false);

		AdManager adManager = MonoSingleton<AdManager>.instance;
        if (adManager.hasRewardedVideo)
        {
            adManager.ShowRewardedVideo("get_cash", success => {
                if (success)
                {
                    this.OnRewardedVideoSuccess();
                }
                else
                {
                    Alert.Show(Language.GetTranslatedText("ALERT_WATCH_ENTIRE_VIDEO"), Alert.Type.YesNo, (popup, action) => {
                        // Choosing "Yes" retries by calling this method again with the same click.
                        // Any other answer just re-enables the button.
                        if (action == "Yes")
                            this.OnClickWatchVideo(click);
                        else
                            this.SetVideoCashButtonEnabled(true);
                    });
                }
            });
        }
        else
        {
            Alert.Show(Language.GetTranslatedText("ALERT_NO_AVAILABLE_ADS"), Alert.Type.Ok, null);
            this.SetVideoCashButtonEnabled(true);
        }

        // Set even when no ad was available, so leaving after any attempt never shows the exit ad.
        this.didStartVideo = true;
    }

    private void OnRewardedVideoSuccess()
    {
        this.SetVideoCashButtonEnabled(true);

        // The counter only starts a cooldown when it reaches the limit. With a limit of 3, the
        // first two videos store 1 and 2. The third gives 3, which is not below 3, so the cooldown
        // starts and the counter resets to 0.
        int numVideosWatched = GamePrefs.numCashVideosWatched + 1;
        if (numVideosWatched < GameABTests.cashVideosMax)
        {
            GamePrefs.numCashVideosWatched = numVideosWatched;
        }
        else
        {
            // Updating the cached field as well lets the UpdateVideoButton call below see the new
            // cooldown at once.
            GamePrefs.lastCashVideoTime = this.lastVideoTime = System.DateTime.UtcNow;
            GamePrefs.numCashVideosWatched = 0;
        }

        // The progress is saved before the currency is granted.
        GamePrefs.Save();

        if (MonoSingleton<Wallet>.instance.GiveCurrencies("Watched rewarded video", new Money(this.cashReward, 0), true))
        {
            // The animation and sound only play when the grant succeeded and a top bar exists.
            if (TopBar.hasInstance)
            {
                TopBar.instance.topBarCurrency.cashRewardAnimation.Animate(this.cashReward, this.videoCashOriginWidget, () => {
                    TopBar.instance.RefreshMoney(true);
                    MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardComplete();
                });

                if (this.cashReward > 10)
                    MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardBig();
                else
                    MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardSmall();
            }
        }

        this.UpdateVideoButton();

        MonoSingleton<Analytics>.instance.SendAdEvent("rewarded", "location", "getCashPopup");
    }

    public override void OnClickBack()
    {
        base.OnClickBack();

        if (!this.didStartVideo)
            MonoSingleton<AdManager>.instance.ShowAd("exit_shop", null);
    }

    /// <summary>
    /// Toggles the MenuButton component, not the UIButton's isEnabled, and does nothing when no
    /// menu button is assigned.
    /// </summary>
    private void SetVideoCashButtonEnabled( bool enabled )
    {
        if( videoCashMenuButton != null ) {
            videoCashMenuButton.enabled = enabled;
        }
    }
}
