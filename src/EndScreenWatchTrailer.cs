/*
 * Drives the end-screen button that offers a rewarded video for cash and XP. UpdateVideoButton,
 * rerun about once a second from Update, shows either the rewards on the watch label or a wait
 * label with a no-video message or the time left. A click plays a video through AdManager. On
 * success, OnRewardedVideoSuccess counts the view, starts a cooldown when the per-period limit is
 * reached, grants XP and cash with top bar animations, and sends analytics events.
 */
using UnityEngine;

public class EndScreenWatchTrailer : ClickTarget
{
    /// <summary>
    /// Once set, UpdateVideoButton returns early, so the button keeps the state it had right after
    /// the reward.
    /// </summary>
    private bool didGetReward;

	[SerializeField]
	private UIButton button;
	[SerializeField]
	private TurboLabel watchLabel;
	[SerializeField]
	private TurboLabel waitLabel;
    [SerializeField]
    private UIWidget cashOriginWidget;

	private System.DateTime lastVideoTime;
	private float videoUpdateTime;

    private int xpReward;
    private int cashReward;

	public bool didStartVideo { get; private set; }

	/// <summary>
	/// Blocks repeat clicks while a video request is pending; failure, no ads and success each turn
	/// it back on.
	/// </summary>
	private bool isVideoButtonEnabled = true;

	void Start()
	{
		lastVideoTime = GamePrefs.lastXpVideoTime;
        xpReward = WatchVideoRewards.endscreenXpReward;
        cashReward = WatchVideoRewards.endscreenCashReward;
        UpdateVideoButton();
	}

    void OnClickWatchTrailer(MenuButton.ClickEvent click)
    {
        if (!isVideoButtonEnabled)
            return;
        isVideoButtonEnabled = false;

        AdManager adManager = AdManager.instance;

        if (adManager.hasRewardedVideo)
        {
            adManager.ShowRewardedVideo("end_race_watch_trailer", (success) =>
            {
                if (success)
                {
                    OnRewardedVideoSuccess();
                }
                else
                {
                    // Answering Yes reruns this handler with the same click, so the user can try
                    // the video again.
                    isVideoButtonEnabled = true;

                    Alert.Show(Language.GetTranslatedText("ALERT_WATCH_ENTIRE_VIDEO"), Alert.Type.YesNo, (popup, action) =>
                    {
                        if (action == "Yes")
                        {
                            OnClickWatchTrailer(click);
                        }
                    });
                }
            });
        }
        else
        {
            Alert.Show(Language.GetTranslatedText("ALERT_NO_AVAILABLE_ADS"), Alert.Type.Ok, null);
            isVideoButtonEnabled = true;
        }

		didStartVideo = true;
	}

	private void OnRewardedVideoSuccess()
	{
        isVideoButtonEnabled = true;

		// Below GameABTests.endRaceVideosMax the view count is stored and the button is disabled,
		// showing the reward text. Reaching the limit resets the count and starts the cooldown
		// from now; e.g. with a max of 3, views one and two disable the button and the third
		// starts the wait.
		int numVideosWatched = GamePrefs.numXpVideosWatched + 1;
		if (numVideosWatched < GameABTests.endRaceVideosMax)
		{
			GamePrefs.numXpVideosWatched = numVideosWatched;
			waitLabel.text = watchLabel.text;
			button.isEnabled = false;
			watchLabel.gameObject.SetActive(false);
			waitLabel.gameObject.SetActive(true);
		}
		else
		{
			GamePrefs.lastXpVideoTime = lastVideoTime = System.DateTime.UtcNow;
			GamePrefs.numXpVideosWatched = 0;
			UpdateVideoButton();
		}
		GamePrefs.Save();

		PublicProfile me = PublicProfile.GetMe();
		Progression.ProgressionResult progressionResult = me.progression.AddExperience(xpReward, true);
		me.Save();
        if (TopBar.hasInstance)
        {
            TopBarProgression progression = TopBar.instance.topBarProgression;
            progression.AnimateProgression(progressionResult, null);
        }


        // The cash animation and sounds need the wallet to accept the cash and the top bar's cash
        // animation to be active; above 10 cash the big sound plays.
        if (Wallet.instance.GiveCurrencies("Watched rewarded video", new Money(cashReward)))
        {
            if (TopBar.hasInstance)
            {
                TopBar topBar = TopBar.instance;
                if (topBar.topBarCurrency.cashRewardAnimation.isActiveAndEnabled)
                {
                    topBar.topBarCurrency.cashRewardAnimation.Animate(cashReward, cashOriginWidget, delegate
                    {
                        topBar.RefreshMoney();
                        GameSoundManager.instance.PlayMenuCashRewardComplete();
                    });

                    if (cashReward > 10) GameSoundManager.instance.PlayMenuCashRewardBig();
                    else GameSoundManager.instance.PlayMenuCashRewardSmall();
                }
            }
        }

        didGetReward = true;

        // The analytics location is jam for both jam modes, or timeAttack. Other modes use the
        // last played division's id, or careerCompleted when there is no current career item.
        string location = "unknown";
        if (GameSystem.hasInstance)
        {
            switch (GameSystem.instance.gameMode)
            {
                case GameSystem.GameMode.Jam:
                case GameSystem.GameMode.GumblerJam:    location = "jam";            break;
                case GameSystem.GameMode.ReplayAttack:  location = "timeAttack";    break;
                default:
                    if (MainMenuItemList.instance.GetCurrentCareerItem() == null)
                    {
                        location = "careerCompleted";
                    }
                    else
                    {
                        Division division = Divisions.instance.lastPlayedDivision;
                        location = division.id;
                    }
                break;
            }
        }

        Analytics.instance.SendAdEvent("rewarded", "location", "endScreenTrailer");
        Analytics.instance.SendAdEvent("rewarded", "endScreenTrailer", location);
    }

	private void Update()
	{
		if (Time.realtimeSinceStartup > videoUpdateTime)
			UpdateVideoButton();
	}

	/// <summary>
	/// Returns the wait left: the configured hours minus the time since the last video, zero or
	/// negative once a video is allowed. A last time in the future counts as now, so the wait is at
	/// most the full period; e.g. with 4 hours and a video 1 hour ago, 3 hours remain.
	/// </summary>
	public static System.TimeSpan CalcTimeUtilNextVideo(System.DateTime lastVideoTime)
	{
		System.DateTime now = System.DateTime.UtcNow;
		if (now < lastVideoTime)
			lastVideoTime = now;
		System.TimeSpan timeSince = now - lastVideoTime;
		System.TimeSpan waitTime = new System.TimeSpan(GameABTests.endRaceVideoHours, 0, 0);
		System.TimeSpan delta = waitTime - timeSince;
		return delta;
	}

	private void UpdateVideoButton()
	{
        if (didGetReward)
            return;

		System.TimeSpan delta = CalcTimeUtilNextVideo(lastVideoTime);
		bool canShowVideo = delta.Ticks <= 0;

		if (!GameABTests.endRaceVideoEnabled)
		{
			waitLabel.text = Language.GetTranslatedText("MENU_ENDSCREEN_WATCHTRAILER_NOTRAILER");
			canShowVideo = false;
		}
		else if (canShowVideo)
		{
            if (AdManager.instance.hasRewardedVideo)
            {
                watchLabel.text = "+" + cashReward + "<sprite name=\"cash\">";
                if (xpReward > 0)
                    watchLabel.text += "\n+" + xpReward + "xp";
            }
            else
            {
                waitLabel.text = Language.GetTranslatedText("MENU_ENDSCREEN_WATCHTRAILER_NOTRAILER");
                canShowVideo = false;
            }
		}
		else
		{
			string timeStr = TimeUtil.GetLocalizedDaysHoursMinutes(delta);
			waitLabel.text = Language.GetTranslatedText("MENU_ENDSCREEN_WATCHTRAILER_NEXTTRAILER", timeStr);
		}

		button.isEnabled = canShowVideo;
		watchLabel.gameObject.SetActive(canShowVideo);
		waitLabel.gameObject.SetActive(!canShowVideo);

		// Real time since startup ignores time scale, so the countdown refreshes each second even
		// while the game is paused.
		videoUpdateTime = Time.realtimeSinceStartup + 1;
	}
}
