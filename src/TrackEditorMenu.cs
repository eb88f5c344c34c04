/*
 * Runs the track editor screen: it restores or creates a track on start, wires menu buttons and
 * keyboard shortcuts to the editor's tools, saves and loads track files, and keeps a small library
 * of height prefabs in a binary file. It also loads up to three rotating full replays plus one
 * autosave replay of the current track as ghost bikes, and scrubs them in Update by how far the
 * camera sits from the median bike. Replay slot rotation and per-slot locks are kept in static
 * dictionaries backed by PlayerPrefs, so the static SaveReplays can use them from the game scene.
 * Start must run before the other methods, because it finds the TrackEditor that everything else
 * uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class TrackEditorMenu : Menu
{
    public UILabel title;
    public UIInput titleInput;

    private TrackEditor trackEditor;
    /// <summary>
    /// Prefabs in load order. The paging offsets below index into this list, and the prefab file on
    /// disk is rewritten from it after each change.
    /// </summary>
    private List<TrackPrefab> prefabs = new List<TrackPrefab>();
    private UIPanel panel;
    public UILabel toggleMenuButtonLabel;
    public GameObject menuObject;
    /// <summary>
    /// Tracks whether the side menu is slid in; OnClickToggleMenu flips it and picks the tween
    /// target from it.
    /// </summary>
    private bool isShowingMenu = true;
    public TrackEditorTooltip tooltip;
    public UIWidget scrollableArea;
    /// <summary>
    /// Probability that a hint is shown; ShowRandomHint lowers it after each hint shown.
    /// </summary>
    private float tooltipChance = 1;

    public UIButton prefabNextPageButton;
    public UIButton prefabPreviousPageButton;
    public UIButton triggerNextPageButton;
    public UIButton triggerPreviousPageButton;
    public UIButton itemNextPageButton;
    public UIButton itemPreviousPageButton;
    public GameObject prefabNode;
    public GameObject triggerSelectorNode;
    public GameObject itemSelectorNode;
    private const float prefabAnimationDuration = 0.1f;

    public ReplayBike replayBikePrefab;
    /// <summary>
    /// One ghost bike per loaded replay, in the same order as the time labels, so a bike's position
    /// in this list is also its lock key.
    /// </summary>
    private readonly List<ReplayBike> replayBikes = new List<ReplayBike>();
    private List<Replay> replays = new List<Replay>();
    /// <summary>
    /// Maps each loaded replay to the file it came from, so DeleteReplay knows which file to
    /// remove.
    /// </summary>
    private Dictionary<Replay, string> replayPaths = new Dictionary<Replay, string>();
    private List<TrackEditorReplayItem> replayItems = new List<TrackEditorReplayItem>();
    /// <summary>
    /// The bike with the median finish time. Update uses it to place the lock icon and to drive the
    /// shared replay clock; it is null when no replays are loaded.
    /// </summary>
    private ReplayBike middleBike;
    /// <summary>
    /// Shared playback time in seconds. Every ghost bike loads this frame, so they stay in step.
    /// </summary>
    private float replayTime;
    public UIAtlas atlas;
    public UISprite bikeLock;
    public Transform topRight;
    public TrackEditorReplayItem replayItemTemplate;

    private Sprite bikeLockedSprite;
    private Sprite bikeUnlockedSprite;
    private static readonly string fullReplayIndexKey = "trackeditor_fullReplayIndex";
    /// <summary>
    /// Cached map from track filename to the full replay slot that the next save should try first;
    /// it is reloaded from PlayerPrefs before every read and write.
    /// </summary>
    private static Dictionary<string, int> fullReplayIndex;
    private static string replayLocksKey = "EditorReplayLocks";
    /// <summary>
    /// Cached lock flags keyed by the strings "0" to "3", one per time label position (three full
    /// slots plus the autosave). A locked full slot is skipped when SaveReplays rotates.
    /// </summary>
    private static Dictionary<string, bool> replayLocks;

    /// <summary>
    /// Number of full replay slots kept per track; slot indices wrap modulo this value.
    /// </summary>
    public const int maxFullReplaysPerTrack = 3;

    /// <summary>
    /// Static, so it survives the scene change to play mode, and Start can reopen the editor with
    /// the tool that was active.
    /// </summary>
    public static TrackEditor.Tool lastTool { get; private set; }

    static TrackEditorMenu()
    {
        // The editor opens with the Selection tool the first time it starts in a session.
        lastTool = TrackEditor.Tool.Selection;
    }

    public static string editorDir
    {
        get
        {
            return TrackEditorConfig.instance.editorDir;
        }
    }

    public static string trackDir
    {
        get
        {
            return TrackEditorConfig.instance.tracksDir;
        }
    }

    public static string prefabPath
    {
        get
        {
            return Paths.Combine(editorDir, "prefabs.bin");
        }
    }

    public static string savePath
    {
        get
        {
            // Null when no track has been saved or loaded yet, which makes Start create a fresh
            // track.
            return PlayerPrefs.GetString("trackeditor_autosave", null);
        }
        set
        {
            PlayerPrefs.SetString("trackeditor_autosave", value);
            // Flushed at once so the path survives a crash or a scene switch.
            PlayerPrefs.Save();
        }
    }

    static string autosaveReplayPath
    {
        // A single autosave replay shared by all tracks; New and Load delete it so it doesn't show
        // up with another track.
        get { return Path.Combine(trackDir, "autosave.replay"); }
    }

    public bool isInputEnabled
    {
        get
        {
            // Keyboard shortcuts are ignored while the title field has focus or any popup is open,
            // so typing a track name or answering a dialog doesn't trigger tools.
            return !titleInput.isSelected && MonoSingleton<PopupSystem>.instance.IsEmpty();
        }
    }

    static void SetFullReplayIndex(string trackFilename, int index)
    {
        // Reloads from PlayerPrefs first, so entries for other tracks written elsewhere are kept
        // when the whole dictionary is stored back.
        LoadFullReplayIndex();
        fullReplayIndex[trackFilename] = index;
        PlayerPrefsUtil.SetDictionary(fullReplayIndexKey, fullReplayIndex);
    }

    static void LoadFullReplayIndex()
    {
        // Falls back to an empty dictionary when nothing is stored yet, so callers can index it
        // without a null check.
        fullReplayIndex = PlayerPrefsUtil.GetDictionary<string, int>(fullReplayIndexKey)
            ?? new Dictionary<string, int>();
    }

    static int GetFullReplayIndex(string trackFilename)
    {
	LoadFullReplayIndex();

	// Tracks with no stored entry start rotating at slot 0.
	var result = 0;
	fullReplayIndex.TryGetValue(trackFilename, out result);
	return result;
    }

    static string GetFullReplayPath(string trackName, int index)
    {
	// Builds the path from the track name and slot number, for example "mytrack" and slot 1 give
	// "mytrack-1.replay" inside the tracks folder.
	return Path.Combine(trackDir, trackName + "-" + index + ".replay");
    }

    /// <summary>
    /// Stores heights relative to the point just left of the selection it was captured from, so a
    /// prefab can be dropped onto any base height.
    /// </summary>
    struct TrackPrefab
    {
        public int[] heights;
    }

    void SetTitle(string text)
    {
        titleInput.value = text;
        // The input field and the label are set together; Save and LoadReplays read title.text, so
        // the label is the value that counts.
        title.text = text;
    }

    void SaveCamera()
    {
        PlayerPrefs.SetFloat("trackeditor_zoom", trackEditor.cameraZoom);
        PlayerPrefs.SetFloat("trackeditor_cam_x", trackEditor.camera.transform.position.x);
        PlayerPrefs.SetFloat("trackeditor_cam_y", trackEditor.camera.transform.position.y);
        PlayerPrefs.Save();
    }

    void LoadCamera()
    {
        // With no stored values, zoom and position default to 0.
        trackEditor.cameraZoom = PlayerPrefs.GetFloat("trackeditor_zoom", 0);
        float camx = PlayerPrefs.GetFloat("trackeditor_cam_x", 0);
        float camy = PlayerPrefs.GetFloat("trackeditor_cam_y", 0);
        // Keeps the camera's current z, because only x, y and zoom are saved.
        trackEditor.camera.transform.position = new Vector3(camx, camy, trackEditor.camera.transform.position.z);
    }

    void SaveTool()
    {
        if (trackEditor.currentTool != null)
            trackEditor.currentTool.Save();
    }

    /// <summary>
    /// Start runs in a set order: it restores the last saved track, or makes a new one, before
    /// loading replays, because the replay file names come from title.text.
    /// </summary>
    protected override void Start()
    {
        trackEditor = FindObjectOfType<TrackEditor>();
        panel = GetComponent<UIPanel>();

        // The editor reference is looked up before the base Start runs.
        base.Start();

        if (TopBar.hasInstance)
        {
            // Removes any top bar carried over from the main menu, since the editor has its own
            // controls.
            Destroy(TopBar.instance.gameObject);
        }

        // The saved track is reopened only when a path is stored, the file exists and LoadTrack
        // returns true; in any other case a blank track is made.
        if (savePath != null && File.Exists(savePath) && trackEditor.LoadTrack(savePath, false))
        {
            trackEditor.level.CreateItems();

            string name = Path.GetFileNameWithoutExtension(savePath);
            title.text = name;
            SetTitle(name);
            isLevelLoadedFromDisk = true;
            // Reopens with the tool used before going into play mode.
            trackEditor.ChangeTool(lastTool);
        }
        else
        {
            trackEditor.CreateTrack();
            SetTitle("new track");
            trackEditor.ChangeTool(TrackEditor.Tool.Selection);
        }

        tooltip.Show("Hint: You can pan the camera by holding down the middle mouse button", 5);

        LoadCamera();
        LoadReplays();
        LoadPrefabs();
    }

    private void LoadPrefabs()
    {
        // With no prefab file the list is left as it is and the buttons are not refreshed.
        if (!File.Exists(prefabPath))
            return;

        prefabs.Clear();
        try
        {
            // File layout: an int32 prefab count, then for each prefab an int32 length followed by
            // that many int32 heights.
            using (var reader = new BinaryReader(File.OpenRead(prefabPath)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int length = reader.ReadInt32();
                    var prefab = new TrackPrefab();
                    prefab.heights = new int[length];
                    for (int j = 0; j < length; j++)
                        prefab.heights[j] = reader.ReadInt32();
                    prefabs.Add(prefab);
                }
            }
        }
        catch (Exception e)
        {
            // A damaged file is logged, not thrown; prefabs read before the failure stay in the
            // list, and the buttons are still refreshed below.
            Debug.LogException(e);
        }
        UpdatePrefabButtons();
    }

    private void SavePrefabs()
    {
        // Writes the same layout LoadPrefabs reads: the count, then each prefab's length and
        // heights.
        using (var writer = new BinaryWriterNoAlloc(File.OpenWrite(prefabPath)))
        {
            writer.Write(prefabs.Count);
            for (int i = 0; i < prefabs.Count; i++)
            {
                writer.Write(prefabs[i].heights.Length);
                for (int j = 0; j < prefabs[i].heights.Length; j++)
                    writer.Write(prefabs[i].heights[j]);
            }
        }
    }

    /// <summary>
    /// Loads one replay file into a ghost bike at the track start and adds a numbered time label
    /// for it; the number is the new bike count, so labels are 1-based in load order.
    /// </summary>
    private void AddReplay(string path)
    {
        var replay = new Replay();
        try
        {
            // If any step throws, the error is logged and nothing is added to the lists, because
            // all list updates come after the steps that can fail.
            replay.LoadFromFile(path);

            var bike = ReplayBike.LoadReplay(replay, replayBikePrefab);

            var player = PlayerInformation.CreateDefault();
            bike.Setup(
                trackEditor.trackMesh,
                trackEditor.level.environmentInfo,
                player);

            // disable effects that are not needed
            bike.bikeNode.dustTrail.gameObject.SetActive(false);
            bike.bikeNode.boostTrail.gameObject.SetActive(false);

            Vector3 middlePoint = trackEditor.trackMesh.GetMiddlePointAt(0);
            // Bikes start at the track's middle point at index 0, with height 0; LoadReplays then
            // spreads them along z.
            middlePoint.y = 0;
            bike.transform.position = middlePoint;

            bike.SetPlayerStartNumber(0);

            bike.RestartFromBeginning();
            // Shows the first frame right away, so the bike is posed before Update starts
            // scrubbing.
            bike.LoadFrame(0, false);

            replayBikes.Add(bike);
            replays.Add(replay);
            replayPaths[replay] = path;

            AddTimeLabel(replayBikes.Count, replay);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Rebuilds the ghost bikes from the full replay slots of the current title and from the
    /// autosave replay. With countReplays set, the stored rotation index is moved past the highest
    /// slot found on disk.
    /// </summary>
    private void LoadReplays(bool countReplays = false)
    {
        // Only scene objects are destroyed here; the replay files stay on disk.
        ClearReplays(deleteReplays: false);
        // Locks must be loaded before AddReplay, because AddTimeLabel reads them.
        LoadReplayLocks();

        for (int i = 0; i < maxFullReplaysPerTrack; ++i) {
            var path = GetFullReplayPath(title.text, i);
            if (File.Exists(path)) {
                AddReplay(path);

                if (countReplays) {
                    // Example: with files in slots 0 and 1, the index is set to 1 and then to 2,
                    // so the next finished run writes slot 2.
                    var nextReplayIndex = (i + 1) % maxFullReplaysPerTrack;
                    SetFullReplayIndex(title.text, nextReplayIndex);
                }
            }
        }

        // The autosave replay is added after the full slots, so it gets the last label number.
        if (File.Exists(autosaveReplayPath)) {
            AddReplay(autosaveReplayPath);
        }

        // Bikes are spread along z between these two values. Example with 3 bikes: -8, -16.5 and
        // -25.
        float firstBikeZ = replayBikes.Count > 1 ? -8 : -10;
        float lastBikeZ = replayBikes.Count > 1 ? -25 : -22;
        for (int i = 0; i < replayBikes.Count; i++)
        {
            var bike = replayBikes[i];
            var v = bike.transform.localPosition;
            if (replayBikes.Count > 1) {
                bike.transform.localPosition = new Vector3(v.x, v.y, firstBikeZ + (i / (float)(replayBikes.Count - 1)) * (lastBikeZ - firstBikeZ));
            } else {
                // A single bike sits midway, at -10 + (-22 - -10) / 2 = -16.
                bike.transform.localPosition = new Vector3(v.x, v.y, firstBikeZ + (lastBikeZ - firstBikeZ) / 2);
            }
        }

        if (replayBikes.Count > 0)
            middleBike = Extensions.Median(replayBikes, b => b.replay.finishTime);

        // The template only serves as a source for Instantiate in AddTimeLabel and is kept hidden.
        replayItemTemplate.gameObject.SetActive(false);
    }

    static void LoadReplayLocks() {
        replayLocks = PlayerPrefsUtil.GetDictionary<string, bool>(replayLocksKey)
            ?? new Dictionary<string, bool>();

        // Fills keys "0" to "3" with false, so both AddTimeLabel (up to three full replays plus
        // the autosave) and SaveReplays can index without a missing-key exception.
        for (int i = 0; i < 4; i++) {
            string key = i.ToString();
            if (!replayLocks.ContainsKey(key)) {
                replayLocks[key] = false;
            }
        }
    }

    /// <summary>
    /// Saves the autosave replay and, once the level is finished, a full replay for the currently played track.
    /// The full replays rotate between indices 0-2.
    /// </summary>
    public static void SaveReplays() {
	// Static, so the game scene can call it without a menu instance. The recorder file is closed
	// first, so the copy reads a complete file.
	var gameSystem = MonoSingleton<GameSystem>.instance;
        var replayRecorder = gameSystem.playerBike.replayRecorder;
        var replayPath = replayRecorder.rawReplayFilePath;
        replayRecorder.CloseFile();

        if (File.Exists(replayPath) && replayRecorder.hasRecordedReplay) {
            // The autosave copy is written whenever a replay was recorded, whether or not the
            // level was finished.
            File.Copy(replayPath, autosaveReplayPath, overwrite: true);

            var logicSystem = MonoSingleton<LogicSystem>.instance;
            if (logicSystem.isLevelFinished) {
                // Tries at most three slots, starting at the stored index. Example: the index is 2
                // and slot 2 is locked, so the try at i = 1 writes slot 0 and stores 1. If all
                // three slots are locked, nothing is written and the index stays as it is.
                for (int i = 0; i < maxFullReplaysPerTrack; ++i) {
                    var track = gameSystem.currentTrackDescriptor;

                    var replayIndex =
                        (GetFullReplayIndex(track.filename) + i) % maxFullReplaysPerTrack;
                    // Lock keys are slot numbers as strings.
                    var isReplayLocked = replayLocks[replayIndex.ToString()];

                    if (isReplayLocked) continue;

                    var fullReplayPath = GetFullReplayPath(track.filename, replayIndex);
                    File.Copy(replayPath, fullReplayPath, overwrite: true);

                    var nextReplayIndex = (replayIndex + 1) % maxFullReplaysPerTrack;
                    SetFullReplayIndex(track.filename, nextReplayIndex);
                    break;
                }
            }
        }
    }

    void AddTimeLabel(int number, Replay replay)
    {
        var item = Instantiate(replayItemTemplate);
        // The lock key is the zero-based position, matching both the bike's index in replayBikes
        // and the keys LoadReplayLocks fills in.
        var itemIndex = number - 1;

        item.Init(number, replay, this, replayLocks[itemIndex.ToString()]);

        topRight.AddChild(item.transform);

        var pos = replayItemTemplate.transform.localPosition;
        // Stacks labels downward from the template's position by one label height each; the third
        // label sits two heights below the template.
        pos.y -= item.label.height * itemIndex;
        item.transform.localPosition = pos;

        replayItems.Add(item);
        item.gameObject.SetActive(true);
    }

    void ShowRandomHint(string[] hints)
    {
        // Skips the hint with probability 1 - tooltipChance.
        if (UnityEngine.Random.value > tooltipChance)
            return;
        if (hints.Length > 0)
        {
            tooltip.Show("Hint: " + hints[UnityEngine.Random.Range(0, hints.Length)], 5);
            // Each hint shown multiplies the chance by 0.98, with a floor of 0.1; it reaches the
            // floor after about 114 hints.
            tooltipChance = Mathf.Max(0.1f, tooltipChance * 0.98f);
        }
    }

    public void OnClickToggleMenu()
    {
        isShowingMenu = !isShowingMenu;
        toggleMenuButtonLabel.text = isShowingMenu ? "<" : ">";
        // Slides the menu 319 units to the left to hide it; the label arrow points the way the
        // next click will move it.
        TweenPosition.Begin(menuObject, 0.2f, isShowingMenu ? Vector3.zero : new Vector3(-319, 0));

        if (!isShowingMenu)
        {
            string[] hints = new string[] {
                "Press [SPACE] to show/hide the menu"
            };
            ShowRandomHint(hints);
        }
    }

    void OnClickSettings()
    {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<TrackEditorTrackOptionsPopup>("TrackEditorTrackOptionsPopup");
        popup.Init(trackEditor);
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    public void OnClickSelection()
    {
        // ChangeTool's result decides whether a hint is shown, so the tool buttons below only show
        // a hint when the tool actually changed.
        if (trackEditor.ChangeTool(TrackEditor.Tool.Selection))
        {
            string[] hints = new string[] {
                "{Selection Tool} Right click to clear selection",
                "{Selection Tool} Hold [SHIFT] while click dragging to resize current selection",
                "You can undo your changes by pressing [CONTROL]+[Z] and redo them by pressing [CONTROL]+[SHIFT]+[Z]"
            };
            ShowRandomHint(hints);
        }
    }

    public void OnClickPaint()
    {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Paint))
        {
            string[] hints = new string[] {
                "{Paint Tool} Hold down Left mouse button to paint the track heights"
            };
            ShowRandomHint(hints);
        }
    }

    public void OnClickSmooth()
    {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Smooth))
        {
            string[] hints = new string[] {
                "{Smooth Tool} Hold down Left mouse button to smooth out the track inside the area"
            };
            ShowRandomHint(hints);
        }
    }

    public void OnClickMove()
    {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Move))
        {
            string[] hints = new string[] {
                "{Move Tool} Drag the arrows to adjust height/placement"
            };
            ShowRandomHint(hints);
        }
    }

    public void OnClickWhoops()
    {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Whoops))
        {
            string[] hints = new string[] {
                "{Whoops Tool} Drag the green control point to adjust the whoops"
            };
            ShowRandomHint(hints);
        }
    }

    public void OnClickCurve()
    {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Spline))
        {
            string[] hints = new string[] {
                "{Curve Tool} Drag the green control points to adjust the curve",
                "{Curve Tool} Press [RETURN] to apply current curve",
                "{Curve Tool} By holding [CONTROL] you can adjust the heights of the curve",
            };
            ShowRandomHint(hints);
        }
    }

    public void OnClickItemTool()
    {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Item))
        {
            string[] hints = new string[] {
                "[Ctrl] click to place items, drag to move, right click to delete, press [X] to delete all"
            };
            ShowRandomHint(hints);
        }
    }

    public void OnClickTriggerTool()
    {
        if (trackEditor.ChangeTool(TrackEditor.Tool.Trigger))
        {
            string[] hints = new string[] {
                "[Return] to place trigger, [Ctrl + Mouse] to remove trigger"
            };
            ShowRandomHint(hints);
        }
    }

    public void OnChangedTool()
    {
        // Every ToolButton in the scene updates its own highlight from the editor.
        ToolButton[] toolButtons = FindObjectsOfType<ToolButton>();
        foreach (ToolButton button in toolButtons)
        {
            button.OnToolChanged(trackEditor);
        }

        // Remembered so that Start can restore this tool after a round trip through play mode.
        lastTool = trackEditor.tool;

        // Each selector panel slides to y = 0 when its tool is active and to y = -150 otherwise;
        // its buttons are refreshed before it slides in.
        if (trackEditor.tool == TrackEditor.Tool.Selection)
        {
            UpdatePrefabButtons();
            TweenPosition.Begin(prefabNode, prefabAnimationDuration, Vector3.zero);
        }
        else
        {
            TweenPosition.Begin(prefabNode, prefabAnimationDuration, new Vector3(0, -150));
        }

        if (trackEditor.tool == TrackEditor.Tool.Item)
        {
            // UpdateItemButtons casts currentTool to ItemTool, so it is called only while the Item
            // tool is active; UpdateTriggerButtons below works the same way with TriggerTool.
            UpdateItemButtons();
            TweenPosition.Begin(itemSelectorNode, prefabAnimationDuration, Vector3.zero);
        }
        else
        {
            TweenPosition.Begin(itemSelectorNode, prefabAnimationDuration, new Vector3(0, -150));
        }

        if (trackEditor.tool == TrackEditor.Tool.Trigger)
        {
            UpdateTriggerButtons();
            TweenPosition.Begin(triggerSelectorNode, prefabAnimationDuration, Vector3.zero);
        }
        else
        {
            TweenPosition.Begin(triggerSelectorNode, prefabAnimationDuration, new Vector3(0, -150));
        }
    }

    public void OnClickClearReplays()
    {
	// Deletes the autosave replay and the current title's full replay files, not only the bikes in
	// the scene.
	ClearReplays(deleteReplays: true);
    }

    public void OnClickPlay()
    {
        // Play runs only after a save succeeds, so it opens the file that was just written.
        Save(Play);
    }

    public void OnClickNew()
    {
        EventHistory history = MonoSingleton<EventHistory>.instance;
        // The user is asked only when there are changes in the history that are not yet saved;
        // "Yes" saves first, "No" discards, and "Cancel" does nothing.
        if (!history.isSaved && history.hasHistory)
        {
            Alert.Show("New track", "Do you want to save your changes?", Alert.Type.YesNoCancel, (popup, action) =>
            {
                if (action != "Cancel")
                {
                    if (action == "Yes")
                        Save(New);
                    else
                        New();
                }
            });
        }
        else
            New();
    }

    /// <summary>
    /// Removes one replay's bike, label and file.
    /// </summary>
    public void DeleteReplay(Replay replay)
    {
        replays.Remove(replay);

        var bike = replayBikes.Find(x => x.replay == replay);
        replayBikes.Remove(bike);
        Destroy(bike.gameObject);

        var item = replayItems.Find(x => x.replay == replay);
        replayItems.Remove(item);
        Destroy(item.gameObject);

        var path = replayPaths[replay];
        replayPaths.Remove(replay);
        Paths.DeleteSafely(path);

        // Clears the stored rotation index for every track, so the next finished run starts again
        // at slot 0.
        PlayerPrefs.DeleteKey(fullReplayIndexKey);
    }

    /// <summary>
    /// Destroys all ghost bikes and labels. With deleteReplays set, it also deletes the autosave
    /// and this title's full replay files and clears the stored rotation index.
    /// </summary>
    void ClearReplays(bool deleteReplays = false)
    {
        foreach (var replayBike in replayBikes)
        {
            Destroy(replayBike.gameObject);
        }
        replayBikes.Clear();
        middleBike = null;

        foreach (var item in replayItems)
        {
            Destroy(item.gameObject);
        }
        replayItems.Clear();

        // The static cache may still be null if no replay index was loaded yet.
        if (fullReplayIndex != null) fullReplayIndex.Clear();

        if (!deleteReplays) return;

        Paths.DeleteSafely(autosaveReplayPath);
        for (int i = 0; i < maxFullReplaysPerTrack; ++i) {
            Paths.DeleteSafely(GetFullReplayPath(title.text, i));
        }
        PlayerPrefs.DeleteKey(fullReplayIndexKey);
    }

    /// <summary>
    /// When true, Update stops moving the shared replay clock, so the ghosts hold their frame.
    /// </summary>
    bool isBikeLocked = false;

    /// <summary>
    /// The lock is keyed by the bike's position in replayBikes, the same key the label was built
    /// with, and is saved to PlayerPrefs at once.
    /// </summary>
    public void SetReplayLocked(Replay replay, bool shouldLock) {
	var index = replayBikes.FindIndex(x => x.replay == replay).ToString();
	replayLocks[index] = shouldLock;
	PlayerPrefsUtil.SetDictionary(replayLocksKey, replayLocks);
    }

    void New()
    {
        // Replay files of the previous track are kept; only the scene objects go.
        ClearReplays(deleteReplays: false);

        // delete the autosave replay when creating a new track
        if (File.Exists(autosaveReplayPath))
        {
            Paths.DeleteSafely(autosaveReplayPath);
        }

        trackEditor.CreateTrack();
        SetTitle("new track");

        // A fresh track is not tied to a file, so its first save checks for an existing file of
        // the same name.
        isLevelLoadedFromDisk = false;
        trackEditor.selection = null;
        // Forces the Selection tool and shows its hint as for a click.
        OnClickSelection();
        tooltip.Show("New track created!", 5);
    }

    public void OnClickSave()
    {
        Save();
    }

    void FocusTitleInput()
    {
        titleInput.isSelected = true;
    }

    /// <summary>
    /// Saves the track to the tracks folder under the title, then runs onSaved. A title equal to
    /// "new track" in any letter case is refused, and an existing file with the same name needs
    /// confirmation, unless it is the file already loaded.
    /// </summary>
    void Save(System.Action onSaved = null)
    {
        System.Action<string> doSave = (filePath) =>
        {
            // doSave builds the track data from the editor state and writes it to the given path;
            // it is shared by the direct path and the overwrite confirmation.
            var format = new TrackFormat();

            TrackData data = new TrackData();
            data.heights = trackEditor.trackMesh.data.heights;
            data.laps = trackEditor.trackSettings.laps;
            data.scale = trackEditor.level.track.scale;
            data.items = new List<TrackData.Item>();

            // save placed items
            foreach (var t in trackEditor.level.itemGameObjects.Keys)
            {
                var item = new TrackData.Item();
                item.type = TrackItemList.GetIndex(t.GetType());
                t.Serialize(ref item);
                data.items.Add(item);
            }

            // save triggers
            foreach (var t in trackEditor.level.items)
            {
                if (t is TrackItems.TriggerItem)
                {
                    var item = new TrackData.Item();
                    item.type = TrackItemList.GetIndex(t.GetType());
                    t.Serialize(ref item);
                    data.items.Add(item);
                }
            }

            // savePath is updated before writing, so Start reopens this file next time.
            savePath = filePath;
            // The old file is removed and then recreated with FileMode.Create, so the file holds
            // only the new data.
            Paths.DeleteSafely(savePath);

            using (var outStream = File.Open(savePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                format.Save(data, outStream);
            }

            isLevelLoadedFromDisk = true;
            EventHistory history = MonoSingleton<EventHistory>.instance;
            // Marks the history as saved, so New and Load stop asking.
            history.isSaved = true;
            if (onSaved != null)
                onSaved();
        };

        if (string.Equals(title.text, "new track", StringComparison.OrdinalIgnoreCase))
        {
            Alert.Show("Please give the track a name", Alert.Type.Ok, (popup, action) =>
            {
                var popOutAnim = popup.GetComponent<MenuAnimation>();
                // Focus moves to the title field only after the alert's pop-out animation plus 0.1
                // s has passed.
                Invoke("FocusTitleInput", prefabAnimationDuration + popOutAnim.popOutAnimation.length);
                return;
            });
        }
        else
        {
            string filePath = Paths.Combine(trackDir, title.text + ".track");
            // The overwrite prompt is skipped only when the editor was loaded from this same file;
            // a new title that matches another track's file always asks.
            if (!(isLevelLoadedFromDisk && filePath == savePath) && File.Exists(filePath))
            {
                Alert.Show("Save track", "Track with that name already exists, are you sure that you want to replace it?", Alert.Type.YesNo, (popup, action) =>
                {
                    if (action == "Yes")
                        doSave(filePath);
                });
            }
            else
                doSave(filePath);
        }
    }

    public void OnClickLoad()
    {
        EventHistory history = MonoSingleton<EventHistory>.instance;
        // Same save prompt as OnClickNew, with Load as the next step.
        if (!history.isSaved && history.hasHistory)
        {
            Alert.Show("Load track", "Do you want to save your changes?", Alert.Type.YesNoCancel, (popup, action) =>
            {
                if (action != "Cancel")
                {
                    if (action == "Yes")
                        Save(Load);
                    else
                        Load();
                }
            });
        }
        else
            Load();
    }

    void Load()
    {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<TrackEditorFileSelect>("TrackEditorFileSelectPopup");
        // The pattern matches names with ".tr" followed later by a "k", such as ".track". Only the
        // first selected file is used.
        popup.Init(trackDir, @".*\.tr.*k", (editorFiles) =>
        {
            if (editorFiles.Count == 0)
                return;

            var editorFile = editorFiles[0];
            // savePath is set before LoadTrack is tried, so it points at the chosen file even if
            // loading then returns false.
            savePath = editorFile.path;
            Debug.Log("Load track " + editorFile.path);
            if (!trackEditor.LoadTrack(editorFile.path, true))
                return;
            trackEditor.level.CreateItems();
            
            SetTitle(editorFile.name);
            isLevelLoadedFromDisk = true;

            if (File.Exists(autosaveReplayPath))
            {
                // The autosave replay belongs to the previous track, so it is removed before the
                // replays of the loaded track are rebuilt.
                Paths.DeleteSafely(autosaveReplayPath);
            }
            // countReplays moves the rotation index past the slots that already exist for this
            // track.
            LoadReplays(countReplays: true);

            trackEditor.selection = null;
            OnClickSelection();
            tooltip.Show("Track '" + editorFile.name + "' was loaded", 5);
        }, () =>
        {
        });
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    public void OnClickExit()
    {
        // Camera position and zoom are stored so the next editor session starts at the same view.
        SaveCamera();
        OnClickBack();
    }

    public override void OnClickBack()
    {
        // After the menu scene loads, the menu and popup stacks that were stashed on entering the
        // editor are restored.
        SceneLoader.Load(Scenes.menuScene, () =>
        {
            MonoSingleton<MenuSystem>.instance.StashPop();
            MonoSingleton<PopupSystem>.instance.StashPop();
        });
    }

    /// <summary>
    /// Saves the current selection as a prefab, bound to the K key in Update. Selections shorter
    /// than 3 segments are ignored.
    /// </summary>
    void OnClickTrackPrefabAdd()
    {
        if (trackEditor.selection == null)
            return;
        if (trackEditor.selection.length < 3)
            return;

        TrackPrefab prefab = new TrackPrefab();
        prefab.heights = new int[trackEditor.selection.length];

        // Heights are stored relative to the point just left of the selection, so leftIndex must
        // be at least 1. Example: heights 5, 7, 9, 6 with leftIndex 1 and length 3 give 2, 4, 1.
        int start = trackEditor.trackMesh.hmap.heightData[trackEditor.selection.leftIndex - 1];
        for (int i = 0; i < trackEditor.selection.length; i++)
            prefab.heights[i] = trackEditor.trackMesh.hmap.heightData[trackEditor.selection.leftIndex + i] - start;

        prefabs.Add(prefab);
        SavePrefabs();

        // Moves to the page that holds the new prefab. Example with 4 buttons and 9 prefabs: the
        // offset goes from 0 to 4 to 8.
        while (prefabButtonOffset + prefabButtons.Length < prefabs.Count) {
            prefabButtonOffset += prefabButtons.Length;
        }
        UpdatePrefabButtons();
    }

    void OnClickTrackPrefabPreviousPage()
    {
        // Goes back only when a full page fits before the current offset.
        if (prefabButtonOffset - prefabButtons.Length >= 0)
        {
            prefabButtonOffset -= prefabButtons.Length;

            UpdatePrefabButtons();
        }
    }

    void OnClickTrackPrefabNextPage()
    {
        if (prefabButtonOffset + prefabButtons.Length < prefabs.Count)
        {
            prefabButtonOffset += prefabButtons.Length;

            UpdatePrefabButtons();
        }
    }

    void OnClickTrackTriggerPreviousPage()
    {
        if (triggerButtonOffset - triggerButtons.Length >= 0)
        {
            triggerButtonOffset -= triggerButtons.Length;
            UpdateTriggerButtons();
        }
    }

    void OnClickTrackTriggerNextPage()
    {
        // Requires the Trigger tool to be active; the trigger page buttons are only reachable
        // while its panel is shown.
        TriggerTool tool = trackEditor.currentTool as TriggerTool;

        if (triggerButtonOffset + triggerButtons.Length < tool.count)
        {
            triggerButtonOffset += triggerButtons.Length;

            UpdateTriggerButtons();
        }
    }


    /// <summary>
    /// Fixed set of slots showing one page of prefabs; prefabButtonOffset is the list index of the
    /// first slot and moves in steps of the slot count.
    /// </summary>
    public TrackPrefabButton[] prefabButtons;
    int prefabButtonOffset;

    public TrackTriggerButton[] triggerButtons;
    int triggerButtonOffset;

    public TrackItemButton[] itemButtons;
    int itemButtonOffset;

    /// <summary>
    /// Fills slot i with prefab offset + i and disables slots past the end of the list. Page
    /// buttons are enabled only when another full page exists in that direction.
    /// </summary>
    void UpdatePrefabButtons()
    {
        for (int i = 0; i < prefabButtons.Length; i++)
        {
            int index = prefabButtonOffset + i;
            if (index < prefabs.Count)
            {
                prefabButtons[i].Setup(prefabs[index].heights);
            }
            else
            {
                prefabButtons[i].Disable();
            }
        }

        // Example with 4 slots, 6 prefabs and offset 4: next is off (8 >= 6) and previous is on (0
        // >= 0).
        prefabNextPageButton.isEnabled = prefabButtonOffset + prefabButtons.Length < prefabs.Count;
        prefabPreviousPageButton.isEnabled = prefabButtonOffset - prefabButtons.Length >= 0;
    }

    void UpdateTriggerButtons()
    {
        // Returns null unless the Trigger tool is current, so callers call this only while it is
        // active.
        TriggerTool tool = trackEditor.currentTool as TriggerTool;

        for (int i = 0; i < triggerButtons.Length; i++)
        {
            int index = triggerButtonOffset + i;

            if (index < tool.count)
            {
                Type type = tool.GetTriggerType(index);
                triggerButtons[i].Setup(type);
            }
            else
            {
                triggerButtons[i].Disable();
            }
        }

        triggerNextPageButton.isEnabled = triggerButtonOffset + triggerButtons.Length < tool.count;
        triggerPreviousPageButton.isEnabled = triggerButtonOffset - triggerButtons.Length >= 0;
    }

    void UpdateItemButtons()
    {
        // Returns null unless the Item tool is current, so callers call this only while it is
        // active.
        ItemTool tool = trackEditor.currentTool as ItemTool;

        for (int i = 0; i < itemButtons.Length; i++)
        {
            int index = itemButtonOffset + i;
            if (index < tool.count)
            {
                Type type = tool.GetItemType(index);
                itemButtons[i].Setup(type);
            }
            else
            {
                itemButtons[i].Disable();
            }
        }

        itemNextPageButton.isEnabled = itemButtonOffset + itemButtons.Length < tool.count;
        itemPreviousPageButton.isEnabled = itemButtonOffset - itemButtons.Length >= 0;
    }

    void OnClickTrackPrefabDeleteItem(MenuButton.ClickEvent e)
    {
        // The button argument is the slot number on the current page; the page offset is added to
        // get the list index, and an empty slot is ignored.
        int index = StringUtil.ToInt(e.arguments[0]);

        if (prefabButtonOffset + index >= prefabs.Count)
            return;

        // The deletion is written to the prefab file at once.
        prefabs.RemoveAt(prefabButtonOffset + index);
        SavePrefabs();

        // The buttons are redrawn at the same offset, so the remaining prefabs move up into the
        // freed slot.
        UpdatePrefabButtons();
    }

    /// <summary>
    /// Replaces the selected segments with a prefab as one undoable step. Only works with the
    /// Selection tool and a non-null selection; keys 1 to 4 call it for slots 0 to 3.
    /// </summary>
    void OnClickTrackPrefabItem(MenuButton.ClickEvent e)
    {
        if (trackEditor.tool != TrackEditor.Tool.Selection)
            return;
        int index = StringUtil.ToInt(e.arguments[0]);

        if (prefabButtonOffset + index >= prefabs.Count)
            return;

        TrackEditor.Selection sel = trackEditor.selection;
        if (sel == null)
            return;

        TrackPrefab prefab = prefabs[prefabButtonOffset + index];

        // Deletion and insertion go into one combined event, so a single undo brings back the
        // original segments.
        CombinedEditEvent combinedEvent = new CombinedEditEvent("Applied prefab");
        // A one-segment selection deletes nothing, so the prefab is inserted at leftIndex before
        // the existing height.
        if (sel.length > 1)
        {
            // delete segments first
            DeleteSelectionEditEvent deleteEvent = new DeleteSelectionEditEvent("Deleted " + sel.length + " segments");
            deleteEvent.Delete(sel.leftIndex, sel.rightIndex);
            deleteEvent.EndEdit();
            combinedEvent.Add(deleteEvent);
        }

        // add heights
        var addHeightsEvent = new AddHeightsEditEvent("Add heights");
        addHeightsEvent.Add(sel.leftIndex, prefab.heights);
        addHeightsEvent.EndEdit();
        combinedEvent.Add(addHeightsEvent);

        MonoSingleton<EventHistory>.instance.AddEvent(combinedEvent);

        // The selection is moved to cover the inserted heights. Example: leftIndex 10 and a
        // 4-height prefab give start 10 and end 13.
        trackEditor.selection.startIndex = sel.leftIndex;
        trackEditor.selection.endIndex = trackEditor.selection.startIndex + prefab.heights.Length - 1;

        trackEditor.UpdateBackground();
    }

    /// <summary>
    /// Handles a click on an item or trigger selector slot. The Item tool gets the slot number as
    /// given; the Trigger tool highlights the clicked slot and selects slot plus page offset, but
    /// only if that is below its count.
    /// </summary>
    void OnClickTrackItem(MenuButton.ClickEvent e)
    {
        int index = StringUtil.ToInt(e.arguments[0]);
        ItemTool itemTool = trackEditor.currentTool as ItemTool;

        if (itemTool != null)
        {
            itemTool.SelectItem(index);
        }

        TriggerTool triggerTool = trackEditor.currentTool as TriggerTool;
        if (triggerTool != null)
        {
            int max = triggerTool.count;
            for (int i = 0; i < triggerButtons.Length; i++)
            {
                if (StringUtil.ToInt(e.arguments[0]) == i)
                {
                    triggerButtons[i].Select();
                }
                else
                    triggerButtons[i].Deselect();
            }

            index += triggerButtonOffset;

            if (index < max)
            {
                triggerTool.SelectItem(index);
            }
        }
    }

    void OnClickToggleBikeLock()
    {
        isBikeLocked = !isBikeLocked;
        bikeLock.spriteName = isBikeLocked ? "icon_locked" : "icon_unlocked";
    }

    /// <summary>
    /// True while the editor content matches the file at savePath; Save uses it to skip the
    /// overwrite prompt for that file.
    /// </summary>
    bool isLevelLoadedFromDisk = false;

    protected override void Update()
    {
        base.Update();

        if (middleBike != null)
        {
            // Pins the lock icon one unit right of and two units above the middle bike by going
            // from the editor camera's viewport into the menu camera's world space.
            var p = trackEditor.camera.WorldToViewportPoint(middleBike.transform.position + new Vector3(1, 2));
            p = trackEditor.menuCamera.ViewportToWorldPoint(p);
            p.z = 0;
            bikeLock.transform.position = p;
            // Scale follows the camera's field of view, for example -6 on each axis at a field of
            // view of 60.
            bikeLock.transform.localScale = Vector3.one * -trackEditor.camera.fieldOfView * 0.1f;
        }

        if (!isBikeLocked)
        {
            bool isBackwards = false;
            if (middleBike != null)
            {
                // While the bike is a ragdoll, the ragdoll frame's centre of mass is used instead
                // of the bike position.
                Vector3 center = middleBike.bikeNode.isRagdollEnabled ? middleBike.bikeNode.ragdollBike.ragFrame.worldCenterOfMass : middleBike.bikePosition;
                float diff = trackEditor.camera.transform.position.x - center.x;
                isBackwards = diff < 0;
                // Playback moves toward the camera at a speed proportional to the distance.
                // Example: the camera 10 units ahead at a 0.02 s frame adds 0.04 s; a camera
                // behind the bike runs time backwards.
                replayTime += Time.deltaTime * diff * 0.2f;
                // Clamped to the middle bike's replay length, so longer replays from other bikes
                // are not shown past that point.
                replayTime = Mathf.Clamp(replayTime, 0, middleBike.replay.GetReplayTimeLength());
            }

            // Runs even with no middle bike; the clock then stays where it is.
            for (int i = 0; i < replayBikes.Count; i++)
            {
                var bike = replayBikes[i];
                bike.LoadFrame(replayTime, isBackwards);
            }
        }

        if (isInputEnabled)
        {
            if (Input.GetKeyUp(KeyCode.Space))
                OnClickToggleMenu();

            if (Input.GetKeyUp(KeyCode.P))
                OnClickPlay();

            // The else-if chain handles at most one prefab shortcut per frame, with K taking
            // priority.
            if (Input.GetKeyUp(KeyCode.K))
                OnClickTrackPrefabAdd();
            else if (Input.GetKeyUp(KeyCode.Alpha1))
                OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "0" }));
            else if (Input.GetKeyUp(KeyCode.Alpha2))
                OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "1" }));
            else if (Input.GetKeyUp(KeyCode.Alpha3))
                OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "2" }));
            else if (Input.GetKeyUp(KeyCode.Alpha4))
                OnClickTrackPrefabItem(new MenuButton.ClickEvent(new List<string> { "3" }));
        }
    }

    /// <summary>
    /// Stores editor state and starts the level in editor mode, with every existing full replay
    /// slot of this title as an opponent.
    /// </summary>
    void Play()
    {
        SaveCamera();
        // The camera and tool are stored so the editor comes back the same after play mode.
        SaveTool();

	List<OpponentDetails> bikes = new List<OpponentDetails>();

        for (int i = 0; i < maxFullReplaysPerTrack; ++i) {
            var replayPath = GetFullReplayPath(title.text, i);
            if (File.Exists(replayPath))
            {
                using (var f = File.OpenRead(replayPath))
                {
                    // Each replay is copied into memory, so the file handle closes when the using
                    // block ends while the opponent keeps a readable stream.
                    var ms = new MemoryStream();
                    f.CopyTo(ms);
                    ms.Position = 0;

                    var profile = new Profile();
                    // Opponents are named by slot, so slot 0 becomes "Bike 1".
                    profile.name = "Bike " + (i + 1);

                    profile.playerInfo.bike = new PlayerInformation.Bike();

                    var bike = new OpponentDetails(profile, ms);
                    bikes.Add(bike);
                }
            }
        }

        var settings = new GameSystemSettings();
        settings.isEditor = true;
        settings.areItemsEnabled = trackEditor.trackSettings.showItems;

        GameSystem.StartLevel(
                GameSystem.GameMode.Editor,
                new TrackDescriptor(
                    File.OpenRead(savePath),
                    this.title.text,
                    trackEditor.trackSettings.environment,
                    trackEditor.trackSettings.laps),
                settings,
                bikes.ToArray());
    }
}
