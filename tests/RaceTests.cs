using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// A career race from the main menu to the end screen, as a new player rides it.
public class RaceTests : GameTest, IDisposable
{
    readonly List<string> exceptions = new List<string>();

    public RaceTests()
    {
        Wallet.walletPath = null; // kept per process: found anew in this test's folder
        Application.logMessageReceived += OnLog;
    }

    void OnLog(string message, string stack, LogType type)
    {
        // From Play on (the game system is up): the main menu's own faults are not the race's.
        if (type == LogType.Exception && GameSystem.hasInstance) exceptions.Add(message + "\n" + stack);
    }

    void IDisposable.Dispose()
    {
        Application.logMessageReceived -= OnLog;
        Dispose();
    }

    static string MenuOnTop => MenuSystem.hasInstance && !MenuSystem.instance.IsEmpty() ? MenuSystem.instance.Peek().GetType().Name : null;

    internal static void StartToMainMenu()
    {
        SceneContent.StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 2000));
        FrameLoop.Run(30);
    }

    // From the main menu (or on in a race): the current career item's Play, then Space held (pedal) until the end
    // screen is up and the level is finished. Returns the bike's positions by race time.
    internal static Dictionary<float, Vector3> RideCareerRace(Func<bool> until = null)
    {
        if (!GameSystem.hasInstance) UnityEngine.Object.FindObjectsOfType<DivisionCard>().Single(c => c.divisionItem.division == Divisions.instance.divisions[0]).OnClickPlay(); // the tutorial division
        Assert.True(FrameLoop.RunUntil(() => GameSystem.hasInstance && GameSystem.instance.isLevelLoaded && !SceneLoader.isLoading, 1000));

        var path = new Dictionary<float, Vector3>();
        var logic = LogicSystem.instance;
        Input.SetKey(KeyCode.Space, true);
        FrameLoop.RunUntil(() =>
        {
            var bike = GameSystem.instance.playerBike;
            // the frame saved in the last physics step, by its race time
            if (logic.isRaceClockRunning && !logic.hasCrossedFinishLine && bike.gameObject.activeSelf) path[logic.replayTime - Time.fixedDeltaTime] = bike.bikePosition;
            return (until != null && until()) || logic.isLevelFinished && MenuOnTop == "EndScreenMenu";
        }, 3000);
        Input.SetKey(KeyCode.Space, false);
        return path;
    }

    // From the main menu: the tutorial race, nose-diving off its first jump (Space with Up and Right
    // held); once crashed, Space is pressed until the bike is back. Returns where the rider fell, the
    // race time when the ragdoll lay still and where the bike lay then.
    internal static (Vector3 fell, float restTime, Vector3 bikeLay) RideIntoANoseDive()
    {
        RideCareerRace(() => GameSystem.instance.playerBike.hasCrashed || LogicSystem.instance.raceClock > 1f && SetKeys(true, KeyCode.UpArrow, KeyCode.RightArrow));
        Assert.True(GameSystem.instance.playerBike.hasCrashed);
        SetKeys(false, KeyCode.UpArrow, KeyCode.RightArrow, KeyCode.Space);
        var bike = GameSystem.instance.playerBike;
        FrameLoop.Run(60); // the ragdoll falls and lies still
        var fell = bike.riderPosition;
        var bikeLay = bike.bikePosition;
        float rest = LogicSystem.instance.replayTime - Time.fixedDeltaTime;
        Assert.True(FrameLoop.RunUntil(() => SetKeys(FrameLoop.frame % 20 < 10, KeyCode.Space) || !bike.hasCrashed, 600));
        SetKeys(false, KeyCode.Space);
        FrameLoop.Run(2);
        return (fell, rest, bikeLay);
    }

    // A button pressed as NGUI does: the press, then the click (a MenuButton takes one click per press).
    internal static void Press(Component button)
    {
        UICamera.Notify(button.gameObject, "OnPress", true);
        UICamera.Notify(button.gameObject, "OnClick", null);
    }

    // A part of a menu's prefab, by its field.
    internal static T Part<T>(object menu, string field)
    {
        for (var t = menu.GetType(); ; t = t.BaseType)
            if (t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is FieldInfo f) return (T)f.GetValue(menu);
    }

    static bool SetKeys(bool down, params KeyCode[] keys)
    {
        foreach (var k in keys) Input.SetKey(k, down);
        return false;
    }

    [Fact]
    public void NoseDiveCrashesAndTheBikeRespawnsNearTheCrash()
    {
        StartToMainMenu();
        var (fell, _, bikeLay) = RideIntoANoseDive();

        var bike = GameSystem.instance.playerBike;
        var logic = LogicSystem.instance;
        Assert.Equal(1, logic.numCrashes);
        Assert.InRange(fell.x - logic.crashPosition.x, 0f, 15f); // the ragdoll went on from the crash
        Assert.InRange(fell.y - GameSystem.instance.level.track.GetInterpolatedHeightAt(fell.x), 0f, 1.5f); // and lies on the ground
        Assert.InRange(Vector2.Distance(bikeLay, logic.crashPosition), 0f, 8f); // the bike lies where it crashed
        Assert.InRange(bike.bikePosition.x, fell.x, fell.x + 12); // back on the bike just ahead of it
        Assert.InRange(bike.riderPosition.y - bike.bikePosition.y, 3f, 6f); // the rider's body on the bike again
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CareerRaceFromTheMainMenuFinishesPaysSavesAndPlaysTheRunAgain()
    {
        StartToMainMenu();
        long cash = Wallet.instance.GetBalance(Currency.Cash), xp = PublicProfile.GetMe().progression.experience;
        RideCareerRace();

        Assert.Empty(exceptions);
        var logic = LogicSystem.instance;
        Assert.True(logic.isLevelFinished);
        Assert.InRange(logic.playerTime.Value, 4f, 10f);
        Assert.Equal("EndScreenMenu", MenuOnTop);
        Assert.Equal(cash + 30, Wallet.instance.GetBalance(Currency.Cash));
        Assert.Equal(xp + 200, PublicProfile.GetMe().progression.experience);

        // Behind the end screen the run plays again (its frames: TrackAndReplayTests).
        Assert.True(GameSystem.instance.isReplayingRace);

        MenuSystem.instance.Peek().SendMessage("OnClickShowPlayback");
        FrameLoop.Run(10);
        Assert.True(EndScreenTools.isWatchingPlayback);
        FrameLoop.Run(60);
        TopBar.instance.OnClickResetPlayback(); // the playback bar's restart
        FrameLoop.Run(1);
        Assert.InRange(logic.replayTime, 0f, 0.05f);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheEndScreensTopBarButtonGoesToTheMainMenuWhichHasNone()
    {
        StartToMainMenu();
        RideCareerRace();
        FrameLoop.Run(60);
        var navigation = Part<GameObject>(TopBar.instance, "navigationButton");
        Assert.True(navigation.activeInHierarchy);
        Press(navigation.transform);
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 1000));
        FrameLoop.Run(60);
        Assert.False(GameSystem.hasInstance);
        Assert.False(Part<GameObject>(TopBar.instance, "navigationButton").activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LeavingARaceAsksFirstNoStaysAndYesLeaves()
    {
        StartToMainMenu();
        RideCareerRace(() => LogicSystem.instance.raceClock > 1f);
        foreach (var answer in new[] { "No", "Yes" })
        {
            SetKeys(true, KeyCode.P);
            FrameLoop.Step();
            SetKeys(false, KeyCode.P);
            Assert.True(FrameLoop.RunUntil(() => MenuSystem.instance.Peek() is PauseMenu && !MenuSystem.instance.IsTransitioning(), 120));
            Press(Part<MenuButton>(MenuSystem.instance.Peek(), "exitButton"));
            FrameLoop.Run(60);
            var alert = Assert.IsType<MessagePopup>(PopupSystem.instance.Peek());
            Press(alert.GetComponentsInChildren<MessagePopupButton>().Single(b => b.label.text == answer));
            FrameLoop.Run(60);
            Assert.True(PopupSystem.instance.IsEmpty());
            if (answer == "Yes") break;
            Assert.IsType<PauseMenu>(MenuSystem.instance.Peek());   // still in the race
            Press(Part<MenuButton>(MenuSystem.instance.Peek(), "resumeButton"));
            FrameLoop.Run(60);
            Assert.False(GameSystem.instance.isPaused);
        }
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 1000));
        Assert.False(GameSystem.hasInstance);
        Assert.Empty(exceptions);
    }

    // A phone player's race: holding the HUD's pedal button rides as Space does; its pause button, and the back key,
    // pause the race with the pause menu.
    [Fact]
    public void TheHudsPedalRidesAndItsPauseButtonAndTheBackKeyPauseTheRace()
    {
        StartToMainMenu();
        RideCareerRace(() => true);
        var game = GameSystem.instance;
        var logic = LogicSystem.instance;
        GameObject Button(TouchController.Button kind) => game.hud.touchController.buttons.First(b => b.button == kind).gameObject;
        float start = game.playerBike.bikePosition.x;
        UICamera.Notify(Button(TouchController.Button.Throttle), "OnPress", true);
        Assert.True(FrameLoop.RunUntil(() => logic.raceClock > 2f, 600));
        UICamera.Notify(Button(TouchController.Button.Throttle), "OnPress", false);
        Assert.InRange(game.playerBike.bikePosition.x - start, 20f, 100f);
        foreach (var pause in new Action[]
        {
            () => { UICamera.Notify(Button(TouchController.Button.Pause), "OnPress", true); UICamera.Notify(Button(TouchController.Button.Pause), "OnPress", false); },
            () => { SetKeys(true, KeyCode.Escape); FrameLoop.Step(); SetKeys(false, KeyCode.Escape); },
        })
        {
            pause();
            Assert.True(FrameLoop.RunUntil(() => MenuSystem.instance.Peek() is PauseMenu && !MenuSystem.instance.IsTransitioning(), 120));
            float clock = logic.raceClock;
            FrameLoop.Run(30);
            Assert.Equal(clock, logic.raceClock);
            Press(Part<MenuButton>(MenuSystem.instance.Peek(), "resumeButton"));
            FrameLoop.Run(60);
            Assert.False(game.isPaused);
        }
        Assert.Empty(exceptions);
    }
}
