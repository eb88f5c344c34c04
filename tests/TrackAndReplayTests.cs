using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TrackItems;
using UnityEngine;
using Xunit;

// The track editor (editing heights with undo and redo, placing triggers and items, saving and
// loading a track), recording a run and racing its replay as a ghost, and the shipped tutorial track
// with its career ghost; the runs are ridden in real races.
public class TrackAndReplayTests : GameTest, IDisposable
{
    static readonly string realHome = Environment.GetEnvironmentVariable("HOME");

    void IDisposable.Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", realHome);
        Dispose();
    }

    void StartToMainMenu()
    {
        StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 2000));
    }

    // The editor keeps its tracks in ~/<editor folder>: home is this test's data folder, and the
    // editor's cached folder is dropped so it is made again there.
    TrackEditor OpenEditor()
    {
        Environment.SetEnvironmentVariable("HOME", dataRoot);
        typeof(TrackEditorConfig).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        StartToMainMenu();
        return ReopenEditor();
    }

    static TrackEditor ReopenEditor()
    {
        SceneLoader.Load(Scenes.trackEditor); // what the main menu's editor card does
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 500));
        return UnityEngine.Object.FindObjectOfType<TrackEditor>();
    }

    // Drags the mouse from height map column 'from' to 'to' at height y on the track's middle line.
    static void Drag(TrackEditor editor, int from, int to, float y)
    {
        Func<int, Vector3> screen = i => editor.camera.WorldToScreenPoint(new Vector3(i * editor.trackMesh.scale.x, y, -editor.trackMesh.driveAreaWidth / 2));
        Input.mousePosition = screen(from);
        Input.SetMouseButton(0, true);
        FrameLoop.Step();
        Input.mousePosition = screen(to);
        FrameLoop.Step();
        Input.SetMouseButton(0, false);
        FrameLoop.Step();
    }

    // Presses and releases a key while holding the modifier keys.
    static void Press(KeyCode key, params KeyCode[] modifiers)
    {
        foreach (var k in modifiers.Append(key)) Input.SetKey(k, true);
        FrameLoop.Step();
        Input.SetKey(key, false);
        FrameLoop.Step();
        foreach (var k in modifiers) Input.SetKey(k, false);
    }

    // Opens the first (or only) file of the editor's track list.
    static void LoadFirstTrackFile(TrackEditor editor)
    {
        editor.menu.OnClickLoad();
        FrameLoop.Step();
        Press(KeyCode.Return);
    }

    static void SaveNewAndLoad(TrackEditor editor, string title)
    {
        editor.menu.title.text = title; // what typing the name into the title box shows
        editor.menu.OnClickSave();
        Assert.True(File.Exists(Path.Combine(TrackEditorMenu.trackDir, title + ".track")));
        editor.menu.OnClickNew();
        LoadFirstTrackFile(editor);
    }

    static int[] LapHeights(TrackEditor editor, int from, int to) =>
        Enumerable.Range(from, to - from + 1).Select(i => editor.trackMesh.data.heights[i - editor.trackMesh.startExtent]).ToArray();

    static TriggerItem PlaceTrigger(TrackEditor editor, int from, int to)
    {
        editor.menu.OnClickTriggerTool();
        Drag(editor, from, to, 0f);
        Press(KeyCode.Return);
        return editor.level.items.OfType<TriggerItem>().Last();
    }

    [Fact]
    public void EditorPaintsHeightsUndoesRedoesAndSavesAndLoadsTheTrack()
    {
        var editor = OpenEditor();
        editor.menu.OnClickPaint();
        int painted = Mathf.RoundToInt(6f / editor.trackMesh.scale.y);

        Drag(editor, 100, 110, 6f);
        Assert.All(LapHeights(editor, 100, 110), h => Assert.Equal(painted, h));
        Press(KeyCode.Z, KeyCode.LeftControl);
        Assert.All(LapHeights(editor, 100, 110), h => Assert.Equal(0, h));
        Press(KeyCode.Z, KeyCode.LeftControl, KeyCode.LeftShift);
        Assert.All(LapHeights(editor, 100, 110), h => Assert.Equal(painted, h));

        SaveNewAndLoad(editor, "hills");
        Assert.True(PopupSystem.instance.IsEmpty());
        Assert.All(LapHeights(editor, 100, 110), h => Assert.Equal(painted, h));
        Assert.Equal(0, LapHeights(editor, 111, 111)[0]);
    }

    [Fact]
    public void EditorPlacesATriggerAndAnItemThatSurviveSaveAndLoad()
    {
        var editor = OpenEditor();
        int start = editor.trackMesh.startExtent;
        PlaceTrigger(editor, 120, 125);
        editor.menu.OnClickItemTool();
        Input.SetKey(KeyCode.LeftControl, true);
        Drag(editor, 140, 140, 3f);
        Input.SetKey(KeyCode.LeftControl, false);

        SaveNewAndLoad(editor, "items");
        var trigger = editor.level.items.OfType<SupermanTrigger>().Single();
        Assert.Equal((120 - start, 6), (trigger.index, trigger.length));
        var item = editor.level.items.OfType<CollectableItem>().Single();
        Assert.Equal((140 - start) * editor.trackMesh.scale.x, item.trackSpacePosition.x, 2);
        Assert.Equal(3f, item.trackSpacePosition.y, 2);
        Assert.Equal(140 * editor.trackMesh.scale.x, editor.level.itemGameObjects[item].transform.position.x, 2);
    }

    [Fact]
    public void DeletingHeightsMovesTheTriggersAfterThemAndUndoMovesThemBack()
    {
        var editor = OpenEditor();
        int start = editor.trackMesh.startExtent;
        var trigger = PlaceTrigger(editor, 120, 125);
        editor.menu.OnClickSelection();
        Drag(editor, 100, 109, 0f);

        Press(KeyCode.Delete);
        var moved = editor.level.items.OfType<TriggerItem>().Single();
        Assert.Equal((110 - start, 6), (moved.index, moved.length));
        Assert.Equal(110 * editor.trackMesh.scale.x, moved.trigger.transform.position.x, 2);
        Assert.Equal(990, editor.trackMesh.data.heights.Length);

        Press(KeyCode.Z, KeyCode.LeftControl);
        Assert.Same(trigger, editor.level.items.OfType<TriggerItem>().Single());
        Assert.Equal(120 * editor.trackMesh.scale.x, trigger.trigger.transform.position.x, 2);
        Assert.Equal(1000, editor.trackMesh.data.heights.Length);
    }

    [Fact]
    public void UndoAfterLoadingATrackChangesNothing()
    {
        var editor = OpenEditor();
        editor.menu.OnClickSelection();
        Drag(editor, 100, 109, 0f);
        Press(KeyCode.Delete);
        editor.menu.title.text = "short";
        editor.menu.OnClickSave();

        LoadFirstTrackFile(editor);
        Press(KeyCode.Z, KeyCode.LeftControl);
        Assert.Equal(990, editor.trackMesh.data.heights.Length);
    }

    [Fact]
    public void EditorStillOpensAfterATrackFileFailedToLoad()
    {
        var editor = OpenEditor();
        var track = editor.trackMesh;
        File.WriteAllBytes(Path.Combine(TrackEditorMenu.trackDir, "damaged.track"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });

        LoadFirstTrackFile(editor);
        Assert.IsType<MessagePopup>(PopupSystem.instance.Peek());
        Assert.Same(track, editor.trackMesh);

        editor.menu.OnClickExit();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 500));
        Assert.NotNull(ReopenEditor().trackMesh); // the editor remembers the failed file as its last track
    }

    // The tutorial race ridden from the main menu with Space held; the bike's positions by race time.
    static Dictionary<float, Vector3> RideTutorialRace()
    {
        RaceTests.StartToMainMenu();
        return RaceTests.RideCareerRace();
    }

    // The run as saved with its score (and uploaded).
    static Replay SavedRun()
    {
        var replay = new Replay();
        replay.LoadFromStream(GameSystem.ReadReplayBlobFile(Directory.GetFiles(Paths.UserReplaysPath, "*.replay").Single())); // the uploaded blob
        return replay;
    }

    [Fact]
    public void RecordedRunReadsBackWithItsFramesPlayerAndFinishTime()
    {
        RideTutorialRace();
        var replay = SavedRun();

        Assert.Equal(LogicSystem.instance.playerTime.Value, replay.finishTime, 4);
        Assert.Equal(PublicProfile.GetMe().playerInfo.username, replay.playerInformation.username);
        Assert.True(replay.GetReplayTimeLength() > replay.finishTime); // and the ride out after the line
    }

    [Fact]
    public void GhostOfARecordedRunMovesBetweenItsFrames()
    {
        var path = RideTutorialRace();
        var ghost = GameSystem.instance.replayBikes.Last(); // the run played again behind the end screen
        float t = path.Keys.ElementAt(path.Count / 2), next = t + Time.fixedDeltaTime;

        ghost.LoadFrame(t + Time.fixedDeltaTime / 2); // halfway between the frames of two steps
        Assert.Equal((path[t].x + path[next].x) / 2, ghost.bikePosition.x, 2);
        ghost.LoadFrame(t, true);
        Assert.Equal(path[t].x, ghost.bikePosition.x, 3);
    }

    [Fact]
    public void GhostTakesTheRecordedCrashPose()
    {
        RaceTests.StartToMainMenu();
        var (fell, restTime, _) = RaceTests.RideIntoANoseDive(); // lying still a second after the crash
        RaceTests.RideCareerRace(); // on to the finish
        var ghost = GameSystem.instance.replayBikes.Last(); // the run played again behind the end screen

        ghost.LoadFrame(restTime - 2f); // before the crash
        Assert.False(ghost.bikeNode.isRagdollEnabled);
        ghost.LoadFrame(restTime);
        Assert.True(ghost.bikeNode.isRagdollEnabled);
        Assert.Equal(0f, Vector2.Distance(fell, ghost.bikeNode.ragdollRider.upperBack.position), 1);
    }

    [Fact]
    public void TutorialRaceRidesAgainstItsInstalledCareerGhost()
    {
        RideTutorialRace();
        var ghost = GameSystem.instance.replayBikes.First(); // the division's opponent
        Assert.Equal("tutorial_1", GameSystem.instance.currentTrackDescriptor.filename);
        var track = GameSystem.instance.level.track;
        ghost.LoadFrame(ghost.replay.finishTime);
        Assert.InRange(ghost.bikePosition.x, track.finishLinePosition - 2, track.finishLinePosition + 2);
        Assert.InRange(ghost.bikePosition.y - track.GetInterpolatedHeightAt(ghost.bikePosition.x), 0f, 2f);
    }

    [Fact]
    public void EditorShowsItsTestRidesAndRacesThemAsGhosts()
    {
        var faults = new List<string>();
        Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) faults.Add(text + trace); };
        Application.logMessageReceived += log;
        try
        {
            var editor = OpenEditor();
            editor.menu.title.text = "ride"; // what typing the name into the title box shows
            float firstRun = 0;
            for (int run = 0; run < 3; run++)
            {
                editor.menu.OnClickPlay();
                Assert.True(FrameLoop.RunUntil(() => GameSystem.hasInstance && GameSystem.instance.isLevelLoaded && !SceneLoader.isLoading, 1000));
                Assert.Equal(run, GameSystem.instance.replayBikes.Count); // the rides before race as ghosts
                if (run == 1) Assert.Equal(firstRun, GameSystem.instance.replayBikes[0].replay.finishTime, 4);

                Input.SetKey(KeyCode.Space, true);
                Assert.True(FrameLoop.RunUntil(() => LogicSystem.instance.isLevelFinished, 3000));
                Input.SetKey(KeyCode.Space, false);
                firstRun = LogicSystem.instance.playerTime.Value;
                TrackEditor.EditTrack(); // back to the editor, as its button in the race does
                Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 500));
                FrameLoop.Run(30);
                editor = UnityEngine.Object.FindObjectOfType<TrackEditor>();
                // The editor shows each ride's replay and the last ride's autosave, each a bike on its rig.
                Assert.Equal(run + 2, UnityEngine.Object.FindObjectsOfType<ReplayBike>().Count(b => b.bikeNode != null));
            }
        }
        finally { Application.logMessageReceived -= log; }
        Assert.Empty(faults);
    }

    // The back key in a test ride goes back to the editor.
    [Fact]
    public void TheBackKeyInATestRideGoesBackToTheEditor()
    {
        var editor = OpenEditor();
        editor.menu.title.text = "ride";
        editor.menu.OnClickPlay();
        Assert.True(FrameLoop.RunUntil(() => GameSystem.hasInstance && GameSystem.instance.isLevelLoaded && !SceneLoader.isLoading, 1000));
        FrameLoop.Run(30);
        Input.SetKey(KeyCode.Escape, true);
        FrameLoop.Step();
        Input.SetKey(KeyCode.Escape, false);
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == Scenes.trackEditor, 500));
        Assert.IsType<TrackEditorMenu>(MenuSystem.instance.Peek());
    }
}
