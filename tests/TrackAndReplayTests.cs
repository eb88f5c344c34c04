using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TrackItems;
using UnityEngine;
using Xunit;

// The track editor (J15-J17), recording and replaying runs (J9, J10) and the shipped tutorial
// track (J22). A full race is out of reach (blank prefab content), so the replay tests set up the
// track and bikes the way GameSystem.LoadLevel does.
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

    // The first career track of a fresh profile, loaded from the installed data the way
    // GameSystem.LoadLevel loads it, in a game system (bikes remove themselves without one).
    Level LoadTutorialTrack(out TrackDescriptor track, out MutableDictionary environment)
    {
        StartToMainMenu();
        track = Divisions.instance.divisions[0].currentTrack;
        environment = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + track.environment + ".json");
        var level = new GameObject("Track Layer").AddComponent<Level>();
        level.LoadTrack(environment, track, GameSystem.GameMode.Career, 0);
        level.PopulateTrack(environment);
        typeof(GameSystem).GetProperty("level").SetValue(GameSystem.instance, level); // as LoadLevel sets it
        return level;
    }

    // A two second run (100 steps of 0.02 s) recorded as GameSystem records it: each physics step
    // moves the bike one unit and saves a frame; from step crashAt on, the bike is crashed.
    static ReplayRecorder RecordRun(Level level, MutableDictionary environment, int crashAt = 0)
    {
        var info = PublicProfile.GetMe().playerInfo;
        var bike = new GameObject("Bike").AddComponent<PlayerBike>();
        var recorder = bike.replayRecorder = new ReplayRecorder(bike, info);
        bike.Setup(level, environment, info);
        recorder.OpenFileForWriting("tutorial_1", true);
        var ragdoll = bike.bikeNode.ragdollBike;
        for (int i = 1; i <= 100; i++)
        {
            float t = i * Time.fixedDeltaTime;
            bike.bikePosition = new Vector3(10 + i, 2, 0);
            ragdoll.ragFrame.position = new Vector3(10 + i, 5 + i, 0);
            ragdoll.ragFrame.rotation = Quaternion.Euler(0, 0, i);
            ragdoll.ragFrontWheel.position = new Vector3(11.5f + i, 4 + i, -0.25f);
            if (i == crashAt) recorder.CrashBegin(bike.bikeNode.ragdollRider, ragdoll, t);
            else if (crashAt > 0 && i > crashAt) recorder.CrashKeyFrame(bike.bikeNode.ragdollRider, ragdoll, t, Time.fixedDeltaTime);
            bike.SaveReplayFrame(t);
        }
        recorder.finishTime = 2f;
        recorder.CloseFile();
        return recorder;
    }

    static ReplayBike AsGhost(ReplayBike ghost, Level level, MutableDictionary environment)
    {
        ghost.Setup(level.track, environment, ghost.playerInformation);
        ghost.RestartFromBeginning();
        return ghost;
    }

    // Stands for GameSystem's replay bike prefab.
    static ReplayBike ReplayBikePrefab() => new GameObject("ReplayBike").AddComponent<ReplayBike>();

    [Fact]
    public void RecordedRunReadsBackWithItsFramesPlayerAndFinishTime()
    {
        var level = LoadTutorialTrack(out _, out var environment);
        var recorder = RecordRun(level, environment);

        Assert.True(recorder.hasRecordedReplay);
        var replay = new Replay();
        replay.LoadFromStream(GameSystem.ReadReplayBlobFile(recorder.packedReplayFilePath)); // the uploaded blob
        Assert.Equal(2f, replay.finishTime);
        Assert.Equal(2f, replay.GetReplayTimeLength(), 4);
        Assert.Equal(PublicProfile.GetMe().playerInfo.username, replay.playerInformation.username);
        Assert.Equal(new Vector2(110, 2), replay.LoadFrame(2f).position);
    }

    [Fact]
    public void GhostOfARecordedRunMovesBetweenItsFrames()
    {
        var level = LoadTutorialTrack(out _, out var environment);
        var recorder = RecordRun(level, environment);
        var ghost = AsGhost(ReplayBike.LoadFromFile(recorder.rawReplayFilePath, ReplayBikePrefab()), level, environment);

        ghost.LoadFrame(50.5f * Time.fixedDeltaTime); // halfway between the frames of steps 50 and 51
        Assert.Equal(60.5f, ghost.bikePosition.x, 3);
        ghost.LoadFrame(25 * Time.fixedDeltaTime, true);
        Assert.Equal(35f, ghost.bikePosition.x, 3);
    }

    [Fact]
    public void GhostTakesTheRecordedCrashPoseBetweenKeyFrames()
    {
        var level = LoadTutorialTrack(out _, out var environment);
        var recorder = RecordRun(level, environment, crashAt: 50);
        var ghost = AsGhost(ReplayBike.LoadFromFile(recorder.rawReplayFilePath, ReplayBikePrefab()), level, environment);

        ghost.LoadFrame(45 * Time.fixedDeltaTime);
        Assert.False(ghost.bikeNode.isRagdollEnabled);
        ghost.LoadFrame(56 * Time.fixedDeltaTime); // steps of 0.02 s: crash key frames at steps 54 and 58
        Assert.True(ghost.bikeNode.isRagdollEnabled);
        var ragdoll = ghost.bikeNode.ragdollBike;
        Assert.Equal(0f, Vector3.Distance(new Vector3(66, 61, 0), ragdoll.ragFrame.position), 3);
        Assert.Equal(56f, ragdoll.ragFrame.rotation.eulerAngles.z, 1);
        Assert.Equal(0f, Vector3.Distance(new Vector3(67.5f, 60, -0.25f), ragdoll.ragFrontWheel.position), 2);
    }

    [Fact]
    public void TutorialTrackAndItsGhostAreInstalledAndRideTogether()
    {
        var level = LoadTutorialTrack(out var track, out var environment);
        Assert.Equal("tutorial_1", track.filename);
        bool ready = false;
        TrackChecker.CheckTrack(track, () => ready = true);
        Assert.True(ready && PopupSystem.instance.IsEmpty()); // no download before racing

        var opponent = Divisions.instance.divisions[0].currentOpponent.ToOpponentDetails(track);
        var ghost = AsGhost(ReplayBike.LoadFromZipFile(opponent.replayZipFile, opponent.replayFilename, ReplayBikePrefab()), level, environment);
        ghost.LoadFrame(ghost.finishTime);
        Assert.InRange(ghost.bikePosition.x, level.track.finishLinePosition - 2, level.track.finishLinePosition + 2);
        Assert.InRange(ghost.bikePosition.y - level.track.GetInterpolatedHeightAt(ghost.bikePosition.x), 0f, 2f);
    }
}
