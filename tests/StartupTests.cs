/*
 * Drives the game through real starts to check what a start loads and what a pause saves. Most
 * tests first call StartToMainMenu and then act through the scene's own components, sending clicks
 * as SendMessage calls by method name. SignedInStartupTests does the same against the server from
 * its OnlineTest base. It collects every logged exception in a list, subscribed in its constructor
 * and unsubscribed in Dispose.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// What the scenes hold and the start hands on: saving on pause, the editor card, the achievement
// banner, a tapped notification, and saves that survive an interrupted write.
public class StartupTests : GameTest
{
    public StartupTests()
    {
        // The wallet's file path is kept per process, so it is found anew in this test's folder.
        Wallet.walletPath = null;
    }

    /// <summary>
    /// The assertion fails the test if the main menu is not up before RunUntil's limit of 2000 runs
    /// out.
    /// </summary>
    void StartToMainMenu()
    {
        StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
    }

    /// <summary>
    /// Read anew on each use, so values taken before and after a restart can be compared.
    /// </summary>
    static long Experience { get { return PublicProfile.GetMe().progression.experience; } }

    [Fact]
    public void APauseSavesWhatWasBoughtEarnedAndUnlockedAndARestartPaysNoAchievementTwice()
    {
        StartToMainMenu();
        var wallet = Wallet.instance;
        // With saveNow false the gift is not saved by this call, so finding it after the restart
        // shows that the pause saved it.
        wallet.GiveCurrencies("race", new Money(400, 0), saveNow: false);
        Assert.True(VirtualItemList.instance.rockets.Purchase(false));
        GameAchievements.ShareReplay();
        Assert.True(AchievementSystem.instance.allAchievements["share_a_replay"].isUnlocked);
        // Taken after the purchase and the unlock. The restart must leave experience unchanged,
        // which it would not if the unlocked achievement paid out again.
        long cash = wallet.GetBalance(Currency.Cash), xp = Experience;

        // The second start loads only what this pause wrote.
        FrameLoop.Pause(true);
        StartToMainMenu();

        Assert.True(AchievementSystem.instance.allAchievements["share_a_replay"].isUnlocked);
        Assert.Equal(xp, Experience);
        Assert.Equal(cash, Wallet.instance.GetBalance(Currency.Cash));
        Assert.True(Wallet.instance.GetItemAmount("rocket") > 0);
    }

    [Fact]
    public void TheMainMenuListsTheEditorCardWhichOpensTheTrackEditor()
    {
        StartToMainMenu();
        var card = UnityEngine.Object.FindObjectOfType<EditorCard>();
        Assert.NotNull(card);

        // Calls the card's OnClickPlay by name, as a click on it would.
        card.SendMessage("OnClickPlay");
        Assert.True(FrameLoop.RunUntil(() => Scenes.IsCurrentScene(Scenes.trackEditor) && !SceneLoader.isLoading, 600));
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<TrackEditor>());
    }

    [Fact]
    public void AnUnlockShowsItsBannerAndASecondUnlockWaitsItsTurn()
    {
        StartToMainMenu();
        var banner = UnityEngine.Object.FindObjectOfType<AchievementNotification>();
        Assert.NotNull(banner);
        var achievements = AchievementSystem.instance.allAchievements;

        // Two unlocks back to back: the first shows at once and the second must wait until the
        // first is done.
        GameAchievements.ShareReplay();
        GameAchievements.LoginTurboNet();
        Assert.True(banner.isShowing);
        Assert.Equal(achievements["share_a_replay"].title, banner.achievementTitleLabel.text);

        // Sixty steps later the first title is still shown, so the second unlock has not replaced
        // it.
        FrameLoop.Run(60);
        Assert.Equal(achievements["share_a_replay"].title, banner.achievementTitleLabel.text);
        Assert.True(FrameLoop.RunUntil(() => banner.achievementTitleLabel.text == achievements["get_social"].title, 600));
        Assert.True(FrameLoop.RunUntil(() => !banner.isShowing, 600));
    }

    [Fact]
    public void ALeftoverTempFileDoesNotCorruptTheNextSave()
    {
        const string leftover = "left over from an interrupted write";
        Directory.CreateDirectory(Path.GetDirectoryName(Wallet.walletPath));
        // Plants the temporary file that an interrupted atomic write of the wallet would leave
        // behind.
        File.WriteAllText(Paths.AtomicFileFor(Wallet.walletPath), leftover);

        var wallet = Wallet.instance;
        wallet.GiveCurrencies("race", new Money(300, 0));
        // Latin1 maps every byte to a character, so the file reads back whatever it holds.
        Assert.DoesNotContain(leftover, File.ReadAllText(Wallet.walletPath, Encoding.Latin1));
        // With the wallet object gone, the next Wallet.instance must report the 300 from what was
        // saved.
        UnityEngine.Object.DestroyImmediate(wallet.gameObject);
        Assert.Equal(300, Wallet.instance.GetBalance(Currency.Cash));
    }

    [Fact]
    public void TheCrashScreenMailsAReportForAPlayerWhoNeverSignedIn()
    {
        StartToMainMenu();
        string mail = null;
        // Keeps the logged OpenURL line for a mailto link, which holds the report's text.
        Application.LogCallback onLog = (message, stackTrace, type) => { if (message.StartsWith("Application.OpenURL: mailto:")) mail = message; };
        Bailout.Bail(new InvalidOperationException("a fault"));
        Assert.True(FrameLoop.RunUntil(() => Scenes.IsCurrentScene(Scenes.bailoutScene), 10));

        // Subscribed only around the click, so only the mail opened by OnClick is caught.
        Application.logMessageReceived += onLog;
        UnityEngine.Object.FindObjectOfType<Bailout>().SendMessage("OnClick");
        Application.logMessageReceived -= onLog;
        // The exception's message appears URL-encoded in the link, its space as %20.
        Assert.Contains("a%20fault", mail);
    }
}

// The same for a player signed in to the game's server (the in-process stand-in).
public class SignedInStartupTests : OnlineTest
{
    readonly System.Collections.Generic.List<string> faults = new System.Collections.Generic.List<string>();

    public SignedInStartupTests()
    {
        Application.logMessageReceived += OnLog;
    }

    void OnLog(string message, string stackTrace, LogType type)
    {
        // Only exceptions are kept, each with its stack trace.
        if (type == LogType.Exception) faults.Add(message + "\n" + stackTrace);
    }

    public override void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        base.Dispose();
    }

    void StartSignedIn()
    {
        // The callback points the client at the test server's URL.
        SceneContent.StartGame(() => DebugSettings.instance.turbonetUrl = server.Url);
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
        // On a second start the saved session may already be signed in, and then sign-in is
        // skipped.
        if (TurboNet.instance.IsAuthenticated()) return;
        var user = SignIn();
        user.username = GameService.Binding.playerAlias; // the name the login flow asks for, saved with the user
        TurboNet.instance.ConnectUser(user);
    }

    [Fact]
    public void ASignedInRestartReachesTheMainMenuWithoutAFault()
    {
        StartSignedIn();
        FrameLoop.Run(10);
        // Drops the first start's faults, so only the restart's count.
        faults.Clear();
        StartSignedIn();
        FrameLoop.Run(10);
        Assert.True(faults.Count == 0, string.Join("\n", faults));
    }

    [Fact]
    public void TappingAJamRoundNotificationOpensTheJamMenu()
    {
        StartSignedIn();
        Assert.True(Until(() => TurboNet.instance.jamManager.jamRound != null));
        // The tap is made while the game is paused, as when a notification brings the game back.
        FrameLoop.Pause(true);
        Prime31.EtceteraAndroid.OpenFromNotification("jam-round-started");
        FrameLoop.Pause(false);
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamMenu));
    }

    [Fact]
    public void TappingAJamRoundNotificationInARaceLeavesItForTheJamMenuOverTheMainMenu()
    {
        StartSignedIn();
        Assert.True(Until(() => TurboNet.instance.jamManager.jamRound != null));
        FrameLoop.Run(30);
        // Rides until the race clock runs, so the tap lands during a race.
        RaceTests.RideCareerRace(() => LogicSystem.instance.isRaceClockRunning);
        FrameLoop.Pause(true);
        Prime31.EtceteraAndroid.OpenFromNotification("jam-round-started");
        FrameLoop.Pause(false);

        // In a race the tap first asks whether to leave; the Yes button's arguments are sent back
        // as its click.
        var leave = (MessagePopup)PopupSystem.instance.Peek();
        var yes = Array.Find(leave.GetComponentsInChildren<MessagePopupButton>(), b => b.label.text == "Yes");
        leave.SendMessage("OnClickButton", new MenuButton.ClickEvent(yes.arguments));
        Assert.True(Until(() => Scenes.IsCurrentScene(Scenes.menuScene) && !SceneLoader.isLoading && MenuSystem.instance.Peek() is JamMenu));
        // The jam menu sits on top of the main menu, with nothing else in the stack.
        Assert.Equal(2, MenuSystem.instance.Count);
    }
}
