/*
 * Runs a height-map track editor in Unity. It creates or loads an editable track mesh through the
 * level. Then, in each LateUpdate once a track exists and no popup is open, it zooms and pans the
 * camera, handles hotkeys, runs the active tool and redraws the selection outline. ChangeTool
 * swaps tools, and the old tool is always disabled before the new one is enabled. Height edits are
 * recorded as events in EventHistory so undo and redo can replay them, and after such changes the
 * background is rebuilt and the trigger tool is refreshed. The selection and the track settings
 * live in static fields, so every editor instance shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlneZo;
using TrackItems;
using UnityEngine;
using Vectrosity;
using Object = UnityEngine.Object;
using Sprite = AlneZo.Sprite;

public class TrackEditor : MonoBehaviour
{
	/// <summary>
	/// Chooses which EditTool ChangeTool builds; None leaves no active tool.
	/// </summary>
	public enum Tool
	{
		None,
		Selection,
		Paint,
		Smooth,
		Move,
		Whoops,
		Spline,
		Item,
		Trigger,
	}

	/// <summary>
	/// A range of track height indices whose two ends may be in either order; leftIndex and
	/// rightIndex normalise them. Both ends start at -1, which UpdateSelectionRenderer treats as
	/// nothing selected.
	/// </summary>
	public class Selection
	{
		public int leftIndex => Mathf.Min(startIndex, endIndex);
		public int rightIndex => Mathf.Max(startIndex, endIndex);
		/// <summary>
		/// Inclusive count: start 7 and end 4 give left 4, right 7 and length 4.
		/// </summary>
		public int length => rightIndex - leftIndex + 1;

		private int m_startIndex = -1;
		public int startIndex
		{
			get { return m_startIndex; }
			// Setting the start also moves the end onto it, so a new selection begins as a single
			// index; assign endIndex afterwards to extend it.
			set
			{
				m_startIndex = value;
				m_endIndex = value;
			}
		}

		private int m_endIndex = -1;
		public int endIndex
		{
			get { return m_endIndex; }
			set { m_endIndex = value; }
		}

		public void Reset()
		{
			m_startIndex = -1;
			m_endIndex = -1;
		}
	}

	/// <summary>
	/// Editor-wide options for the track being built. Only environment and showItems are stored in
	/// PlayerPrefs; laps and items are reset whenever a track is loaded.
	/// </summary>
	public class TrackSettings
	{
		public int laps = 1;
		public string environment = "redwoodforest";
		public List<TrackItem> items = new List<TrackItem>();
		public bool showItems = true;

		public void Save()
		{
			PlayerPrefs.SetString("editor_environment", environment);
			PlayerPrefs.SetInt("editor_show_items", showItems ? 1 : 0);
		}

		public void Load()
		{
			// The current field values act as defaults when no preference has been stored yet.
			environment = PlayerPrefs.GetString("editor_environment", environment);
			showItems = PlayerPrefs.GetInt("editor_show_items", showItems ? 1 : 0) != 0;
		}
	}

	private readonly Color selectionColor = new Color32(255, 0, 255, 255);
	private readonly List<Vector3> selectionVertices = new List<Vector3>();
	private const string shouldLoadSaveKey = "EditorShouldLoadTool";

	/// <summary>
	/// Scale handed to CreateEditableTrack for brand-new tracks; LoadTrack does not pass it.
	/// </summary>
	private readonly Vector2 trackScaleNewTracks = new Vector2(1.33f, 0.0375f / 2f);

	public static bool shouldLoadTool
	{
		// A missing key reads as false. The setter saves immediately so the flag survives the
		// scene load started by EditTrack.
		get { return PlayerPrefs.HasKey(shouldLoadSaveKey) && PlayerPrefsUtil.GetBool(shouldLoadSaveKey); }
		set
		{
			PlayerPrefsUtil.SetBool(shouldLoadSaveKey, value);
			PlayerPrefs.Save();
		}
	}

	public bool TryLoadCurrentTool()
	{
		// Restores the active tool's saved state at most once: on success the flag is cleared and
		// the tool's saved copy is discarded, so later calls return false.
		if ((currentTool != null) && shouldLoadTool && currentTool.TryLoad())
		{
			shouldLoadTool = false;
			currentTool.ClearSaved();
			return true;
		}

		return false;
	}

	public TrackMesh trackMesh { get; private set; }
	public bool isPlaying { get; private set; }
	public TrackEditorMenu menu;
	[NonSerialized] public Canvas editorCanvas;
	public Tool tool { get; private set; }
	public EditTool currentTool { get; private set; }

	private VectorLine selectionRenderer;
	public static Selection currentSelection;

	public Selection selection
	{
		get { return currentSelection; }
		set { currentSelection = value; }
	}

	public static Level currentLevel
	{
		get { return m_currentLevel; }
		private set { m_currentLevel = value; }
	}

	/// <summary>
	/// Fraction of flick movement kept back on each step while flicking.
	/// </summary>
	private float dragDrag = 0.1f;
	/// <summary>
	/// Camera position relative to the lap start; its y also shifts the vertical clamp in
	/// ClampScreenToTrack.
	/// </summary>
	private Vector3 cameraOffset = new Vector3(0f, 50f, -190f);

	private bool trackLoaded = false;
	private bool shouldResetCamera = false;

	private Vector3 dragDiff;
	private float zoomSpeed;
	private const float zoomSpeedModifier = 0.0005f;
	private const float largeZoomSpeedModifier = 0.005f;
	public float cameraZoom
	{
		get { return cameraZoomValue; }
		set
		{
			// Zoom stays in 0..1 and maps linearly to both field of view and orthographic size
			// between 10 and 140; for example, 0.5 gives 75.
			cameraZoomValue = Mathf.Clamp01(value);
			camera.fieldOfView = Mathf.Lerp(10, 140, cameraZoomValue);
			camera.orthographicSize = Mathf.Lerp(10, 140, cameraZoomValue);
		}
	}
	public float normalFov;

	private static Level m_currentLevel;

	public Level level;
	public Camera camera;
	public Camera menuCamera;

	private float cameraZoomValue;

	public GameObject[] showOnPlay;
	public GameObject[] showOnEdit;
	public Texture2D panningIcon;
	public Vector2 panningIconHotspot = new Vector2(0.5f, 0.5f);
	/// <summary>
	/// A height edit that is still open; every hotkey edit closes it first so each change becomes
	/// its own undo step.
	/// </summary>
	private HeightEditEvent currentEvent;

	public void Undo()
	{
		// Heights may change on undo, so the background, trigger vertices and ramp height are
		// refreshed afterwards.
		EventHistory.instance.Undo();
		UpdateBackground();
		UpdateTriggerTool();
		level.UpdateTrackRampY();
	}

	public void Redo()
	{
		EventHistory.instance.Redo();
		UpdateBackground();
		UpdateTriggerTool();
		level.UpdateTrackRampY();
	}

	public bool ChangeTool(Tool newToolType)
	{
		// Returns false without rebuilding when the tool is already active. Otherwise a fresh tool
		// instance is created, so any state held by the previous instance of that type is gone.
		if (tool == newToolType)
		{
			return false;
		}

		tool = newToolType;
		EditTool newTool;
		switch (tool)
		{
			case Tool.Selection:
				newTool = new SelectionTool(this);
				break;
			case Tool.Paint:
				newTool = new PaintTool(this);
				break;
			case Tool.Smooth:
				newTool = new SmoothTool(this);
				break;
			case Tool.Move:
				newTool = new MoveTool(this);
				break;
			case Tool.Whoops:
				newTool = new WhoopsTool(this);
				break;
			case Tool.Spline:
				newTool = new SplineTool(this);
				break;
			case Tool.Item:
				newTool = new ItemTool(this);
				break;
			case Tool.Trigger:
				newTool = new TriggerTool(this);
				break;
			default:
				newTool = null;
				break;
		}

		if (currentTool != null)
		{
			currentTool.OnDisable();
		}

		currentTool = newTool;
		if (currentTool != null)
		{
			currentTool.OnEnable();
		}

		menu.OnChangedTool();
		return true;
	}

	public TrackDescriptor LoadTrackDescriptor()
	{
		// Uses the track named in the debug settings. When the name is empty or "random", it first
		// picks a random track from a random division. Every division is then searched for that
		// filename, and if no match is found an error is logged and null is returned.
		var trackName = DebugSettings.instance.startTrack;

		TrackDescriptor td = null;

		if (string.IsNullOrEmpty(trackName) || trackName == "random")
		{
			// Integer Random.Range excludes its upper bound, so both indices stay inside their
			// lists.
			var nDiv = UnityEngine.Random.Range(0, Divisions.instance.divisions.Count);
			var d = Divisions.instance.divisions[nDiv];
			var nTrack = UnityEngine.Random.Range(0, d.tracks.Count);
			td = d.tracks[nTrack];
			trackName = td.filename;
		}

		foreach (var d in Divisions.instance.divisions)
		{
			foreach (var track in d.tracks)
			{
				if (track.filename == trackName)
				{
					td = track;
					break;
				}
			}
		}

		if (td == null)
		{
			Debug.LogError("No track found");
		}

		return td;
	}

	private MutableDictionary LoadEnvironmentInfo(TrackDescriptor trackDesc)
	{
		return LoadEnvironmentInfo(trackDesc.environment);
	}

	private MutableDictionary LoadEnvironmentInfo(string environment)
	{
		var settings = DebugSettings.instance;
		// A debug environment other than empty or "default" overrides the requested one. The name
		// then passes through GetExistingEnvironment before its JSON file is read from the
		// Environments folder under the app content data path.
		if (string.IsNullOrEmpty(settings.environment) == false && settings.environment != "default")
		{
			environment = settings.environment;
		}

		environment = Environments.GetExistingEnvironment(environment);

		try
		{
			var envData = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + environment + ".json");
			return envData;
		}
		catch (FileNotFoundException)
		{
			// A missing file is rethrown as a plain Exception that names the environment.
			throw new Exception("Can't find environment \"" + environment + "\"");
		}
	}

	public void CreateTrack()
	{
		// The old mesh and its ramp are destroyed before the new track is built.
		if (trackMesh != null)
		{
			Destroy(trackMesh.gameObject);
			Destroy(level.trackRamp.gameObject);
		}

		// New tracks always start with items shown; this is not written to PlayerPrefs until Save
		// is called.
		trackSettings.showItems = true;

		trackMesh = level.CreateEditableTrack(LoadEnvironmentInfo(trackSettings.environment), 1000, 0, trackScaleNewTracks);
		// Creates the root that triggers placed on the new track go under.
		level.CreateItems();
		level.SetCameraViewSize(camera);
		// Drag rays are cast onto this plane, which is parallel to XY at z = -driveAreaWidth/2.
		// That is the middle of the depth the selection outline spans, from z 0 to minus the
		// width.
		plane = new Plane(Vector3.back, new Vector3(0, 0, -trackMesh.driveAreaWidth * 0.5f));
		shouldResetCamera = true;
		UpdateBackground();
		// History and selection are cleared so undo cannot reach back into the previous track.
		EventHistory.instance.Clear();
		selection = null;
		trackLoaded = true;
	}

	public void UpdateEnvironment()
	{
		// Reloads the environment only when the settings name differs from the level's current
		// one.
		if (level != null && trackSettings != null && (string)level.environmentInfo["environment"] != trackSettings.environment)
		{
			level.SetEditorEnvironment(LoadEnvironmentInfo(trackSettings.environment));
		}
	}

	public bool LoadTrack(string path, bool shouldResetCamera = false)
	{
		// The file is loaded into a new mesh first, and the old mesh is destroyed only after that
		// succeeds, so a failed load keeps the current track. Any exception is shown in an alert
		// and the method returns false.
		try
		{
			TrackMesh newMesh = null;
			using (var file = File.OpenRead(path))
			{
				newMesh = level.LoadEditableTrack(file, LoadEnvironmentInfo(trackSettings.environment), 0);
			}

			if (newMesh == null)
			{
				throw new Exception("LoadEditableTrack returned null");
			}

			if (trackMesh != null)
			{
				Destroy(trackMesh.gameObject);
			}

			trackMesh = newMesh;
		}
		catch (Exception e)
		{
			Alert.Show("Failed to load " + path, e.ToString(), Alert.Type.Ok);
			return false;
		}

		level.SetCameraViewSize(camera);
		plane = new Plane(Vector3.back, new Vector3(0, 0, -trackMesh.driveAreaWidth * 0.5f));

		// Laps fall back to 1 when the loaded track has no data; items are always cleared.
		trackSettings.laps = 1;
		trackSettings.items.Clear();

		TrackData td = trackMesh.data;
		if (td != null)
		{
			trackSettings.laps = td.laps;
		}

		this.shouldResetCamera = shouldResetCamera;

		UpdateBackground();
		EventHistory.instance.Clear();

		trackLoaded = true;
		return true;
	}

	public static void EditTrack()
	{
		// Does nothing while another scene is loading.
		if (SceneLoader.isLoading)
		{
			return;
		}

		MenuSystem.instance.Stash();
		PopupSystem.instance.Stash();

		// Coming from a running game, replays are saved and the restore flag is set so
		// TryLoadCurrentTool can bring back tool state once the editor is running.
		if (GameSystem.hasInstance)
		{
			TrackEditorMenu.SaveReplays();
			shouldLoadTool = true;
		}
		else
		{
			shouldLoadTool = false;
		}

		SceneLoader.Load(Scenes.trackEditor);
	}

	private void Awake()
	{
		// Builds the screen-space canvas on the UI layer that the selection outline draws on. The
		// line is built over selectionVertices, which UpdateSelectionRenderer refills every frame.
		var canvasGo = new GameObject("EditorCanvas");
		canvasGo.layer = LayerMask.NameToLayer("UI");

		editorCanvas = canvasGo.AddComponent<Canvas>();
		editorCanvas.sortingOrder = 1;
		editorCanvas.worldCamera = camera;
		editorCanvas.renderMode = RenderMode.ScreenSpaceCamera;

		selectionRenderer = new VectorLine("lineSegmentRenderer", selectionVertices, 1.0f, LineType.Continuous);
		selectionRenderer.SetCanvas(editorCanvas);
		selectionRenderer.SetColor(selectionColor);

		MenuSystem.instance.gameObject.SetActive(true);
	}

	private void Start()
	{
		MenuSystem.instance.StartWithFirstChildMenu();
		if (trackMesh == null)
		{
			UpdateBackground();
		}

		var i = VirtualItemList.instance;
		// On first entry the current bike's pedal, jump and pump levels are copied into their
		// editor levels and that bike becomes the editor bike; later entries keep that choice.
		if (i.editorBike == null)
		{
			var v = i.currentBike;
			v.pedal.editorLevel = v.pedal.currentLevel;
			v.jump.editorLevel = v.jump.currentLevel;
			v.pump.editorLevel = v.pump.currentLevel;
			i.editorBike = i.currentBike;
		}
	}

	public void Edit()
	{
		// Leaves play mode by hiding play-only objects and showing edit-only ones; it does nothing
		// when not playing.
		if (!isPlaying)
		{
			return;
		}

		isPlaying = false;

		foreach (var go in showOnPlay)
		{
			go.SetActive(false);
		}

		foreach (var go in showOnEdit)
		{
			go.SetActive(true);
		}
	}

	public void UpdateBackground()
	{
		// With no track, an empty bounds at the origin is used, which gives a 300 by 400
		// background.
		var b = trackMesh != null ? trackMesh.bounds : new Bounds();

		//remove old background
		var bgs = FindObjectsOfType<Sprite>();
		for (int i = 0; i < bgs.Length; i++)
		{
			if (bgs[i].name == "Background")
			{
				Destroy(bgs[i].gameObject);
			}
		}

		// The new sprite covers the track bounds plus 300 by 400 units and sits at z 5 behind the
		// track's centre. The texture repeats once per 5 units, so a 700 by 500 background tiles
		// 140 by 100 times.
		var bg = Sprite.Create("Background", "Backgrounds/holodeck/holodeck", "Materials/Textured");
		var size = bg.size = b.size + new Vector3(300, 400, 0);
		var center = (Vector2)b.center;
		bg.transform.position = new Vector3(0, 0, 5) + (Vector3)center;
		bg.ReMesh();
		bg.initialized = true;
		bg.SetTextureScale(new Vector2(size.x / 5, size.y / 5));
	}

	public static bool isPressingControl
	{
		get
		{
			// Command keys count as control, so the shortcuts also work on macOS.
			bool ctrlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
			bool cmdDown = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
			return ctrlDown || cmdDown;
		}
	}

	public static bool isPressingShift
	{
		get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
	}

	public static bool isPressingAlt
	{
		get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); }
	}

	public TrackSettings trackSettings
	{
		get
		{
			// Created and loaded from PlayerPrefs on first access; the backing field is static, so
			// all editor instances share one settings object.
			if (m_trackSettings == null)
			{
				m_trackSettings = new TrackSettings();
				m_trackSettings.Load();
			}

			return m_trackSettings;
		}
	}

	private static TrackSettings m_trackSettings;

	private void LateUpdate()
	{
		if (!trackLoaded)
		{
			return;
		}

		// Editor input is ignored while any popup is open.
		if (!PopupSystem.instance.IsEmpty())
		{
			return;
		}

		if (shouldResetCamera)
		{
			ResetCameraToStart();
			shouldResetCamera = false;
		}

		UpdateCamera();
		UpdateEditorHotkeys();

		// Holding Alt suspends the active tool, so an Alt drag pans the camera without also
		// editing.
		if (currentTool != null && !isPressingAlt)
		{
			currentTool.Update();
		}

		UpdateSelectionRenderer();
		selectionRenderer.Draw();
		level.SetCameraViewSize(camera);
	}

	private void UpdateEditorHotkeys()
	{
		// All hotkeys are skipped while the title field has focus, so typing cannot trigger them.
		if (menu.titleInput.isSelected)
		{
			return;
		}

		// undo
		if (isPressingControl && Input.GetKeyDown(KeyCode.Z))
		{
			if (isPressingShift)
			{
				Redo();
			}
			else
			{
				Undo();
			}
		}

		// reset camera
		if (Input.GetKeyDown(KeyCode.R))
		{
			ResetCameraToStart();
		}

		if (selection != null)
		{
			// zero/level
			if (Input.GetKeyUp(KeyCode.B))
			{
				// Releasing B sets the selected heights to zero, or with Shift to a straight ramp
				// between the two end heights.
				if (currentEvent != null)
				{
					currentEvent.EndEdit();
					currentEvent = null;
					UpdateBackground();
				}

				currentEvent = new HeightEditEvent("Zero level");
				EventHistory.instance.AddEvent(currentEvent);

				float startHeight = 0;
				float endHeight = 0;
				if (TrackEditor.isPressingShift)
				{
					startHeight = trackMesh.GetHeight(selection.leftIndex);
					endHeight = trackMesh.GetHeight(selection.rightIndex);
				}

				int span = selection.rightIndex - selection.leftIndex;
				for (int i = selection.leftIndex; i <= selection.rightIndex; i++)
				{
					// A one-index selection has span 0, so t is forced to 0. Example: ends 10 and
					// 30 over indices 4..8 give span 4 and heights 10, 15, 20, 25, 30.
					float t = span > 0 ? (float)(i - selection.leftIndex) / (float)span : 0f;
					float newHeight = Mathf.Lerp(startHeight, endHeight, t);
					currentEvent.Edit(i, newHeight);
				}

				currentEvent.ApplyMeshChanges();
				currentEvent.EndEdit();
				currentEvent = null;
				UpdateBackground();
				UpdateTriggerTool();
			}

			// tab: undo on press, redo on release
			if (Input.GetKeyDown(KeyCode.Tab))
			{
				// Holding Tab shows the state before the last edit and releasing it restores that
				// edit, giving a before/after comparison.
				Undo();
			}
			else if (Input.GetKeyUp(KeyCode.Tab))
			{
				Redo();
			}

			// delete / backspace
			if (Input.GetKeyUp(KeyCode.Delete) || Input.GetKeyUp(KeyCode.Backspace))
			{
				if (currentEvent != null)
				{
					currentEvent.EndEdit();
					currentEvent = null;
					UpdateBackground();
				}

				// The label uses the segment count before the selection is cleared.
				DeleteSelectionEditEvent deleteEvent = new DeleteSelectionEditEvent("Deleted " + selection.length + " segments");
				EventHistory.instance.AddEvent(deleteEvent);
				deleteEvent.Delete(selection.leftIndex, selection.rightIndex);
				deleteEvent.EndEdit();
				UpdateTriggerTool();

				selection = null;
				UpdateBackground();
			}

			// cut
			if (Input.GetKeyUp(KeyCode.X) && isPressingControl)
			{
				if (currentEvent != null)
				{
					currentEvent.EndEdit();
					currentEvent = null;
					UpdateBackground();
				}

				// The copy happens before the delete, while the selected heights still exist.
				CopySelectionToClipboard();
				DeleteSelectionEditEvent deleteEvent = new DeleteSelectionEditEvent("Deleted " + selection.length + " segments");
				EventHistory.instance.AddEvent(deleteEvent);
				deleteEvent.Delete(selection.leftIndex, selection.rightIndex);
				deleteEvent.EndEdit();

				selection = null;
				UpdateBackground();
				UpdateTriggerTool();
			}

			// copy
			if (Input.GetKeyUp(KeyCode.C) && isPressingControl)
			{
				CopySelectionToClipboard();
			}

			// paste clipboard
			if (Input.GetKeyUp(KeyCode.V) && isPressingControl)
			{
				// Replaces a multi-index selection, or adds at a single selected index, as one
				// combined undo step.
				if (TrackEditorClipboard.instance.hasStored)
				{
					if (currentEvent != null)
					{
						currentEvent.EndEdit();
						currentEvent = null;
						UpdateBackground();
					}

					// apply edits
					CombinedEditEvent combinedEvent = new CombinedEditEvent("Pasted clipboard");

					if (selection.length > 1)
					{
						DeleteSelectionEditEvent deleteEvent = new DeleteSelectionEditEvent("Deleted " + selection.length + " segments");
						deleteEvent.Delete(selection.leftIndex, selection.rightIndex);
						deleteEvent.EndEdit();
						combinedEvent.Add(deleteEvent);
					}

					AddHeightsEditEvent addEvent = new AddHeightsEditEvent("Add heights");
					addEvent.Add(selection.leftIndex, TrackEditorClipboard.instance.clipboard);
					addEvent.EndEdit();
					combinedEvent.Add(addEvent);

					EventHistory.instance.AddEvent(combinedEvent);

					// Assigning startIndex also resets endIndex, so the end is set afterwards.
					// Example: left 20 with 5 stored heights selects 20..24.
					selection.startIndex = selection.leftIndex;
					selection.endIndex = selection.startIndex + TrackEditorClipboard.instance.clipboard.Length - 1;

					UpdateBackground();
					UpdateTriggerTool();
				}
			}
		}
	}

	private void CopySelectionToClipboard()
	{
		// Heights are stored relative to the point just left of the selection. For example, a
		// neighbour of 50 with heights 52 and 55 stores 2 and 5.
		TrackEditorClipboard.instance.clipboard = new int[selection.length];
		var startNeighborHeight = trackMesh.hmap.heightData[selection.leftIndex - 1];
		for (int i = 0; i < selection.length; i++)
		{
			TrackEditorClipboard.instance.clipboard[i] = trackMesh.hmap.heightData[selection.leftIndex + i] - startNeighborHeight;
		}
	}

	private void ResetCameraToStart()
	{
		camera.transform.position = (Vector3)trackMesh.startLapPosition + cameraOffset;
	}

	private void UpdateCamera()
	{
		// zoom camera
		float cameraDrag = 0.15f; // 0 = no drag, 1 = infinitely slow, 0.01 = pretty slippery
		// Scrolling adds to a zoom velocity that loses 15% on every call, so zooming eases out.
		// Horizontal scroll, or Shift, uses the ten-times larger rate, and scrolling up gives a
		// negative step that narrows the view.
		var zoomInput = Input.mouseScrollDelta;
		if (Mathf.Abs(zoomInput.x) + Mathf.Abs(zoomInput.y) > 0.01f)
		{
			zoomSpeed += -zoomInput.x * largeZoomSpeedModifier;
			zoomSpeed += -zoomInput.y * (isPressingShift ? largeZoomSpeedModifier : zoomSpeedModifier);
		}
		cameraZoom += zoomSpeed;
		zoomSpeed *= 1.0f - cameraDrag;

		// pan camera
		var mousePosition = menuCamera.ScreenToWorldPoint(Input.mousePosition);
		var cameraPosition = camera.transform.position;
		var area = menu.scrollableArea.CalculateBounds(this.transform);
		// While the left button is held inside the menu's scrollable area and the pointer is
		// within the outer 5% of its half-width, the camera slides sideways at a speed
		// proportional to the field of view.
		if (area.Contains(mousePosition) && !Input.GetMouseButton(2) && Input.GetMouseButton(0))
		{
			// mouse in scrollable menu area, move the camera if we're near an edge
			var cameraMove = 3f * Time.deltaTime * camera.fieldOfView;
			mousePosition -= area.center;
			if (mousePosition.x < -area.extents.x * 0.95f)
			{
				cameraPosition.x -= cameraMove;
			}
			else if (mousePosition.x > area.extents.x * 0.95f)
			{
				cameraPosition.x += cameraMove;
			}
			camera.transform.position = cameraPosition;
		}

		ClampScreenToTrack();

		level.SetCameraViewSize(camera);
	}

	private void ClampScreenToTrack()
	{
		var cameraPosition = camera.transform.position;
		var bounds = trackMesh.bounds;
		var bottom = bounds.center.y - bounds.size.y / 2;
		var top = bounds.center.y + bounds.size.y / 2;
		// x stays between the finish line and a point 300 units before the start extent plus half
		// the visible width.
		cameraPosition.x = Mathf.Clamp(cameraPosition.x, trackMesh.startExtent - 300 + camera.orthographicSize * camera.aspect, trackMesh.finishLinePosition);
		// y stays within 50 units above or below the track bounds, shifted by the camera offset's
		// height.
		cameraPosition.y = Mathf.Clamp(cameraPosition.y, bottom - 50 + cameraOffset.y, top + 50 + cameraOffset.y);
		camera.transform.position = cameraPosition;
	}

	private bool isDraging;
	private bool isFlicking;

	private void OnDragStart(DragInfo info)
	{
		// Only middle-button or Alt drags pan the camera; all other drags are left to the tools.
		if (!Input.GetMouseButton(2) && !isPressingAlt)
		{
			return;
		}

		isDraging = true;
		dragDiff = Vector3.zero;
		isFlicking = false;
	}

	private Vector3 lastDiff = Vector3.zero;
	private void OnDrag(DragInfo info)
	{
		if (!isDraging)
		{
			return;
		}

		// The delta from the previous event is applied before a new one is measured. Subtracting
		// it makes the track point under the pointer follow the pointer.
		if (dragDiff.sqrMagnitude > 0)
		{
			var cameraPosition = camera.transform.position;
			cameraPosition -= dragDiff;
			camera.transform.position = cameraPosition;
			dragDiff = isFlicking ? dragDiff * (1.0f - dragDrag) : Vector3.zero;
		}

		// Both pointer positions are projected onto the drag plane, so the pan is measured in
		// world units at track depth.
		var start = ScreenToWorld(info.pos - info.delta);
		var end = ScreenToWorld(info.pos);
		if (start.HasValue && end.HasValue)
		{
			var tempDiff = end - start;
			lastDiff = dragDiff = new Vector3(tempDiff.Value.x, tempDiff.Value.y, dragDiff.z);
		}
	}

	private void OnDragEnd(DragInfo info)
	{
		if (!isDraging)
		{
			return;
		}

		isDraging = false;
		// A drag counts as a flick when the gesture reports one or when the last planar step was
		// longer than 4 units.
		isFlicking = info.isFlick || ((Vector2)lastDiff).sqrMagnitude > 16f;
		if (isFlicking)
		{
			dragDiff = lastDiff;
		}
	}

	public Vector3? ScreenToWorld(Vector2 positionOnScreen)
	{
		float distance;
		var ray = camera.ScreenPointToRay(positionOnScreen);
		// Null when the ray misses the plane, for example when it runs parallel to it or points
		// away.
		if (plane.Raycast(ray, out distance))
		{
			return ray.GetPoint(distance);
		}

		return null;
	}

	private void OnEnable()
	{
		// Paired with OnDisable so a disabled editor receives no gesture events.
		Gesture.onDraggingE += OnDrag;
		Gesture.onDraggingStartE += OnDragStart;
		Gesture.onDraggingEndE += OnDragEnd;
	}

	private void OnDisable()
	{
		Gesture.onDraggingE -= OnDrag;
		Gesture.onDraggingStartE -= OnDragStart;
		Gesture.onDraggingEndE -= OnDragEnd;
	}

	private Plane plane;

	private void UpdateSelectionRenderer()
	{
		selectionVertices.Clear();

		if (selection == null)
		{
			return;
		}

		if (selection.leftIndex < 0 || selection.rightIndex < 0)
		{
			return;
		}

		for (int i = selection.leftIndex; i <= selection.rightIndex; i++)
		{
			var x = trackMesh.GetWorldX(i);
			var y = trackMesh.GetHeight(i);
			selectionVertices.Add(new Vector3(x, y, 0));
			// Two points per index, at the front and back of the drive area, so the continuous
			// line zigzags across the track's depth.
			selectionVertices.Add(new Vector3(x, y, -trackMesh.driveAreaWidth));
		}
	}

	private void UpdateTriggerTool()
	{
		// Trigger vertices are refreshed only when the trigger tool is active; other tools are
		// left alone.
		TriggerTool triggerTool = currentTool as TriggerTool;
		if (triggerTool != null)
		{
			triggerTool.UpdateTriggerVertices();
		}
	}
}
