/*
 * Decides which follow-up menus an end-of-race screen should show, and carries out the menu and
 * scene moves that follow. The should* properties read the active main menu item, the profile's
 * seen flags, the wallet and the next bike to buy. ShowCelebrationMenu and ShowNewBikeMenu repeat
 * those checks to choose how their menu is initialised, and ShowNewBikeMenu then marks the bike
 * seen so its property turns false. ExitToMenu fills the menu stash before loading the menu scene
 * and pops it in the load callback. RestartTrack and WaitForReplayRecording handle the paths that
 * stay in the race.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Drasania.Net;

/// <summary>
/// <para>
/// A set of standalone functions that are used in multiple end screen contexts.
/// </para>
/// <para>
/// Boss win, boss loss, quickplay win, quickplay loss, jam win, jam loss, and the mini shop.
/// </para>
/// <para>
/// A common theme here is running code that involves multiple menus within the context of a single menu,
/// to avoid unnecessary animations.
/// </para>
/// </summary>
public static class EndScreenTools
{
    /// <summary>
    /// Returns false instead of reading TopBar when either the GameSystem singleton or TopBar has
    /// no instance, so it can be queried outside a running game.
    /// </summary>
    public static bool isWatchingPlayback
    {
        get
        {
            if (!MonoSingleton<GameSystem>.hasInstance || !TopBar.hasInstance)
            {
                return false;
            }
            return TopBar.instance.isShowingPlaybackItem;
        }
    }

    /// <summary>
    /// True in any of three cases. The active boss is completed and its id + "_celebration" flag is
    /// unseen; or the active division is in the same state; or the "level_40_celebration" flag is
    /// unseen while the player is exactly level 40. ShowCelebrationMenu tests the same cases in the
    /// same order to pick its initialiser.
    /// </summary>
    public static bool shouldShowCelebrationMenu
    {
        get
        {
            BossItem activeBoss = MainMenuItemList.activeMainMenuItem as BossItem;
            DivisionItem activeDivision = MainMenuItemList.activeMainMenuItem as DivisionItem;

            return
                (activeBoss != null && activeBoss.isCompleted && !MonoSingleton<PrivateProfile>.instance.HasSeen(activeBoss.id + "_celebration")) ||
                (activeDivision != null && activeDivision.isCompleted && !MonoSingleton<PrivateProfile>.instance.HasSeen(activeDivision.id + "_celebration")) ||
                (!MonoSingleton<PrivateProfile>.instance.HasSeen("level_40_celebration") && PublicProfile.GetMe().level == 40);
        }
    }

    /// <summary>
    /// Only a won race against a boss whose unlockedBike is set can qualify. If the bike's pro
    /// version is unlocked, the bike must be owned and its regular version not already at the pro
    /// max level. Otherwise the bike must be unowned, be exactly the next bike to purchase, and
    /// have its id + "_new_bike" flag unseen. ShowNewBikeMenu sets that flag.
    /// </summary>
    static bool shouldShowUnlockedBike
    {
        get
        {
            if (!MonoSingleton<GameSystem>.instance.didPlayerWin)
            {
                return false;
            }

            BossItem activeBoss = MainMenuItemList.activeMainMenuItem as BossItem;

            if (activeBoss == null)
            {
                return false;
            }

            VirtualItems.VirtualBikeItem bikeToUnlock = activeBoss.unlockedBike;

            if (bikeToUnlock == null)
            {
                return false;
            }

            if (bikeToUnlock.isProBikeUnlocked)
            {
                return bikeToUnlock.isOwned && !bikeToUnlock.isRegularEqualToProMaxLevel;
            }
            else
            {
                if(bikeToUnlock.isOwned)
                {
                    // Abort if already owned and not temporarily unlocked by boss race.
                    return false;
                }

                if(MonoSingleton<VirtualItemList>.instance.nextBikePurchase != bikeToUnlock)
                {
                    // Abort if it's the wrong next bike.
                    return false;
                }

                if(MonoSingleton<PrivateProfile>.instance.HasSeen(bikeToUnlock.id + "_new_bike"))
                {
                    // Abort if this moment knows about this bike already.
                    return false;
                }

                return true;
            }
        }
    }

    /// <summary>
    /// The null check comes first, so bike.id is read only on a real bike. The reminder then needs
    /// the id + "_reminder" flag unseen, the bike purchasable, and the wallet able to afford it.
    /// ShowNewBikeMenu sets the reminder flag, so the reminder does not repeat while that flag
    /// stays seen.
    /// </summary>
    static bool shouldRemindAboutNextBike
    {
        get
        {
            VirtualItems.VirtualBikeItem bike = MonoSingleton<VirtualItemList>.instance.nextBikePurchase;

            return
                bike != null &&
                !MonoSingleton<PrivateProfile>.instance.HasSeen(bike.id + "_reminder") &&
                bike.canPurchase &&
                MonoSingleton<Wallet>.instance.CanAffordItem(bike);
        }
    }

    /// <summary>
    /// This is a superset of <see cref="shouldShowUnlockedBike"/>. It means we are displaying a new bike to the user.
    /// </summary>
    public static bool shouldShowNewBikeMenu
    {
        get
        {
            // When both hold, ShowNewBikeMenu takes the unlock path, since it tests
            // shouldShowUnlockedBike first.
            return shouldShowUnlockedBike || shouldRemindAboutNextBike;
        }
    }

    public static bool shouldShowMiniShopMenu
    {
        get
        {
            // False whenever shops are hidden, and also false outside the game scene even when
            // shops are shown.
            return
                !MonoSingleton<GameProgress>.instance.areShopsHidden &&
                Scenes.IsCurrentScene(Scenes.gameScene);
        }
    }

    /// <summary>
    /// A yes/no alert appears only while a LogicSystem exists and its race clock is running.
    /// theAction then runs only on the "Yes" answer, and any other answer drops it. With no running
    /// race, the action runs at once without asking.
    /// </summary>
    public static void AskToLeaveRace(Action theAction)
    {
        if (MonoSingleton<LogicSystem>.hasInstance && MonoSingleton<LogicSystem>.instance.isRaceClockRunning)
        {
            Alert.Show(
                Language.GetTranslatedText("ALERT_LEAVE_RACE_CAPTION"),
                Language.GetTranslatedText("ALERT_LEAVE_RACE_MESSAGE"),
                Alert.Type.YesNo,
                (MessagePopup popup, string action) =>
                {
                    if (action == "Yes")
                    {
                        theAction.Invoke();
                    }
                }
            );
        }
        else
        {
            theAction.Invoke();
        }
    }

    public static void ExitToMenu<T>() where T : Menu
    {
        // The menu name defaults to the type's name, so ExitToMenu<MainMenu>() asks for a menu
        // named "MainMenu".
        ExitToMenu<T>(typeof(T).Name);
    }

    /// <summary>
    /// Queues T as the menu to land on after leaving the race, then runs ExitToMenu(), whose load
    /// callback pops the stash into the live menu system. Pending popups are discarded rather than
    /// restored.
    /// </summary>
    public static void ExitToMenu<T>(string targetMenuName) where T : Menu
    {
        MonoSingleton<PopupSystem>.instance.ClearStash();

        // Ensure that pushing the new menu will produce an intuitive stack.

        MenuSystem theMenuSystem = MonoSingleton<MenuSystem>.instance;
        List<StashedMenu> stash = theMenuSystem.GetStashedMenus();

        // An empty stash would leave T with nothing beneath it, so a MainMenu entry goes first. An
        // empty stash becomes [MainMenu, T], while a stash [A] becomes [A, T].
        if (stash.Count == 0)
        {
            MainMenu menu = theMenuSystem.CreateMenu<MainMenu>();
            stash.Add(new StashedMenu(menu));
            // Menus are instantiated here only to build their StashedMenu entries. The live
            // objects are destroyed right after, and only the stash entries are kept.
            UnityEngine.Object.Destroy(menu.gameObject);
        }

        T theMenu = theMenuSystem.CreateMenu<T>(targetMenuName);
        stash.Add(new StashedMenu(theMenu));
        UnityEngine.Object.Destroy(theMenu.gameObject);

        ExitToMenu();
    }

    public static void ExitToMenu()
    {
        Debug.Log("Exit to menu");

        if (!Scenes.IsCurrentScene(Scenes.gameScene))
        {
            // Just pop, do not animate scene transition.
            MonoSingleton<MenuSystem>.instance.PopUntil<MainMenu>();
            return;
        }

        // Everything the load callbacks need (mode, win flag, celebration flags) is read here,
        // before the scene changes. The callbacks use these captured locals rather than querying
        // the game singletons afterwards.
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
        GameProgress progress = MonoSingleton<GameProgress>.instance;

        GameSystem.GameMode gameMode = gameSystem.gameMode;
        bool isWatchingReplay = gameSystem.isWatchingReplay;

        // Each celebration is due when its seen flag is unset and its condition holds. The level
        // check is exact, so level 41 does not qualify.
        bool mustShowProDivisionsUnlocked = !privateProfile.HasSeen("pro_division_unlocked_celebration") && progress.wasProDivisionsUnlocked;
        bool mustShowCareerComplete = !privateProfile.HasSeen("career_complete_celebration") && progress.wasCareerCompleted;
        bool mustShowLevel40Reached = !privateProfile.HasSeen("level_40_celebration") && PublicProfile.GetMe().level == 40;

        bool didPlayerWin = gameSystem.didPlayerWin;

        // A quickplay loss resets the persistent consecutive-win counter to 0. Wins and other
        // modes leave it unchanged.
        if (gameMode == GameSystem.GameMode.Quickplay && !gameSystem.didPlayerWin)
        {
            MonoSingleton<TurboVariables>.instance.SetPersistentVariable("consecutive_quickplay_wins_no_restart", 0);
        }

        // Both switches are set to true on every exit from the game scene, before the load starts.
        MonoSingleton<JamQuestManager>.instance.isChangeQuestEnabled = true;
        MonoSingleton<NinjaDownloader>.instance.isDownloadEnabled = true;

        SceneLoader.Arguments args = new SceneLoader.Arguments();
        // Only the career-complete and pro-divisions celebrations set fadeToBlack. A level-40
        // celebration alone leaves it false.
        args.fadeToBlack = mustShowCareerComplete || mustShowProDivisionsUnlocked;

        // The first callback restores the stashed menus and popups, adds any due celebrations and
        // requests an ad. The second only offers the rate-app prompt after a jam win.
        SceneLoader.Load(
            Scenes.menuScene,
            delegate
            {
                MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
                PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;

                // In jam mode, the top stash entry may be swapped for the event intro menu so that
                // the intro shows first.
                if (gameMode == GameSystem.GameMode.Jam)
                {
                    global::Drasania.Net.JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;

                    string eventId = null;
                    JamEvent currentEvent = jamEventManager.cachedCurrentEvent.Get();
                    if (currentEvent != null && currentEvent.exists)
                    {
                        eventId = currentEvent.id;
                    }

                    // Should not show an intro menu if we have already seen it.
                    bool wasAlreadySeen = PlayerPrefs.GetString("lastSeenJamEventIntro", string.Empty) == eventId;

                    // Should not show intro menu if there is no atlas; e.g., in case of -stayoffline
                    bool noAtlas = jamEventManager.GetCurrentAtlas() == null;

                    // Any one of the three conditions skips the intro, and the stash is popped
                    // unchanged.
                    if (noAtlas || !JamEventIntro.IsMenuNeeded(currentEvent) || wasAlreadySeen)
                    {
                        menuSystem.StashPop();
                        popupSystem.StashPop();
                    }
                    else
                    {
                        // The stash must hold at least one entry here, since the last one is read
                        // without a count check.
                        List<StashedMenu> stash = menuSystem.GetStashedMenus();
                        int idx = stash.Count - 1;
                        StashedMenu stashedTrackMenu = stash[idx];

                        JamEventIntro jamEventIntroMenu = menuSystem.CreateMenu<JamEventIntro>();
                        jamEventIntroMenu.addBackButton = false;
                        // Continuing rebuilds the saved top entry and pushes it. The push callback
                        // removes the intro, so it does not stay under that menu.
                        jamEventIntroMenu.onContinue = delegate
                        {
                            Menu menu = stashedTrackMenu.ToMenu();

                            menuSystem.Push(
                                delegate
                                {
                                    menuSystem.Remove<JamEventIntro>();
                                },
                                menu
                            );
                        };

                        StashedMenu stashedJamEventIntroMenu = new StashedMenu(jamEventIntroMenu);
                        // Overwriting the same index keeps the stack depth: [MainMenu, Track]
                        // becomes [MainMenu, Intro]. The saved Track entry is then rebuilt only
                        // through onContinue.
                        stash[idx] = stashedJamEventIntroMenu;
                        UnityEngine.Object.Destroy(jamEventIntroMenu.gameObject);

                        menuSystem.StashPop();
                        popupSystem.StashPop();
                    }
                }
                else
                {
                    menuSystem.StashPop();
                    popupSystem.StashPop();
                }

                List<Menu> menusToPush = new List<Menu>();
                // If popping the stash restored nothing, a MainMenu goes first as a base. For
                // example, an empty stack with career complete pushes [MainMenu, career
                // celebration].
                if (menuSystem.IsEmpty())
                {
                    menusToPush.Add(menuSystem.CreateMenu<MainMenu>());
                }

                // Celebrations are queued in a fixed order (pro divisions, career, level 40) and
                // pushed together in one call.
                if (mustShowProDivisionsUnlocked)
                {
                    CelebrationMenu theMenu = menuSystem.CreateMenu<CelebrationMenu>();
                    theMenu.InitProDivisionsUnlocked();
                    menusToPush.Add(theMenu);
                }
                
                if (mustShowCareerComplete)
                {
                    CelebrationMenu theMenu = menuSystem.CreateMenu<CelebrationMenu>();
                    theMenu.InitCareerComplete();
                    menusToPush.Add(theMenu);
                }

                if (mustShowLevel40Reached)
                {
                    CelebrationMenu theMenu = menuSystem.CreateMenu<CelebrationMenu>();
                    theMenu.InitLevel40Reached();
                    menusToPush.Add(theMenu);
                }

                // Push is skipped when nothing was queued.
                if (menusToPush.Count > 0)
                {
                    menuSystem.Push(menusToPush);
                }

                // The ad placement key depends only on the captured win flag: "win_race" after a
                // win, "exit_race" otherwise.
                if(didPlayerWin)
                {
                    MonoSingleton<AdManager>.instance.ShowAd(
                        "win_race",
                        null
                    );
                }
                else
                {
                    MonoSingleton<AdManager>.instance.ShowAd(
                        "exit_race",
                        null
                    );
                }

            },
            delegate
            {
                // The rating prompt needs all three: jam mode, a win, and
                // RateApp.shouldAskToRateApp.
                if (gameMode == GameSystem.GameMode.Jam && didPlayerWin && RateApp.shouldAskToRateApp)
                {
                    RateApp.AskToRateApp();
                }
            },
            args
        );
    }

    /// <summary>
    /// Returns without doing anything when the logic system forbids a restart. Otherwise it
    /// collapses and pops the menu stack if it is not empty, calls TopBar.SlideFast, and restarts
    /// the level.
    /// </summary>
    public static void RestartTrack()
    {
        if (!MonoSingleton<LogicSystem>.instance.isAllowedToRestart)
        {
            return;
        }

        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        if (!menuSystem.IsEmpty())
        {
            menuSystem.Collapse();
            menuSystem.Pop();
        }

        TopBar.instance.SlideFast();

        // After winning a replay-attack race against one's own replay, the new recording becomes
        // the replay to race next.
        if (gameSystem.isPlayingAgainstMyself && gameSystem.didPlayerWin && gameSystem.gameMode == GameSystem.GameMode.ReplayAttack)
        {
            gameSystem.UseRecordedAsReplay();
        }

        gameSystem.RestartLevel();
    }

    /// <summary>
    /// The spinner and polling happen only while a GameSystem exists and its level is not finished.
    /// Otherwise onComplete is called at once, and on this path it must be non-null, unlike in the
    /// coroutine path.
    /// </summary>
    public static void WaitForReplayRecording(MonoBehaviour owner, Action onComplete)
    {
        if (MonoSingleton<GameSystem>.hasInstance && !MonoSingleton<LogicSystem>.instance.isLevelFinished)
        {
            ActivityPopup.Show(Language.GetTranslatedText("SPINNER_ENDSCREENMENU_SAVING"), null);
            owner.StartCoroutine(WaitForReplayRecording(onComplete));
        }
        else
        {
            onComplete();
        }
    }

    /// <summary>
    /// Clears isWaitingForEndScreenAnimations, then checks every 0.1 seconds until the level is
    /// finished and no popup is transitioning. This keeps onComplete from starting during a popup
    /// transition. The spinner is hidden before the callback runs.
    /// </summary>
    private static IEnumerator WaitForReplayRecording(Action onComplete)
    {
        MonoSingleton<GameSystem>.instance.isWaitingForEndScreenAnimations = false;

        while (
            !MonoSingleton<LogicSystem>.instance.isLevelFinished ||
            MonoSingleton<PopupSystem>.instance.IsTransitioning()
        )
        {
            yield return new WaitForSeconds(0.1f);
        }

        ActivityPopup.Hide();

        if(onComplete != null)
        {
            onComplete();
        }
    }

    public static void ShowCelebrationMenu(MonoBehaviour owner)
    {
        BossItem activeBoss = MainMenuItemList.activeMainMenuItem as BossItem;
        DivisionItem activeDivision = MainMenuItemList.activeMainMenuItem as DivisionItem;

        CelebrationMenu celebrationMenu;

        // A menu preloaded by GameSystem is reused when present; otherwise a new one is created.
        if(MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.preloadedCelebrationMenu != null)
        {
            celebrationMenu = MonoSingleton<GameSystem>.instance.preloadedCelebrationMenu;
        }
        else
        {
            celebrationMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<CelebrationMenu>();
        }

        if (activeBoss != null && activeBoss.isCompleted && !MonoSingleton<PrivateProfile>.instance.HasSeen(activeBoss.id + "_celebration"))
        {
            celebrationMenu.InitBossComplete();
        }
        else if (activeDivision != null && activeDivision.isCompleted && !MonoSingleton<PrivateProfile>.instance.HasSeen(activeDivision.id + "_celebration"))
        {
            // Division index 0 gets the tutorial celebration, and any other index gets the
            // division one.
            if (activeDivision.division.divisionIndex == 0)
            {
                celebrationMenu.InitTutorialComplete();
            }
            else
            {
                celebrationMenu.InitDivisionComplete();
            }
        }
        else if (!MonoSingleton<PrivateProfile>.instance.HasSeen("level_40_celebration") && PublicProfile.GetMe().level == 40)
        {
            celebrationMenu.InitLevel40Reached();
        }

        // If none of the branches match, the menu is pushed without an Init call.
        MonoSingleton<MenuSystem>.instance.Push(celebrationMenu);
    }

    /// <summary>
    /// Reuses a preloaded menu when GameSystem has one. A boss bike gets the full-upgrade animation
    /// when its pro version is unlocked and owned, and the unlock animation otherwise. Without a
    /// boss bike, the next bike to purchase gets the reminder animation. The unlock and reminder
    /// paths set their seen flags, which turns the matching property false.
    /// </summary>
    public static void ShowNewBikeMenu(MonoBehaviour owner)
    {
        NewBikeMenu newBikeMenu;

        if(MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.preloadedNewBikeMenu != null)
        {
            newBikeMenu = MonoSingleton<GameSystem>.instance.preloadedNewBikeMenu;
        }
        else
        {
            newBikeMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<NewBikeMenu>();
        }

        VirtualItems.VirtualBikeItem currentNextBike = MonoSingleton<VirtualItemList>.instance.nextBikePurchase;

        if (shouldShowUnlockedBike)
        {
            BossItem activeBoss = MainMenuItemList.activeMainMenuItem as BossItem;
            VirtualItems.VirtualBikeItem bikeToUnlock = activeBoss.unlockedBike;

            // We assume regular is owned.
            if (bikeToUnlock.isProBikeUnlocked && bikeToUnlock.isOwned)
            {
                newBikeMenu.InitFullUpgradeAnimation(bikeToUnlock);
            }
            else
            {
                newBikeMenu.InitUnlockAnimation(bikeToUnlock);
                MonoSingleton<PrivateProfile>.instance.SetHasSeen(bikeToUnlock.id + "_new_bike", false);
            }
        }
        else
        {
            // This path needs nextBikePurchase to be non-null. shouldRemindAboutNextBike ensures
            // that whenever it is what made shouldShowNewBikeMenu true.
            newBikeMenu.InitReminderAnimation(currentNextBike);
            MonoSingleton<PrivateProfile>.instance.SetHasSeen(currentNextBike.id + "_reminder", false);
        }

        MonoSingleton<MenuSystem>.instance.Push(newBikeMenu);
    }

    public static void ShowMiniShopMenu()
    {
        // Inside a game, the preloaded mini shop is pushed; elsewhere the menu system is asked for
        // a menu named "MiniShop".
        if(MonoSingleton<GameSystem>.hasInstance)
        {
            MonoSingleton<MenuSystem>.instance.Push(MonoSingleton<GameSystem>.instance.preloadedMiniShop);
        }
        else
        {
            MonoSingleton<MenuSystem>.instance.Push("MiniShop");
        }
    }
}
