using System;
using System.Linq;
using System.Threading;
using TrackItems;
using UnityEngine;
using Xunit;

// The data the jobs read: tracks from the server stand-in (blank placeholders) and the shipped
// tutorial track's signs, loaded the way GameSystem.LoadLevel loads them.
public class DataTests : OnlineTest
{
    void StartToMainMenu()
    {
        SceneContent.StartGame(() => DebugSettings.instance.turbonetUrl = server.Url);
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 2000));
    }

    // The track in its environment, as GameSystem.LoadLevel loads it for the game mode.
    static Level LoadTrack(TrackDescriptor track, GameSystem.GameMode mode, out MutableDictionary environment)
    {
        environment = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + track.environment + ".json");
        var level = new GameObject("Track Layer").AddComponent<Level>();
        level.LoadTrack(environment, track, mode, 0);
        level.PopulateTrack(environment);
        typeof(GameSystem).GetProperty("level").SetValue(GameSystem.instance, level); // as LoadLevel sets it
        return level;
    }

    [Fact]
    public void ABossTrackComesFromTheServerWithAGhostThatRidesItToTheFinish()
    {
        StartToMainMenu();
        var boss = MainMenuItemList.instance.allItems.OfType<BossItem>().First(b => b.trackDesc.environment == "junkyard");
        var track = boss.trackDesc;
        bool ready = false;
        TrackChecker.CheckTrack(track, () => ready = true); // what the boss card's play button does first
        Assert.True(Until(() => ready));

        var level = LoadTrack(track, GameSystem.GameMode.Career, out var environment);
        var opponent = boss.opponent.ToOpponentDetails(track);
        var ghost = ReplayBike.LoadFromZipFile(opponent.replayZipFile, opponent.replayFilename, new GameObject("ReplayBike").AddComponent<ReplayBike>());
        ghost.Setup(level.track, environment, ghost.playerInformation);
        ghost.RestartFromBeginning();
        ghost.LoadFrame(ghost.finishTime);
        Assert.Equal("junkyard", (string)environment["environment"]);
        Assert.True(ghost.bikePosition.x > level.track.finishLinePosition);
        Assert.InRange(ghost.bikePosition.y - level.track.GetInterpolatedHeightAt(ghost.bikePosition.x), 0f, 2f);
    }

    [Fact]
    public void AnUnlockedPremiumWeekDownloadsItsTrackAndLoadsIt()
    {
        StartToMainMenu();
        int week = Premium.currentBonusTrackWeek;
        DateTime now = TimeUtil.serverTimeIfAvailable;
        Wallet.instance.GiveSubscription("premium", now.AddDays(-1), now.AddDays(6), "special offer");
        var premiumTracks = PremiumTracksManager.instance;
        premiumTracks.UnlockWeeksFromPremiumSubscription();
        bool downloaded = false;
        premiumTracks.DownloadTrack(week, () => downloaded = true); // what the week's play button asks for

        Assert.True(Until(() => downloaded));
        var track = premiumTracks.LoadTrackDescriptor(week);
        var level = LoadTrack(track, GameSystem.GameMode.ReplayAttack, out _);
        Assert.True(level.track.finishLinePosition > level.track.startLapPosition.x);
    }

    [Fact]
    public void TheFirstTutorialTrackShowsItsSigns()
    {
        StartToMainMenu();
        var level = LoadTrack(Divisions.tutorial.tracks[0], GameSystem.GameMode.Career, out _);
        level.CreateItems();
        level.FindTriggerItems(out _, out var signs); // as LoadLevel finds and draws them
        level.BuildTutorialDotLines(signs);

        Assert.Equal(new[] { typeof(TutorialTriggerForward), typeof(TutorialTriggerUp), typeof(TutorialTriggerDownLanding) }, signs.Select(s => s.GetType()));
        Assert.All(signs, s => Assert.IsType<TutorialIndicator>(s.trigger));
    }
}
