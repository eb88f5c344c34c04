using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TrackItems;
using UnityEngine;
using Xunit;

// The data the jobs read: tracks from the server stand-in (blank placeholders) raced from their
// menus, fetched in the background with quickplay opponents, and the shipped tutorial track's signs,
// as the race loads them.
public class DataTests : OnlineTest
{
    readonly List<string> exceptions = new List<string>();

    public DataTests()
    {
        Wallet.walletPath = null; // kept per process: found anew in this test's folder
        PublicProfile.GetMe().Wipe(); // kept per process too (the bike an earlier test bought): a new player's
        Application.logMessageReceived += OnLog;
    }

    void OnLog(string message, string stack, LogType type)
    {
        // From Play on (the game system is up): the menus' own faults are not the race's.
        if (type == LogType.Exception && GameSystem.hasInstance) exceptions.Add(message + "\n" + stack);
    }

    public override void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        DebugSettings.instance.unlockAllMenuItems = false;
        MainMenuItemList.activeMainMenuItem = null; // kept per process: the next test's races start from no card
        base.Dispose();
    }

    // With unlockAll, every card of the menu plays (the game's debug setting), as for a player far on.
    void StartToMainMenu(bool unlockAll = false)
    {
        SceneContent.StartGame(() =>
        {
            DebugSettings.instance.turbonetUrl = server.Url;
            DebugSettings.instance.unlockAllMenuItems = unlockAll;
        });
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 2000));
        FrameLoop.Run(30); // its cards come in
    }

    static bool IsLevelLoaded => GameSystem.hasInstance && GameSystem.instance.isLevelLoaded && !SceneLoader.isLoading;

    // Once a card's Play started the race (its track downloaded first): past a boss's words, Space
    // held until the level is finished and the end screen is up.
    void RideToTheEndScreen()
    {
        Assert.True(Until(() => IsLevelLoaded, 30));
        FrameLoop.Run(10);
        if (PopupSystem.instance.Peek() is BossDialoguePopup words) words.OnClickStart();
        Input.SetKey(KeyCode.Space, true);
        Assert.True(Until(() => LogicSystem.instance.isLevelFinished && MenuSystem.instance.Peek() is EndScreenMenu, 60));
        Input.SetKey(KeyCode.Space, false);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ABossRaceOnItsTrackFromTheServerEndsWithItsGhostOverTheFinishAtTheTimeShown()
    {
        StartToMainMenu(unlockAll: true);
        var boss = (BossItem)MainMenuItemList.instance.GetItem("boss1");
        ((BossCard)boss.card).OnClickPlay();
        RideToTheEndScreen();

        var game = GameSystem.instance;
        Assert.Equal(boss.trackDesc.boardId.id, game.currentTrackDescriptor.boardId.id);
        var ghost = game.replayBikes[0];
        var rows = MenuSystem.instance.Peek().GetComponentsInChildren<TurboLabel>(true).Select(l => l.text);
        Assert.Contains(RaceTimeUtil.FormatTime(ghost.finishTime), rows); // the ghost's row
        float finish = game.level.track.finishLinePosition;
        ghost.LoadFrame(ghost.finishTime - 0.02f);
        Assert.True(ghost.bikePosition.x < finish);
        ghost.LoadFrame(ghost.finishTime);
        Assert.Equal(finish, ghost.bikePosition.x, 1);
    }

    void StartWithAPremiumWeek()
    {
        StartToMainMenu();
        DateTime now = TimeUtil.serverTimeIfAvailable;
        Wallet.instance.GiveSubscription("premium", now.AddDays(-1), now.AddDays(6), "special offer");
        PremiumTracksManager.instance.UnlockWeeksFromPremiumSubscription();
    }

    [Fact]
    public void AnUnlockedPremiumWeekDownloadsItsTrackAndIsRacedFromThePremiumTracksList()
    {
        StartWithAPremiumWeek();
        MainMenuItemList.instance.Reset(); // the menu's items as the next start makes them, with premium
        ((MainMenu)MenuSystem.instance.Peek()).RefreshMenu();

        ((PremiumTracksCard)MainMenuItemList.instance.GetItem("premium-tracks").card).OnClickPlay();
        Assert.True(Until(() => MenuSystem.instance.Peek() is TimeAttackMenu));
        var week = UnityEngine.Object.FindObjectsOfType<TimeAttack.TrackItem>().First(r => r.trackInfo != null && r.trackInfo.isPremiumTack);
        week.SendMessage("OnClickPlay");
        RideToTheEndScreen();

        Assert.Equal(GameSystem.GameMode.ReplayAttack, GameSystem.instance.gameMode);
        Assert.Equal(week.trackInfo.trackDesc.boardId.id, GameSystem.instance.currentTrackDescriptor.boardId.id);
    }

    // Rockets can be turned on while a premium week's track is still downloading (no descriptor yet).
    [Fact]
    public void RocketsCanBeTurnedOnWhileAPremiumWeekIsStillDownloading()
    {
        StartWithAPremiumWeek();
        var menu = MenuSystem.instance.CreateMenu<TimeAttackMenu>("TimeAttackMenu");
        menu.Init(true);
        MenuSystem.instance.Push(menu);
        FrameLoop.Run(1);
        var week = UnityEngine.Object.FindObjectsOfType<TimeAttack.TrackItem>().First(r => r.trackInfo != null && r.trackInfo.isPremiumTack);
        Assert.Null(week.trackInfo.trackDesc);
        UIToggle.current = new GameObject().AddComponent<UIToggle>();
        UIToggle.current.value = true;
        menu.OnToggleRockets();
        Assert.True(week.trackInfo.useRockets);
    }

    // The tutorial's five tracks and division 1's first two, each gone on from by the end screen's Continue (shown once
    // its intro has given the XP), a follow-up's and the mini shop's Continue; in the mini shop's tutorial Continue comes
    // only once the highlighted upgrade is bought.
    [Fact]
    public void TheTutorialAndDivisionOnesFirstTracksGoOnByTheEndScreenAndTheMiniShop()
    {
        StartToMainMenu();
        var tracks = new List<string>();
        for (int race = 0; race < 7; race++)
        {
            if (IsMainMenuUp)   // first, and after the tutorial (its card goes)
            {
                FrameLoop.Run(200);
                UnityEngine.Object.FindObjectsOfType<DivisionCard>().Single(c => c.divisionItem.division == Divisions.instance.currentDivision).OnClickPlay();
            }
            RideToTheEndScreen();
            tracks.Add(GameSystem.instance.currentTrackDescriptor.name);
            Assert.NotNull(TurboNet.instance.GetLocalScores().GetScore(GameSystem.instance.currentTrackDescriptor.boardId.id)); // kept as a best time
            var logic = LogicSystem.instance;
            var next = RaceTests.Part<UIButton>(MenuSystem.instance.Peek(), "continueButton");
            Assert.True(FrameLoop.RunUntil(() => next.gameObject.activeInHierarchy && !MenuSystem.instance.IsTransitioning(), 1200));
            RaceTests.Press(next);
            FrameLoop.Run(120);
            if (MenuSystem.instance.Peek() is FollowUpMenu) { RaceTests.Press(RaceTests.Part<MenuButton>(MenuSystem.instance.Peek(), "continueButton")); FrameLoop.Run(120); }
            if (MenuSystem.instance.Peek() is MiniShop shop)
            {
                next = RaceTests.Part<UIButton>(shop, "continueButton");
                Assert.Equal(race == 2, !next.gameObject.activeSelf);   // the tutorial's: Continue comes once it is done
                if (race == 2)
                {
                    Assert.Equal(90, Wallet.instance.GetBalance(Currency.Cash));
                    RaceTests.Press(RaceTests.Part<BikeShopItem>(shop, "currentBike").pedal.upgradeButton);
                    FrameLoop.Run(2);
                    Assert.Equal(40, Wallet.instance.GetBalance(Currency.Cash));
                    Assert.True(next.gameObject.activeSelf);
                }
                RaceTests.Press(next);
            }
            Assert.True(Until(() => (logic == null || !logic.isLevelFinished) && !SceneLoader.isLoading, 30));   // on to the next track, or the menu
        }
        Assert.Equal(new[] { "Tutorial 1", "Tutorial 2", "Tutorial 3", "Tutorial 4", "Tutorial 5", "Track 1-1", "Track 1-2" }, tracks);
        Assert.True(GameProgress.instance.progress.tutorial.hasCompletedMiniShopTutorial);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheFirstTutorialTrackShowsItsSigns()
    {
        StartToMainMenu();
        UnityEngine.Object.FindObjectsOfType<DivisionCard>().Single(c => c.divisionItem.division == Divisions.tutorial).OnClickPlay();
        Assert.True(Until(() => IsLevelLoaded));

        var signs = GameSystem.instance.tutorialTriggers; // as LoadLevel finds and draws them
        Assert.Equal(new[] { typeof(TutorialTriggerForward), typeof(TutorialTriggerUp), typeof(TutorialTriggerDownLanding) }, signs.Select(s => s.GetType()));
        Assert.All(signs, s => Assert.IsType<TutorialIndicator>(s.trigger));
        Assert.Empty(exceptions);
    }

    // Whether the server was asked for all of these since its log was given.
    static bool Asked(StringWriter log, params string[] requests)
    {
        lock (log) return requests.All(log.ToString().Contains);
    }

    [Fact]
    public void BackOnTheMenuAfterAFirstRaceTheDownloaderFetchesTracksAndOpponentsAgain()
    {
        AsANewProcess();
        StartToMainMenu();
        RaceTests.RideCareerRace(); // before the downloader's first round
        var log = new StringWriter();
        server.Log = log;
        EndScreenTools.ExitToMenu();
        Assert.True(Until(() => IsMainMenuUp && !SceneLoader.isLoading));
        Assert.True(Until(() => Asked(log, "/content/tracks/", "/gethighscoreatscore"), 20));
    }

    [Fact]
    public void TheQuickplayCardStartsARaceOnATrackWonInTheSameSession()
    {
        AsANewProcess();
        var log = new StringWriter();
        server.Log = log;
        StartToMainMenu(unlockAll: true);
        // The downloader fetches the missing tracks, then looks for quickplay opponents while no track is won.
        Assert.True(Until(() => Asked(log, "boss1.zip"), 20));
        FrameLoop.Run(60);
        RaceTests.RideCareerRace();
        EndScreenTools.ExitToMenu();
        Assert.True(Until(() => IsMainMenuUp && !SceneLoader.isLoading));

        ((QuickplayCard)MainMenuItemList.instance.GetItem("quickplay").card).OnClickPlayEasy();
        Assert.True(Until(() => IsLevelLoaded));
        Assert.Equal(GameSystem.GameMode.Quickplay, GameSystem.instance.gameMode);
        Assert.Empty(exceptions);
    }
}
