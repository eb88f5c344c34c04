/*
 * Runs the menu shown after a race: it reports the result, the personal best, the world and friend
 * ranks, the rewards, and the buttons to retry, continue or watch the replay. Init must run first,
 * because it creates myScore; it reads the local best time, starts a remote best-time request and
 * prepares the share screenshot. UpdateScores then sorts the player and the opponents by time,
 * picks the heading texts, and fills the scrollable list of screens with the results, jam or boss
 * screen. Start launches the rank lookups, and Update polls those requests and the best-time
 * client each frame, and blinks an improved record. The reward animations and the playback mode
 * switch the button and top-bar state through ShowButtons, HideButtons and ShowPlaybackControls.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Drasania.Net;

public class EndScreenMenu : Menu
{
    /// <summary>
    /// One result row. Rows sort by time in ascending order, so the fastest comes first; for
    /// example 52.3 against 55.1 gives -1. A null argument counts as smaller. Both rows must have a
    /// time value when they are compared.
    /// </summary>
    public class Score : IComparable
    {
        /// <summary>
        /// Finish time. The player's row holds -1 from Init until UpdateScores stores the real
        /// time.
        /// </summary>
        public System.Nullable<float> time;
        /// <summary>
        /// Personal best, set only on the player's own row.
        /// </summary>
        public System.Nullable<float> timeRecord;
        public string            name;
        public Profile profile;

        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            Score otherScore = obj as Score;

            return time.Value.CompareTo(otherScore.time.Value);
        }
    }

    [SerializeField] private ShopScrollDots       scrollDots;
    [SerializeField] private UIButton continueButton;
    [SerializeField] private UIButton retryButton;
    [SerializeField] private TurboLabel  stateLabel;
    [SerializeField] private UIGrid      screenGrid;
    [SerializeField] private UIScrollView scrollView;
    [SerializeField] private Animator    transitionAnimator;
    [SerializeField] private GameObject  menuRoot;
    [SerializeField] private GameObject  jamMissionCompleteLabel;
    [SerializeField] private RewardScreen rewardScreen;
    [SerializeField] private ResultScreen resultScreen;
    [SerializeField] private JamEndScreen jamEndScreen;
    [SerializeField] private BossScreen   bossScreen;
    [SerializeField] private GameObject   bottomLeft;
    [SerializeField] private GameObject   bottomRight;
    [SerializeField] private UIGrid       statsGrid;
    [SerializeField] private Animator     globalStatsAnimator;
    [SerializeField] private TurboLabel   globalStatsLabel;
    [SerializeField] private Animator     friendsStatsAnimator;
    [SerializeField] private TurboLabel   friendsStatsLabel;
    [SerializeField] private Animator     timeStatsAnimator;
    [SerializeField] private TurboLabel   timeStatsLabel;
    [SerializeField] private GameObject   watchTrailer;
    [SerializeField] private GameObject   shareReplay;
    /// <summary>
    /// Local y of the share-replay button when the trailer button is visible; the next field is
    /// used when it is hidden.
    /// </summary>
    [SerializeField] private float        shareReplayStandardY;
    [SerializeField] private float        shareReplayNoTrailerY;
    public  UITexture                     shareTexture;

    /// <summary>
    /// Index of the screen last entered from OnScrollChanged. It starts at -1, so the first scroll
    /// event always enters a screen.
    /// </summary>
    int                                   previousScreen = -1;
    /// <summary>
    /// Null while neither the local scores nor the remote request have supplied a best time.
    /// </summary>
    private System.Nullable<float>        bestPlayerTime = null;
    /// <summary>
    /// Set to 2.5 when the record improves; Update counts it down and blinks the improvement text
    /// while it is positive.
    /// </summary>
    float                                 newRecordBlinkCountDown = 0.0f;
    /// <summary>
    /// Length of one blink cycle; the text is visible during the first half of each cycle.
    /// </summary>
    readonly float                        newRecordPeriodTime = 0.4f;
    string                                bestTimeText = " ";
    /// <summary>
    /// Read by SetupRewards, so it must be assigned before UpdateScores runs.
    /// </summary>
    public Quests.JamQuest                jamQuest = null;
    /// <summary>
    /// The player's row as found in the sorted scores. It is passed to the jam screen and is null
    /// when the search misses.
    /// </summary>
    Score                                 playerScore = null;
    /// <summary>
    /// Set to true by any drag or button press; from then on AutoScrollToNext and the auto-scroll
    /// callbacks do nothing.
    /// </summary>
    bool                                  userHasScrolled = false;
    bool                                  isUIHidden;             // is the playback text enabled
    Vector3                               scrollViewStartPos;
    /// <summary>
    /// The screens in scroll order. OnScrollChanged maps the scroll position onto this list by
    /// index.
    /// </summary>
    List<IEndscreen>                      screens = new List<IEndscreen>();

    List<Score>                           scores;
    Score                                 myScore = null;

    /// <summary>
    /// Created only when none exists and the user is authenticated. Update polls it while it is not
    /// null, and the best-time callback clears it.
    /// </summary>
    AuthenticatedClient                    client;
    LeaderboardManager.CachedLeaderboard   cachedFriendleaderboard;
    CachedBoardRanks                       cachedBoardRanks;
    FileCacheListener                      cachedBoardRanksListener;

    ScreenshotShooter screenshotShooter;

    /// <summary>
    /// Both flags start true, so hasCompletedRewardAnimations reports true until GiveReward or
    /// GiveXP starts an animation; the setter writes both flags.
    /// </summary>
    bool m_hasAnimatedMoneyRewards = true;
    bool m_hasAnimatedXpReward = true;
    public bool hasCompletedRewardAnimations { get { return m_hasAnimatedMoneyRewards && m_hasAnimatedXpReward; } set { m_hasAnimatedMoneyRewards = m_hasAnimatedXpReward = value; } }

    /// <summary>
    /// A race that used the rocket reads and writes the track's rocket board, so every leaderboard
    /// lookup here goes through this property.
    /// </summary>
    private BoardId currentBoardId
    {
        get
        {
            if ( LogicSystem.instance.didUseRocket )
            {
                return GameSystem.instance.currentTrackDescriptor.boardId.rocketId;
            }

            return GameSystem.instance.currentTrackDescriptor.boardId;
        }
    }

    /// <summary>
    /// The local best comes first, so the label has a value at once; the remote result may replace
    /// it later.
    /// </summary>
    public void Init(GameSystem.GameMode gameMode, TrackDescriptor track, BikeCamera bikeCamera, Texture screenshot, Camera hudCamera)
    {
        LocalScores.Score bestScore = TurboNet.instance.GetLocalScores()
            .FindScore(currentBoardId.id);

        TurboNet turboNet = TurboNet.instance;
        // A missing local score leaves the best time null, which hides the personal-best panel.
        bestPlayerTime = bestScore == null ? null : RaceTimeUtil.ScoreToTime(bestScore.score);
        myScore        = new Score { name = PublicProfile.GetMe().name, time = -1.0f, timeRecord = bestPlayerTime, profile = PublicProfile.GetMe() };
        
        resultScreen.Init();
        
        // auth'ed client not created unless needed (network request pending)
        if (client == null && turboNet.IsAuthenticated())
            client = turboNet.InstantiateAuthenticatedClient();

        // The callback replaces the best time with the remote value, refreshes the label and drops
        // the client, so Update stops polling it. The request only advances while Update polls the
        // client.
        turboNet.GetScoreAsyncIfNeeded(currentBoardId.id, track.name, client, (bestPlayerScore) =>
        {
            bestPlayerTime = RaceTimeUtil.ScoreToTime(bestPlayerScore);
            myScore.timeRecord = bestPlayerTime;
            UpdatePersonalBestLabel();
            client = null;
        });
        
        HideButtons();
        // Cleared so that a repeated Init does not keep the screens from an earlier race.
        screens.Clear();

        // setup screenshot shooter
        if (screenshot == null)
        {
            // The square capture size depends on texture quality: Low gives 128, Medium gives 256,
            // and anything else gives 512.
            const int SHARE_SCREENSHOT_WIDTH = 512;

            int width = 0;
            switch (Config.instance.textureQuality)
            {
            case Config.TextureQuality.Low:
                width = SHARE_SCREENSHOT_WIDTH / 4;
                break;
            case Config.TextureQuality.Medium:
                width = SHARE_SCREENSHOT_WIDTH / 2;
                break;
            default:
                width = SHARE_SCREENSHOT_WIDTH / 1;
                break;
            }
            
            screenshotShooter = ScreenshotShooter.Create(bikeCamera.camera, hudCamera, width, width);
        }
        else
        {
            // A screenshot that was handed in is shown directly, and no shooter is created.
            shareTexture.mainTexture = screenshot;
        }
    }

    /// <summary>
    /// Does nothing when Init received a screenshot. The callback destroys the shooter and clears
    /// the field, so only the first call captures an image.
    /// </summary>
    public void TakeScreenshot()
    {
        if (screenshotShooter != null)
        {
            screenshotShooter.TakeScreenshot(texture =>
            {
                GameSystem.instance.endscreenScreenshot = texture;
                shareTexture.mainTexture = texture;

                Destroy(screenshotShooter);
                screenshotShooter = null;
            }, 0.1f);
        }
    }

    /// <summary>
    /// Opponents and replayBikes are matched by index, so replayBikes needs at least as many
    /// entries as opponents. playerTime must have a value.
    /// </summary>
    public void UpdateScores(System.Nullable<float> playerTime, OpponentDetails[] opponents,List<ReplayBike> replayBikes)
    {
        scores = new List<Score>(opponents.Length + 1);

        // add the score for the player
        myScore.time = playerTime.Value;
        scores.Add(myScore);
        
        // add other scores
        if (opponents.Length > 0)
        {
            for (int i = 0; i < opponents.Length; i++)
            {
                var opponent = opponents[i];
                var time     = replayBikes[i].finishTime;

                scores.Add(new Score {
                    name    = opponent.name,
                    time    = time,
                    profile = opponent.profile,
                });
            }
        }

        // Example: the player finishes in 50 and the opponents in 48 and 53, which sorts to [48,
        // 50, 53], and the search below returns index 1.
        scores.Sort();

        // The search compares times through Score.CompareTo to find the player's place among the
        // sorted rows.
        int idx = scores.BinarySearch(myScore);

        resultScreen.InitOpponents(scores, idx);

        // A negative result from the search, meaning not found, leaves playerScore null.
        playerScore = (idx >= 0 && idx < scores.Count) ? scores[idx] : null;

        GameSystem gs = GameSystem.instance;

        MainMenuItem item = MainMenuItemList.activeMainMenuItem;

        TrackDescriptor track = gs.currentTrackDescriptor;
        bool didPlayerWin = gs.didPlayerWin;

        int n = GameAchievements.numBackflips;

        //This is the backflip case.
        if (track.numBackflipsRequired > 0)
        {
            // On backflip tracks the heading depends on the win and on mission mode. The detail
            // line takes the first case that matches: no flips, too few, won, or else too slow.
            // Example: with 3 required and 2 done, it shows the too-few text with 2 and 3.
            bool isMissionBackflip = gs.gameMode == GameSystem.GameMode.Mission;

            stateLabel.text = didPlayerWin
                ? isMissionBackflip ? Language.GetTranslatedText("MENU_ENDSCREENMENU_MISSIONCOMPLETE") : Language.GetTranslatedText("MENU_ENDSCREENMENU_YOUWON")
                : isMissionBackflip ? Language.GetTranslatedText("MENU_ENDSCREENMENU_MISSIONFAILED") : Language.GetTranslatedText("MENU_ENDSCREENMENU_YOULOST");

            if (n == 0)
            {
                resultScreen.trackLabel.text = Language.GetTranslatedText("MENU_ENDSCREENMENU_BACKFLIPSNONE");
            }
            else if (n < track.numBackflipsRequired)
            {
                resultScreen.trackLabel.text = Language.GetTranslatedText("MENU_ENDSCREENMENU_BACKFLIPSTOOFEW", n, track.numBackflipsRequired);
            }
            else if (didPlayerWin)
            {
                resultScreen.trackLabel.text = Language.GetTranslatedText("MENU_ENDSCREENMENU_BACKFLIPSWON", n);
            }
            else
            {
                resultScreen.trackLabel.text = Language.GetTranslatedText("MENU_ENDSCREENMENU_BACKFLIPSTOOSLOW");
            }
        }
        //All other cases.
        else
        {
            // pick the right heading text
            if (item is BossItem && (!GameSystem.hasInstance || !GameSystem.instance.settings.isPlayingOnLeaderboard))
            {
                // The boss heading is used only outside leaderboard play. A race against others
                // gets won or lost, and a solo run just gets finished.
                stateLabel.text = didPlayerWin
                    ? Language.GetTranslatedText("MENU_ENDSCREENMENU_YOUBEAT")
                    : Language.GetTranslatedText("MENU_ENDSCREENMENU_YOULOSTAGAINST");
            }
            else if (scores.Count > 1)
            {
                stateLabel.text = didPlayerWin
                    ? Language.GetTranslatedText("MENU_ENDSCREENMENU_YOUWON")
                    : Language.GetTranslatedText("MENU_ENDSCREENMENU_YOULOST");
            }
            else
            {
                stateLabel.text = Language.GetTranslatedText("MENU_ENDSCREENMENU_FINISHED");
            }
        }

        TopBar.instance.RefreshMoney(true);

        SetupRewards();

        // The boss screen replaces the results only when the player lost a boss race outside
        // leaderboard play. Otherwise the results come first, and jam items append the jam screen
        // after them.
        if (item is BossItem && !didPlayerWin && (!GameSystem.hasInstance || !GameSystem.instance.settings.isPlayingOnLeaderboard))
        {
            SetupBoss(item as BossItem);
        }
        else
        {
            SetupResults();
            
            if (item is JamItem)
            {
                SetupJam();
            }
        }
        
        // Any drag by the user switches off auto-scrolling for the rest of the menu.
        scrollView.onDragStarted = () => { userHasScrolled = true; };

        // adjust the player / replay button to be in the proper location
        Vector3 shareReplayLocalPos = shareReplay.transform.localPosition;
        // The trailer is offered only after a win, with shops visible and rewarded videos
        // unlocked. The share-replay button moves to the matching y.
        bool offerTrailer = didPlayerWin
            && !MonoSingleton<GameProgress>.instance.areShopsHidden
            && MonoSingleton<AdManager>.instance.hasUnlockedRewardedVideos;

        if (offerTrailer)
        {
            watchTrailer.SetActive(true);
            shareReplayLocalPos.y = shareReplayStandardY;
        }
        else
        {
            watchTrailer.SetActive(false);
            shareReplayLocalPos.y = shareReplayNoTrailerY;
        }

        shareReplay.transform.localPosition = shareReplayLocalPos;
        // Repositions the grid after the activation changes above.
        screenGrid.Reposition();
    }

    /// <summary>
    /// Shows either the best time or the improvement over it. A record counts as improved when both
    /// times are positive and the best is larger; for example, a best of 62.5 and a time of 60.0
    /// show "- " and 2.5 formatted. This also runs from the remote callback, possibly before Start.
    /// </summary>
    private void UpdatePersonalBestLabel()
    {
        if (bestPlayerTime.HasValue && bestPlayerTime.Value > 0f)
        {
            bool recordImproved = myScore.time.HasValue && myScore.time.Value > 0f && bestPlayerTime.Value > myScore.time.Value;
            string bestTimeTitle = recordImproved ? "MENU_ENDSCREENMENU_TIME_IMPROVEMENT" : "MENU_ENDSCREENMENU_BESTTIME";
            if (recordImproved)
            {
                bestTimeText = "- " + RaceTimeUtil.FormatTime(bestPlayerTime.Value - myScore.time.Value, "N/A", "{0}:{1:D2}.{2:D3}");
            }
            else
            {
                bestTimeText = RaceTimeUtil.FormatTime(bestPlayerTime, "N/A", "{0}:{1:D2}.{2:D3}");
            }

            timeStatsLabel.text = string.Format("{0}\n<size=-100>{1}", Language.GetTranslatedText(bestTimeTitle), bestTimeText);
            timeStatsAnimator.gameObject.SetActive(true);
            // The animator parameter is set only once the animator is initialized.
            if (timeStatsAnimator.isInitialized)
            {
                timeStatsAnimator.SetBool("Loading", false);
            }

            if (recordImproved)
            {
                newRecordBlinkCountDown = 2.5f;
            }
        }
        else
        {
            // With no positive best time the panel is hidden.
            timeStatsAnimator.gameObject.SetActive(false);
        }

        statsGrid.Reposition();
    }

    protected override void Start()
    {
        base.Start();
        menuRoot.SetActive(true);
        transitionAnimator.SetBool("Active", true);
        var     children = screenGrid.GetChildList();

        // The scroll dots appear only for two or more screens. ResetScrollPosition is called by
        // name after 0.05 s, so its name must match that string.
        if (children.Count > 1)
        {
            scrollDots.Init(children.Count);
            Invoke("ResetScrollPosition", 0.05f);
        }
        else
        {
            scrollDots.gameObject.SetActive(false);
        }

        GameSystem gameSystem = GameSystem.instance;

        // Final time of the player. Non-existent in backflip missions if the player failed to
        // reach the target amount of backflips.
        var playerScore = myScore.time;
        // A failed backflip mission has no valid time, so the player's time is ignored.
        if (gameSystem.isBackflipMission && !gameSystem.didCompleteBackflipMission)
        {
            playerScore = null;
        }
        // The better of the race time and the best time is used for the ranks. Example: a race
        // time of 61 and a best of 59 give 59. A comparison with null is false, so the race time
        // stays when no best exists.
        if (!playerScore.HasValue || (bestPlayerTime.HasValue && bestPlayerTime < playerScore))
        {
            playerScore = bestPlayerTime;
        }

        globalStatsAnimator.gameObject.SetActive(playerScore.HasValue);
        friendsStatsAnimator.gameObject.SetActive(playerScore.HasValue);

        if (playerScore.HasValue)
        {
            // Converted to score units, which are the form the rank queries expect.
            long? score = RaceTimeUtil.TimeToScore(playerScore);
            
            InitWorldRank(score);
            InitSocialRank(score);            
            UpdatePersonalBestLabel();
            statsGrid.Reposition();
        }
    }

    /// <summary>
    /// Restores the position saved in Awake and centers on the first screen. It needs at least one
    /// child, and Start calls it only when there are two or more.
    /// </summary>
    void ResetScrollPosition()
    {
        scrollView.transform.localPosition = scrollViewStartPos;
        scrollView.panel.clipOffset        = Vector2.zero;

        screenGrid.GetComponent<UICenterOnChild>().CenterOn(screenGrid.GetChildList()[0]);
    }

    void Awake()
    {
        // The start position is saved before any scrolling, for ResetScrollPosition and
        // AutoScrollToNext.
        scrollViewStartPos = scrollView.transform.localPosition;

        // The result and jam screens stay hidden until UpdateScores activates the ones it needs.
        DeactivateAllMenus();
    }

    protected override void Update()
    {
        base.Update();

        // Blink score when new record
        if (newRecordBlinkCountDown > 0.0f)
        {
            // Example: at 2.3 the remainder is 0.3, which is not below 0.2, so the text is hidden;
            // at 2.1 the remainder is 0.1, so it is shown. The text toggles every 0.2.
            bool isDisplayed = ((newRecordBlinkCountDown % newRecordPeriodTime) < (newRecordPeriodTime / 2));
            newRecordBlinkCountDown -= Time.deltaTime;

            timeStatsLabel.text = string.Format("{0}\n<size=-100>{1}", Language.GetTranslatedText("MENU_ENDSCREENMENU_TIME_IMPROVEMENT"),
                                                   isDisplayed ? bestTimeText : " ");
        }

        // Get best player time async, client is reused
        if (client != null)
        {
            client.Poll();
        }

        if (cachedFriendleaderboard != null)
        {
            cachedFriendleaderboard.Poll();
        }

        // While the rank cache exists it is refreshed and its listener polled each frame; the
        // listener calls DisplayWorldRank when a refresh ends.
        if (cachedBoardRanks != null)
        {
            cachedBoardRanks.Refresh(cachedBoardRanksListener);
            cachedBoardRanksListener.Poll();
        }

        // Any key skips the reward and top-bar progress animations to their end.
        if ( Input.anyKeyDown )
        {
            rewardScreen.StopAnimations();
            TopBar.instance.topBarProgression.FastForward();
        }
    }

    private void SetupRewards()
    {
        var rewards = MainMenuItemList.activeMainMenuItem.appliedRewards;

        // Leaderboard play without rewards passes an empty list, so the reward screen shows
        // nothing.
        if (GameSystemSettings.isPlayingOnLeaderboardNoReward)
        {
            rewards = new List<Rewards.Reward>();
        }

        rewardScreen.Init(rewards);

        // handle jam end screen
        jamMissionCompleteLabel.SetActive(jamQuest != null && jamQuest.isCompleted == true);
    }

    private void SetupResults()
    {
        resultScreen.gameObject.SetActive(true);

        // The result screen becomes the first scroll entry.
        resultScreen.UpdateScores(scores);

        screens.Add(resultScreen);
    }

    private void SetupJam()
    {
        jamEndScreen.gameObject.SetActive(true);
        // Receives the player's row from UpdateScores, which may be null.
        jamEndScreen.Init(playerScore);
        screens.Add(jamEndScreen);
    }

    /// <summary>
    /// The result screen is activated, but only the boss screen is added to the scroll list.
    /// </summary>
    private void SetupBoss(BossItem bossItem)
    {
        resultScreen.gameObject.SetActive(true);

        bossScreen.gameObject.SetActive(true);
        bossScreen.Init(bossItem, GameSystem.instance.didPlayerWin);
        screens.Add(bossScreen);
    }

    protected void OnClickNext()
    {
        // Disabled at once so the share-replay button cannot be used while leaving.
        shareReplay.GetComponentInChildren<MenuButton>().enabled = false;

        userHasScrolled = true;
        rewardScreen.StopAnimations();

        // Only the first follow-up that applies is shown: celebration, then new bike, then mini
        // shop. Without one, the menu waits for the replay recording; a division item then shows
        // an ad and continues with its Play, and any other item exits to the menu.
        if (EndScreenTools.shouldShowCelebrationMenu)
        {
            EndScreenTools.ShowCelebrationMenu(this);
        }
        else if (EndScreenTools.shouldShowNewBikeMenu)
        {
            EndScreenTools.ShowNewBikeMenu(this);
        }
        else if (EndScreenTools.shouldShowMiniShopMenu)
        {
            EndScreenTools.ShowMiniShopMenu();
        }
        else
        {
            EndScreenTools.WaitForReplayRecording(this, () =>
            {
                var item = MainMenuItemList.activeMainMenuItem;
                if (item is DivisionItem)
                {
                    DivisionItem divisionItem = (DivisionItem)item;
                    MonoSingleton<AdManager>.instance.ShowAd("win_race", divisionItem.Play);
                }
                else
                {
                    EndScreenTools.ExitToMenu();
                }
            });
        }
    }
    
    protected void OnClickRetry()
    {
        userHasScrolled = true;
        rewardScreen.StopAnimations();
        // Skins are reloaded before the track restarts, which happens once the replay recording
        // has finished.
        GameSystem.instance.playerBike.bikeNode.ReloadSkins();
        EndScreenTools.WaitForReplayRecording(this, EndScreenTools.RestartTrack);
    }

    protected void OnClickRetryUpdateJam()
    {
        jamEndScreen.RetryUpdateRanks();
    }

    void OnClickProfile(MenuButton.ClickEvent e)
    {
        // The first click argument is taken as the profile to open; a missing or empty argument is
        // ignored.
        if (e.arguments.Count > 0 && !string.IsNullOrEmpty(e.arguments[0]))
        {
            PlayerProfilePopup.Show(e.arguments[0]);
        }
    }
    
    /// <summary>
    /// Maps the 0..1 scroll value onto a screen index. Example: 3 children and a value of 0.6 give
    /// round(1.2) = 1. The clamp keeps the index inside screens, which can be shorter than the
    /// grid's children. A screen gets the auto-scroll callback only if the user has not scrolled
    /// and it is not the last screen.
    /// </summary>
    public void OnScrollChanged(float value)
    {
        if (screens != null && screens.Count > 0)
        {
            int c = screenGrid.GetChildList().Count;
            int i = Mathf.RoundToInt(value * (c - 1));
            i = Mathf.Clamp(i, 0, screens.Count - 1);

            if (i != previousScreen)
            {
                bool doAutoScroll = (!userHasScrolled && i < screens.Count-1);
                screens[i].OnScrollEnter(doAutoScroll ? AutoScrollToNext : null);
                previousScreen = i;
            }
        }
    }

    public void GiveReward()
    {
        // Gold animates first, then cash; the flag turns true only after the cash callback.
        m_hasAnimatedMoneyRewards = false;
        rewardScreen.AnimateMoneyIfActive(Currency.Gold, () => rewardScreen.AnimateMoneyIfActive(Currency.Cash, () => m_hasAnimatedMoneyRewards = true));
    }

    public void GiveXP()
    {
        m_hasAnimatedXpReward = false;
        // The buttons appear only after the XP animation ends.
        rewardScreen.AnimateExperience(() =>
        {
            m_hasAnimatedXpReward = true;
            ShowButtons();
        });
    }

    public void OnAnimationComplete()
    {
        // The boss speech plays only after a lost race on an initialized boss screen.
        if (bossScreen != null && bossScreen.isInitialized && !GameSystem.instance.didPlayerWin)
        {
            bossScreen.PlayBossSpeech();
        }
    }

    public override void OnEnter()
    {
        TopBar topBar = TopBar.instance;

        topBar.SlideFast(true);
        // The top bar's main-menu button leaves through ExitToMenu, so the replay recording is
        // awaited first.
        topBar.ShowNavigationButton(TopBar.Icon.MainMenu, ExitToMenu);

        if ( GameSystem.hasInstance && GameSystem.instance.didPlayerWin )
        {
            // A win switches off TurboNet's low-resource mode.
            TurboNet.instance.useLowResources = false;
        }
    }

    public override void OnExit()
    {
        base.OnExit();
        // AutoScrollToNext checks this flag, so auto-scrolling stops once the menu is exited.
        transitionAnimator.SetBool("Active", false);
    }

    public void AutoScrollToNext()
    {
        //If user hasn't scrolled manual and menu has not been exited.
        if (!userHasScrolled && transitionAnimator.GetBool("Active") == true)
        {
            int numberOfChildren = screenGrid.GetChildList().Count;

            var           scrollBar = scrollDots.gameObject.GetComponent<UIScrollBar>();
            float         scrollPos = scrollBar.value;
            // The next index comes from the current scroll-bar value. Example: 3 children and a
            // value of 0.5 give round(1.0) + 1 = 2, which the clamp keeps within 0..2.
            int           i = Mathf.RoundToInt(scrollPos * (numberOfChildren - 1)) + 1;

            i = Mathf.Clamp(i, 0, numberOfChildren - 1);

            var pos = scrollView.GetDesiredScrollPosition(screenGrid, i);

            // Springs the panel to the negative x of the target screen at strength 10, keeping the
            // start y.
            SpringPanel.Begin(scrollView.panel.gameObject, new Vector3(-pos.x, scrollViewStartPos.y), 10);
            GameSoundManager.instance.PlayMenuSwooshRightToLeft();
        }
    }

    void ExitToMenu()
    {
        EndScreenTools.WaitForReplayRecording(this, EndScreenTools.ExitToMenu);
    }

    public override void OnClickBack()
    {
        // Back is ignored while the top bar slides. In playback mode it leaves playback, and
        // otherwise it does nothing.
        if (TopBar.instance.isSliding)
        {
        }
        else if (isUIHidden)
        {
            ShowPlaybackControls(false);
        }
    }

    void OnClickShowPlayback()
    {
        // Acts only if the game is replaying the race once recording is done. The animations are
        // skipped so the UI can be hidden at once.
        EndScreenTools.WaitForReplayRecording(this, () =>
        {
            if (GameSystem.hasInstance && GameSystem.instance.isReplayingRace)
            {
                rewardScreen.StopAnimations();
                TopBar.instance.topBarProgression.FastForward();

                HideButtons();
                ShowPlaybackControls(true);
            }
        });
    }

    // Called by button in UI
    public void OnClickExitPlayback()
    {
        // The buttons come back before playback mode ends, reversing OnClickShowPlayback.
        ShowButtons();
        ShowPlaybackControls(false);
    }

    private void OnClickLeaderboard()
    {
        PopupSystem ps = PopupSystem.instance;
        GameSystem gs = GameSystem.instance;

        // Opens the leaderboard popup for the current track on top of the popup stack.
        var popup = ps.CreatePopup<LeaderboardPopup>();
        popup.Init(gs.currentTrackDescriptor, false, true);

        PopupSystem.instance.Push(popup);
    }

    void InitSocialRank(long? bestScore)
    {
        TurboNet      tn = TurboNet.instance;

        friendsStatsAnimator.gameObject.SetActive(true);

        bool isUserAuthenticated = tn.IsAuthenticated();

        // Only authenticated users get friend ranks. Update polls the fetch; success and failure
        // both end in DisplaySocialRank, and a failure passes nulls, which hides the panel.
        if (isUserAuthenticated)
        {
            friendsStatsAnimator.SetBool("Loading", true);

            cachedFriendleaderboard = tn.leaderboardManager.FetchFriendLeaderboard(currentBoardId.id, true);

            cachedFriendleaderboard.onUpdate = (leaderboard) =>
            {
                DisplaySocialRank(leaderboard, bestScore);
            };

            cachedFriendleaderboard.onFail = (status) =>
            {
                DisplaySocialRank(null, null);
            };
        }
        else
        {
            friendsStatsAnimator.gameObject.SetActive(false);
        }
    }

    void InitWorldRank(long? bestScore)
    {
        globalStatsAnimator.SetBool("Loading", true);

        bool isUserAuthenticated = MonoSingleton<TurboNet>.instance.IsAuthenticated();

        // Serve from cache if available, otherwise do a async refresh
        if (isUserAuthenticated || (bestScore.HasValue && bestScore > 0))
        {
            // Null when there is no score to submit with the rank request.
            long?[] submitScores = (bestScore != null) ? new long?[] { bestScore } : null;

            if (cachedBoardRanks == null)
            {
                // Jam races keep their rank cache in the jam directory, and everything else uses
                // the time-attack one.
                if (GameSystem.hasInstance && GameSystem.instance.gameMode == GameSystem.GameMode.Jam)
                {
                    cachedBoardRanks = new CachedBoardRanks(JamManager.CacheDirectory, isUserAuthenticated, new[] { currentBoardId.id }, submitScores);
                }
                else
                {
                    cachedBoardRanks = new CachedBoardRanks(TimeAttackMenu.cacheDirectory, isUserAuthenticated, new[] { currentBoardId.id }, submitScores);
                }

                // Created once together with the cache. A successful, failed or disconnected
                // refresh all lead to DisplayWorldRank.
                cachedBoardRanksListener = new FileCacheListener((fileStatus, status, errorMessage) =>
                {
                    switch (status)
                    {
                    case FileCacheStatus.Success:
                    case FileCacheStatus.ConnectionFailed:
                    case FileCacheStatus.Failure:
                        DisplayWorldRank();
                        break;
                    }
                });
            }

            // Marked out of date so that this Refresh fetches again instead of serving the stored
            // ranks.
            cachedBoardRanks.MarkOutOfDate();
            cachedBoardRanks.Refresh(cachedBoardRanksListener);
            cachedBoardRanksListener.Poll();
        }
        else
        {
            DisplayWorldRank();
        }
    }

    void DisplaySocialRank(Leaderboard leaderboard, long? bestScore)
    {
        friendsStatsAnimator.SetBool("Loading", false);
        // Cleared so that Update stops polling the friend leaderboard.
        cachedFriendleaderboard = null;

        long? desiredRank = null;
        var numPlayers = 0;
        // make sure boards are loaded
        if (leaderboard != null && bestScore != null)
        {
            var userId = PublicProfile.GetMe().userId;

            FacebookFriendManager friendManager = MonoSingleton<TurboNet>.instance.facebookFriendManager;
            desiredRank = leaderboard.getBestRank(userId, bestScore);

            // A user with Facebook friends but no rank from the board is shown as first.
            if (!desiredRank.HasValue && friendManager != null && friendManager.Count > 0)
            {
                desiredRank = 1;
            }
            // Counts the user as an extra player when absent from the board; for example, a board
            // of 4 without the user gives 5.
            numPlayers = leaderboard.Count + ((leaderboard.HasScore(userId)) ? 0 : 1);
        }
        // Shown only with a rank and at least one player.
        friendsStatsAnimator.gameObject.SetActive(desiredRank != null && numPlayers > 0);
        if (desiredRank != null)
        {
            friendsStatsLabel.text = GetRankTextTotal((long)desiredRank, numPlayers);
        }
        statsGrid.Reposition();
    }

    void DisplayWorldRank()
    {
        long? assumedRankAccordingToTime = null;
        string percent = null;

        // make sure boards are loaded
        if (cachedBoardRanks != null)
        {
            var boardRanks = cachedBoardRanks.Get();

            if (boardRanks != null)
            {
                var rank    = boardRanks.GetRankByBoardId(currentBoardId.id);
                assumedRankAccordingToTime = rank.rank;
                percent    = rank.GetPercentString();
            }
        }

        if (assumedRankAccordingToTime != null)
        {
            // The stored rank is shown plus one, so a stored 0 reads as 1.
            globalStatsLabel.text = GetRankTextPercent(percent, ((long)assumedRankAccordingToTime + 1));
            globalStatsAnimator.SetBool("Loading", false);
        }
        else
        {
            // Without rank data the world panel is hidden.
            globalStatsAnimator.gameObject.SetActive(false);
        }

        statsGrid.Reposition();
    }

    private void GetScore(Action<long?> onComplete)
    {
        GameSystem gameSystem = GameSystem.instance;
        TrackDescriptor track = gameSystem.currentTrackDescriptor;

        var name = track.name;

        var turboNet = MonoSingleton<TurboNet>.instance;

        // Builds the same best-time request as Init, but with the caller's callback.
        if (client == null && turboNet.IsAuthenticated())
            client = turboNet.InstantiateAuthenticatedClient();

        turboNet.GetScoreAsyncIfNeeded(currentBoardId.id, name, client, onComplete);
    }

    private string GetRankTextPercent(string percent, long rank)
    {
        // An empty percent yields the not-ranked text instead of two lines.
        if (string.IsNullOrEmpty(percent))
        {
            return Language.GetTranslatedText("MENU_JAM_NOT_RANKED");
        }

        return GetRankText(Language.GetTranslatedText("MENU_TIMEATTACK_TOP_PERCENT", percent), Language.GetTranslatedText("MENU_TIMEATTACK_RANKING", rank));
    }

    private string GetRankTextTotal(long rank, long numPlayers)
    {
        return GetRankText(Language.GetTranslatedText("MENU_TIMEATTACK_RANKING", rank), Language.GetTranslatedText("MENU_TIMEATTACK_NUM_PLAYERS", numPlayers));
    }

    private string GetRankText(string line1, string line2)
    {
        // The second line follows a size tag from the label markup.
        return line1 + "\n<size=-100>" + line2;
    }

    private void DeactivateAllMenus()
    {
        resultScreen.gameObject.SetActive(false);
        jamEndScreen.gameObject.SetActive(false);
    }

    public void SetSoundVolumeState(bool isWatchingRace)
    {
        GameSoundManager soundMgr = GameSoundManager.instance;
        // While the race is watched the replay bikes fade to full volume and the music fades out;
        // otherwise the bikes drop to 0.4 and the music returns.
        soundMgr.FadeReplayBikes(isWatchingRace ? 1.0f : 0.4f, 0.5f);
        soundMgr.FadeMusicVolume(isWatchingRace ? 0.0f : 1.0f, 1.0f);
    }

    private void ShowPlaybackControls(bool showPlayback)
    {
        transitionAnimator.SetBool("ShowPlayback", showPlayback);
        // isUIHidden records playback mode for OnClickBack.
        isUIHidden = showPlayback;

        TopBar topBar = TopBar.instance;
        // The top bar, its playback controls and the menu background are switched opposite to
        // playback mode.
        topBar.SlideFast(!showPlayback);

        topBar.ShowPlayback(showPlayback, OnClickExitPlayback);
        MonoSingleton<MenuSystem>.instance.ShowBackground(!showPlayback);

        SetSoundVolumeState(showPlayback);
    }

    private string ExistText(UnityEngine.Object gameObject)
    {
        // Used only to build the error message in ShowButtons.
        return gameObject != null ? "Exists" : "Null";
    }

    private void ShowButtons()
    {
        // Without a game system nothing is shown, because the choice below reads its win state.
        if (!GameSystem.hasInstance)
        {
            return;
        }
        
        if ( retryButton == null || continueButton == null || bottomLeft == null || bottomRight == null )
        {
            string msg = "One of the buttons in EndScreenMenu is null. Retrybutton: " + ExistText(retryButton) + ", ContinueButton: " + ExistText(continueButton) + ", BottomLeft: " + ExistText(bottomLeft) + ", BottomRight: " + ExistText(bottomRight);
            Debug.LogError(msg);
            return;
        }

        // After a loss with no mini shop pending, retry is offered; otherwise continue is offered.
        if (!EndScreenTools.shouldShowMiniShopMenu && !GameSystem.instance.didPlayerWin)
        {
            retryButton.gameObject.SetActive(true);
            retryButton.enabled = true;
        }
        else
        {
            continueButton.gameObject.SetActive(true);
            continueButton.enabled = true;
        }
        
        bottomLeft.SetActive(true);
        bottomRight.SetActive(true);

        // The push-in animation plays only while the menu object is active.
        if (gameObject.activeSelf)
        {
            MenuAnimation.PlayAnimations(new [] { bottomLeft, bottomRight }, MenuAnimation.Direction.PushIn);
        }
    }

    private void HideButtons()
    {
        // The buttons are disabled first so they cannot be clicked during the push-out.
        continueButton.enabled = false;
        retryButton.enabled = false;

        if (gameObject.activeSelf)
        {
            // While the menu is active the objects are deactivated when the animation ends;
            // otherwise they are deactivated at once.
            MenuAnimation.PlayAnimations(new [] { bottomLeft, bottomRight }, MenuAnimation.Direction.PushOut, 0.0f, new EventDelegate(() =>
            {
                continueButton.gameObject.SetActive(false);
                retryButton.gameObject.SetActive(false);
                bottomLeft.SetActive(false);
                bottomRight.SetActive(false);
            }));
        }
        else
        {
            continueButton.gameObject.SetActive(false);
            retryButton.gameObject.SetActive(false);
            bottomLeft.SetActive(false);
            bottomRight.SetActive(false);
        }
    }
}
