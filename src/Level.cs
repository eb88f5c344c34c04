/*
 * Builds and manages one playable or editable track scene: the track mesh and its lighting, the
 * start ramp, the finish line, the track items and triggers, seeded roadside props and replay
 * guide lines. A track is loaded from a stream into trackData, and CreateTrack then instantiates
 * the mesh from it. PopulateTrack adds the ramp, the finish line and, where allowed, the props;
 * CreateItems spawns items from the same trackData. The isEditableTrack flag set by the editor
 * entry points decides whether side skirts or ramp/wall/physics geometry are built and whether
 * props appear. Each rebuild step destroys its previous instance before creating a new one, so
 * these methods can be called repeatedly.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Drasania;
using Drasania.Net;
using TrackItems;
using Vectrosity;

public class Level : MonoBehaviour {
	[SerializeField] TrackMesh trackPrefab = null;
	[SerializeField] TrackSideMesh trackSideNearPrefab = null;
	[SerializeField] Shader finishLineShader = null;
	[SerializeField] Trigger triggerPrefab = null;
	/// <summary>
	/// Only editable tracks get this skirt; CreateTrackSideSkirt and RemoveSides keep at most one
	/// instance alive.
	/// </summary>
	TrackSideMesh trackSideNearSkirt = null;
	Fence nearFence = null;
	Fence farFence = null;
	GameObject propsRoot = null;
	GameObject triggersRoot = null;
	public FinishLine finishLine = null;
	TrackLight trackLight = null;
	/// <summary>
	/// Parsed track file shared by CreateTrack and CreateItems; it is replaced on every load, so
	/// items always come from the most recently loaded track.
	/// </summary>
	TrackData trackData = null;
	List<VectorLine> replayLines = new List<VectorLine>();
	[SerializeField] Material replayLineMaterial = null;
	[SerializeField] Texture2D lineTexture = null;

	public TrackRamp trackRamp { get; private set; }
	public MutableDictionary environmentInfo { get; private set; }

	[NonSerialized] public TrackMesh track = null;
	public Dictionary<TrackItem, GameObject> itemGameObjects = new Dictionary<TrackItem, GameObject>();
	public List<TrackItem> items = new List<TrackItem>();
	public List<GameObject> trackSideProps = new List<GameObject>();
	/// <summary>
	/// Kept so that PopulateTrack can rebuild props with the same seed, and hence the same layout,
	/// after the environment changes.
	/// </summary>
	int seed = 0;
	public bool isEditableTrack;

	void Awake() {
	}

	/// <summary>
	/// Starts an editor track with length flat height samples (all zero) at the given scale;
	/// editable tracks are always built with a single lap.
	/// </summary>
	public TrackMesh CreateEditableTrack(MutableDictionary environmentInfo, int length, int seed, Vector2 trackScale) {
		isEditableTrack = true;
		trackData = new TrackData() {
			heights = new int[length],
			scale = trackScale
		};

		int laps = 1;
		return CreateTrack(environmentInfo, laps, seed);
	}

	public TrackMesh LoadEditableTrack(Stream stream, MutableDictionary environmentInfo, int seed) {
		isEditableTrack = true;
		// Editable tracks are always read as the ".track" format, with no name passed to the
		// loader.
		trackData = TrackLoader.LoadStream(stream, null, ".track");

		if (trackData == null) {
			throw new System.Exception("Unable to load track");
		}

		int laps = 1;
		return CreateTrack(environmentInfo, laps, seed);
	}

	/// <summary>
	/// Replaces any existing track with a new instance built from trackData. The lighting is set up
	/// first because LoadFile receives it. Editable tracks are populated at once; other tracks are
	/// only statically batched here, which merges their meshes and so must happen after LoadFile
	/// has generated them.
	/// </summary>
	TrackMesh CreateTrack(MutableDictionary environmentInfo, int laps, int seed) {
		this.environmentInfo = environmentInfo;

		this.seed = seed;
		TrackLight trackLighting = SetupLighting(environmentInfo);

		bool loadingFromEditor = false;
		
		if (track != null) {
			GameObject.Destroy(track.gameObject);
		}

		track = Instantiate(trackPrefab);
		track.name = "Track";
		track.transform.parent = transform;


		track.LoadFile(environmentInfo, trackData, laps, loadingFromEditor, isEditableTrack, trackLighting);

		if (isEditableTrack) {
			PopulateTrack(environmentInfo);
		} else {
			StaticBatchingUtility.Combine(track.gameObject);
		}


		return track;
	}

	public void SetEditorEnvironment(MutableDictionary environmentInfo) {
		this.environmentInfo = environmentInfo;

		// Non-editable tracks, or calls made before a track exists, only record the new
		// environment.
		if (track != null && isEditableTrack) {
			TrackLight trackLighting = SetupLighting(environmentInfo);
			track.SetEditorEnvironment(environmentInfo, trackLighting);
			PopulateTrack(environmentInfo);
		}
	}

	/// <summary>
	/// The ramp is created first because the non-editable path builds ramp geometry from trackRamp.
	/// The finish line is created before the props because CreateProps reads the end gate width to
	/// keep props clear of it. Existing items are destroyed here; they are not recreated in this
	/// method.
	/// </summary>
	public void PopulateTrack(MutableDictionary environmentInfo) {
		CreateTrackRamp(environmentInfo);

		if (isEditableTrack) {
			CreateTrackSideSkirt(environmentInfo);
		} else {
			track.BuildRamp(trackRamp);
			track.BuildLeftSideWall();
			track.BuildPhysicsHeightmap();
		}

		CreateFinishLine(environmentInfo);

		DestroyItems();

		// Props are never built for editable tracks, and are built only at High decoration
		// quality.
		if (Config.instance.decorationQuality >= Config.DecorationQuality.High && !isEditableTrack) {
			CreateProps(track, environmentInfo, seed);
		}
	}

	/// <summary>
	/// Picks unpacked or zipped loading by game mode and descriptor. Jam and Gumbler modes, the
	/// editor, premium tracks and movie recording read the stream directly; every other case treats
	/// it as an archive that holds filename plus extension entries. A supplied stream takes
	/// precedence over opening dataPath, and the using block disposes either one.
	/// </summary>
	public TrackMesh LoadTrack(MutableDictionary environmentInfo, TrackDescriptor trackDesc, GameSystem.GameMode gameMode, int seed, JamEvent evnt = null) {
		var track = (TrackMesh)null;

		var singlePlayerTracksInFolders = false;
		if ((gameMode == GameSystem.GameMode.Jam || gameMode == GameSystem.GameMode.GumblerJam || gameMode == GameSystem.GameMode.Gumbler)
			|| gameMode == GameSystem.GameMode.Editor
			|| trackDesc.isPremiumTrack || singlePlayerTracksInFolders || DebugSettings.instance.recordMovie)
		{ 
			// Tracks unpacked
			using (var fs = trackDesc.stream ?? File.OpenRead(trackDesc.dataPath)) {

				// Formats are tried in this order, and the first one that parses wins.
				string[] extensionsPreferenceOrder = new string[] { ".track", ".trk", ".itrack" };

				if (trackDesc.isPremiumTrack) {
					// Just ignore trk and itracks for premium tracks
					extensionsPreferenceOrder = new string[] { ".track" };
				}

				string individualLoadError = string.Empty;

				foreach (string extension in extensionsPreferenceOrder) {
					// Each attempt rewinds, because a failed parse may have read part of the
					// stream.
					fs.Seek(0, SeekOrigin.Begin);

					try {
						var trackName = Path.GetFileNameWithoutExtension(trackDesc.filename);
						trackData = TrackLoader.LoadStream(fs, trackName, extension);
						if (trackData != null) {
							track = LoadTrack(environmentInfo, trackDesc, seed, false, evnt);
							break;
						}
					} catch (Exception exc) {
						Debug.LogException(exc);
						// Only the last failure message is kept and reported in the exception
						// below.
						individualLoadError = exc.ToString();
					}
				}

				// Reached when every extension either returned null or threw.
				if (track == null) {
					// Problems loading the track. Delete the bad cache entry so that users don't have to reinstall
					File.Delete(trackDesc.dataPath);
					throw new Exception("Unable to load track \"" + trackDesc.filename + "\". " + individualLoadError);
				}
			}
		} else {
			// Tracks packed
			using (var fileStream = trackDesc.stream ?? File.OpenRead(trackDesc.dataPath)) {
				string[] extensionsPreferenceOrder = new string[] { ".track", ".trk", ".itrack" };

				//Recreate the paths to file names
				foreach (var extension in extensionsPreferenceOrder) {
					var relativePath = trackDesc.filename + extension;

					fileStream.Seek(0, SeekOrigin.Begin);
					// A size of zero or less means that no entry with this extension exists in the
					// archive, so the next extension is tried.
					int size = (int)ZipUtil.GetFileSize(relativePath, fileStream, true);

					if (size <= 0) {
						continue;
					}

					// The entry is unpacked into memory and rewound before parsing; after the
					// first entry that is found, no other extension is tried.
					using (var mem = new MemoryStream(size)) {
						bool success = ZipUtil.UnpackFile(relativePath, fileStream, mem, false);
						mem.Seek(0, SeekOrigin.Begin);
						trackData = TrackLoader.LoadStream(mem, trackDesc.filename, extension);
						track = LoadTrack(environmentInfo, trackDesc, seed, false, evnt);
						break;
					}
				}

				if (track == null) {
					throw new Exception("No track \"" + trackDesc.filename + "\" found in " + trackDesc.dataPath);
				}
			}
		}

		return track;
	}
	
	/// <summary>
	/// Lap count resolution: a positive descriptor value is used as is; otherwise the value stored
	/// in the track file is used, and if that is also zero or negative the result is 1. For
	/// example, laps 0 with a file value of 3 gives 3, and 0 with 0 gives 1. The resolved value is
	/// written back into the descriptor.
	/// </summary>
	TrackMesh LoadTrack(MutableDictionary environmentInfo, TrackDescriptor trackDesc, int seed, bool endlessMode = false, JamEvent evnt = null) {

		if(trackDesc.laps <= 0) {
			// Get the legacy laps from the track
			trackDesc.laps = trackData.laps;
			// Invalid lap count, fall back to 1 lap
			if(trackDesc.laps <= 0) {
				trackDesc.laps = 1;
			}
		}
		
		return CreateTrack(environmentInfo, trackDesc.laps, seed);
	}

	/// <summary>
	/// Loads the ramp prefab named by environmentInfo["ramp"] and registers the new instance on the
	/// LogicSystem singleton, destroying the ramp that was registered there before.
	/// </summary>
	void CreateTrackRamp(MutableDictionary environmentInfo) {
		string rampPath = (string)environmentInfo["ramp"];

		TrackRamp rampPrefab = Resources.Load<TrackRamp>(rampPath);
		TrackRamp ramp = Instantiate(rampPrefab);
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
		ramp.name = rampPrefab.name;
		trackRamp = ramp.GetComponent<TrackRamp>();
		trackRamp.Init(track);

		if (logicSystem.trackRamp != null) {
			Destroy(logicSystem.trackRamp.gameObject);
		}
		logicSystem.trackRamp = trackRamp;

		// Passing false keeps the prefab's local placement relative to this Level rather than its
		// world position.
		trackRamp.transform.SetParent(transform, false);
	}

	public void UpdateTrackRampY() {
		// The track ramps don't use the height map, we need to specifically update our
		// start ramp position with the track height.
		Vector3 pos = trackRamp.transform.position;
		pos.y = track.GetHeight(track.startExtent);
		trackRamp.transform.position = pos;
	}

	/// <summary>
	/// By default items sit at half the drive width on the negative z side, so for a width of 8
	/// they are placed at z = -4.
	/// </summary>
	public void CreateItems() {
		CreateItems( -track.driveAreaWidth / 2);
	}

	/// <summary>
	/// Every item in trackData is spawned once per lap, so 5 items on a 3-lap track give 15
	/// instances. Item types that are not registered are skipped. Tutorial items are skipped only
	/// on non-editable tracks, and only when tutorial signs are disabled. The triggers root with
	/// its UIPanel is created on first use and reused on later calls.
	/// </summary>
	public void CreateItems(float itemZPos) {
		UIPanel panel;
		if (triggersRoot == null) {
			triggersRoot = new GameObject("Triggers");
			triggersRoot.layer = LayerMask.NameToLayer("Track");
			panel = triggersRoot.AddComponent<UIPanel>();
			triggersRoot.transform.SetParent(transform);
			panel.clipping = UIDrawCall.Clipping.None;
		} else {
			panel = triggersRoot.GetComponent<UIPanel>();
		}

		for (int lapIndex = 0; lapIndex < track.numLaps; lapIndex++) {
			foreach (TrackData.Item item in trackData.items) {
				if (!TrackItemList.HasType(item.type)) {
					continue;
				}

				if (!isEditableTrack) {
					Type itemType = TrackItemList.GetType(item.type);

					if (!DebugSettings.instance.enableTutorialSigns && itemType.IsSubclassOf(typeof(TutorialTriggerItem))) {
						continue;
					}
				}

				TrackItem trackItem = TrackItemList.InstantiateTrackItemFromType(item.type);
				trackItem.Deserialize(item);
				AddNewItem(trackItem, itemZPos, lapIndex);
			}
		}

		int count = triggersRoot.transform.childCount;
		// Passing true also collects inactive sprites, so hidden trigger widgets are registered
		// with the panel too.
		var widgets = triggersRoot.GetComponentsInChildren<UISprite>(true);
		for (int i = 0; i < widgets.Length; i++) {
			panel.AddWidget(widgets[i]);
		}

		panel.SortWidgets();
		panel.RebuildAllDrawCalls();
	}

	/// <summary>
	/// When several SupermanTrigger items exist, the last one in items is returned.
	/// </summary>
	public void FindTriggerItems(out SupermanTrigger supermanTrigger, out List<TutorialTriggerItem> tutorialTriggers) {
		supermanTrigger = null;
		tutorialTriggers = new List<TutorialTriggerItem>();

		for (int i = 0; i < items.Count; i++) {
			var trackItem = items[i];
			if(trackItem is TrackItems.SupermanTrigger) {
				supermanTrigger = trackItem as TrackItems.SupermanTrigger;
			} else if (trackItem is TrackItems.TutorialTriggerItem) {
				TrackItems.TutorialTriggerItem tuturialTriggerItem = trackItem as TrackItems.TutorialTriggerItem;
				tutorialTriggers.Add(tuturialTriggerItem);
			}
		}
		//Sorted such that going backward through the collection gets your closest tutorial (aka the future one)
		tutorialTriggers.Sort(delegate (TutorialTriggerItem x, TutorialTriggerItem y) {
			return x.index.CompareTo(y.index);
		});
	}

	static Comparison<TutorialTriggerItem> rr;


	/// <summary>
	/// Only triggers with a length above 1 get a dotted line; their trigger component is expected
	/// to be a TutorialIndicator, or the cast throws.
	/// </summary>
	public void BuildTutorialDotLines(List<TutorialTriggerItem> tutorialTriggers)
	{
		for (int i = 0; i < tutorialTriggers.Count; i++) {
			var tutorialTrigger = tutorialTriggers[i];
			if (tutorialTrigger.length > 1) {
				TutorialIndicator indicator = (TutorialIndicator)tutorialTrigger.trigger;
				indicator.BuildDotLine(this);
			}
		}
	}


	/// <summary>
	/// Placeable items get a prefab instance and are tracked in both itemGameObjects and items.
	/// Trigger items are tracked only in items, and their object is parented under triggersRoot, so
	/// that root must already exist. Any other kind of item is neither tracked nor spawned, and
	/// null is returned.
	/// </summary>
	public GameObject AddNewItem(TrackItem trackItem, float itemZPos = 0, int lapIndex = 0) {
		var result = (GameObject)null;

		if (trackItem is PlaceableItem) {
			PlaceableItem placeableItem = trackItem as PlaceableItem;
			GameObject itemPrefab = (GameObject)GameResources.LoadPrefab(placeableItem.prefab);

			if (itemPrefab == null) {
				Debug.LogError("Missing prefab for track item: " + trackItem.GetType().Name);
				return null;
			}

			result = GameObject.Instantiate(itemPrefab);
			var position = placeableItem.trackSpacePosition;
			// Track-space x is shifted past the start area and by whole laps. With startExtent 10,
			// scale.x 2, lapLength 500 and lapIndex 1, x grows by 20 + 500 = 520; the height also
			// rises by one lap's height difference.
			position.x += track.startExtent * track.scale.x + track.lapLength * lapIndex;
			position.y += track.lapHeightDifference * lapIndex;
			position.z = itemZPos;
			result.transform.position = position;

			if (trackItem is CollectableItem) {
				BoxCollider collider = result.GetComponent<BoxCollider>();

				if (collider) {
					Vector3 size = collider.size;
					// The collectable's collider is stretched across the full drive width, so it
					// is hit whatever the rider's z position.
					size.z = track.driveAreaWidth;
					collider.size = size;
				}
			}

			// Dictionary.Add throws if the same item is added twice.
			itemGameObjects.Add(trackItem, result);
			items.Add(trackItem);
		} else if (trackItem is TriggerItem) {
			TriggerItem triggerItem = trackItem as TriggerItem;
			items.Add(trackItem);

			if (trackItem is TutorialTriggerItem) {
				var indicator = TutorialIndicator.Create(triggerItem as TutorialTriggerItem, this);
				result = indicator.gameObject;
			} else {
				var trigger = Trigger.Create(triggerItem, this);
				result = trigger.gameObject;
			}

			result.transform.SetParent(triggersRoot.transform);
		}

		return result;
	}

	/// <summary>
	/// Placeable objects are destroyed through the dictionary and trigger objects through each
	/// trigger's own component; both collections end up empty.
	/// </summary>
	public void DestroyItems() {
		foreach (GameObject item in itemGameObjects.Values) {
			if (item) {
				GameObject.Destroy(item);
			}
		}
		itemGameObjects.Clear();

		foreach (TrackItem item in items) {
			if (item == null) {
				continue;
			}

			if (item is TriggerItem) {
				TriggerItem trigger = item as TriggerItem;
				GameObject.Destroy(trigger.trigger.gameObject);
			}
		}
		items.Clear();
	}

	public void RemoveTrigger(TrackItem item) {
		if (item is TriggerItem) {
			TriggerItem triggerItem = item as TriggerItem;
			GameObject.Destroy(triggerItem.trigger.gameObject);
		}

		// This removes only the list entry; an entry in itemGameObjects for the same item is left
		// as it is.
		items.Remove(item);
	}

	/// <summary>
	/// Meant for placeable items: the indexer throws KeyNotFoundException for an item that has no
	/// spawned object in itemGameObjects.
	/// </summary>
	public void RemoveItem(TrackItem item) {
		GameObject go = itemGameObjects[item];
		GameObject.Destroy(go);
		itemGameObjects.Remove(item);
		items.Remove(item);
	}

	void UpdatePropMaterials(GameObject propTemplate) {
		MeshTextureLoader textureLoader = propTemplate.GetComponent<MeshTextureLoader>();

		if(textureLoader == null) {
			return;
		}

		textureLoader.LoadTextures();
	}

	/// <summary>
	/// Lays out props along the track in batches with a System.Random seeded from seed, so the same
	/// seed and track give the same layout. Each loop pass either starts a new batch (indexInBatch
	/// &lt;= 0) or places the next prop of the current batch. A placement is rejected when the
	/// slope changes abruptly, the tilt is too steep or the ground under the prop is too uneven.
	/// The templates are temporary instances and are destroyed at the end.
	/// </summary>
	void CreateProps(Track track, MutableDictionary environmentInfo, int seed) {
		System.Random random = new System.Random(seed);

		if(propsRoot != null) {
			GameObject.Destroy(propsRoot);
		}

		propsRoot = new GameObject("Track Props");
		propsRoot.transform.parent = track.transform;
		propsRoot.transform.localScale = Vector3.one;

		// The environment's prop set is used along most of the track, and the fixed end-of-track
		// set near the finish line.
		var propsPrefab = Resources.Load<GameObject>((string)environmentInfo["propsPrefabPath"]);
		var eolTemplate = Resources.Load<GameObject>("Backgrounds/Props/EndOfTrack_Props");
		GameObject propTemplate = GameObject.Instantiate(propsPrefab);
		GameObject eolProps = GameObject.Instantiate(eolTemplate);

		// Update references to shared materials
		UpdatePropMaterials(propTemplate);
		UpdatePropMaterials(eolProps);

		TrackSideProp[] propsTemplates = propTemplate.transform.GetComponentsInChildren<TrackSideProp>();
		TrackSideProp[] eolTemplates = eolProps.transform.GetComponentsInChildren<TrackSideProp>();

		// With no normal templates the method stops early, which also leaves propsRoot empty.
		if (propsTemplates == null || propsTemplates.Length == 0) {
			GameObject.Destroy(propTemplate);
			GameObject.Destroy(eolProps);
			return;
		}

		// Sums of the template weights; GetRandomPropTemplate draws a value inside these ranges.
		double propsNormalRange = 0;

		foreach (TrackSideProp prop in propsTemplates) {
			propsNormalRange += prop.probability;
		}

		double propsEolRange = 0;

		foreach (TrackSideProp prop in eolTemplates) {
			propsEolRange += prop.probability;
		}

		int indexInBatch = 0;
		int propsInBatch = 0;
		// The first batch cannot begin before 10 units of track distance.
		float currentTrackDistance = 10;
		TrackSideProp currentPropTemplate = null;
		string previousTemplateName = string.Empty;

		Vector2 normal = new Vector2();
		Plane2 plane;
		float currentHeight;
		// The near side is placed 1 unit inside the drive edge at -driveAreaWidth, and the far
		// side 1 unit inside z = 0.
		float zFar = -track.driveAreaWidth + 1;
		float zNear = -1;

		// Prop objects
		GameObject nearObject = null;
		GameObject farObject = null;

		int versionIndex = 0;

		bool useEolProps;
		bool skipThisProp = false;
		var previousNormalX = 0.0f;
		var endLineWidth = finishLine == null || finishLine.endGate == null ? 0 : finishLine.endGate.width;

		float propWidth = 0;
		while (currentTrackDistance < track.actualLength) {


			// A rejected placement ends the batch. If exactly one prop of the batch was placed
			// (indexInBatch is one less than propsInBatch), that lone prop is destroyed when a
			// random draw exceeds lonelyPropFactor, so a factor of 1 always keeps it. The distance
			// then advances by half a prop width, and indexInBatch 0 makes the next pass start a
			// new batch.
			if (skipThisProp) {
				// If we are the last one in a batch, sometimes remove the lonely props
				if(indexInBatch == propsInBatch - 1 && (float)random.NextDouble() > currentPropTemplate.lonelyPropFactor) {
					if (nearObject != null) {
						DestroyImmediate(nearObject.gameObject);
						nearObject = null;
					}
					if (farObject != null) {
						DestroyImmediate(farObject.gameObject);
						farObject = null;
					}
				}
				currentTrackDistance += propWidth;
				indexInBatch = 0;
				skipThisProp = false;
			}



			if (indexInBatch <= 0) {
				// The end-of-track set is used within 150 units on either side of the finish line.
				useEolProps = currentTrackDistance > track.finishLinePosition - 150 && currentTrackDistance < track.finishLinePosition + 150;

				double range = useEolProps ? propsEolRange : propsNormalRange;
				TrackSideProp[] sourcePropTemplates = useEolProps ? eolTemplates : propsTemplates;
				bool usePropDiversity = useEolProps && sourcePropTemplates.Length > 1;

				// With more than one end-of-track template, draws are repeated until the name
				// differs from the last placed template.
				do {
					currentPropTemplate = GetRandomPropTemplate(random, range, sourcePropTemplates);
				} while (usePropDiversity && currentPropTemplate.name == previousTemplateName); // Do not select the same batch repeatedly

				// The upper bound of Random.Next is exclusive, so minInARow 2 and maxInARow 4 give
				// 2, 3 or 4 props.
				propsInBatch = random.Next(currentPropTemplate.minInARow, currentPropTemplate.maxInARow + 1);
				indexInBatch = propsInBatch;
				// The batch gap is a random multiple, between minBatchSpace and maxBatchSpace, of
				// the prop width; for a width of 6 and multiples of 1 to 3 it lies between 6 and
				// 18 units. The normal spacing is added on top of it.
				float batchOffsetDistance = (currentPropTemplate.minBatchSpace + (float)random.NextDouble() * (currentPropTemplate.maxBatchSpace - currentPropTemplate.minBatchSpace)) * currentPropTemplate.meshXWidth;
				currentTrackDistance += batchOffsetDistance + currentPropTemplate.minSpacing + (float)random.NextDouble() * (currentPropTemplate.maxSpacing - currentPropTemplate.minSpacing);

				if (currentPropTemplate.randomizeTemplate) {
					versionIndex = random.Next(currentPropTemplate.versionTemplates.Length);
				} else {
					// Keeps a cycling index inside the new template's version count; for example,
					// 5 becomes 1 when there are 2 versions.
					versionIndex %= currentPropTemplate.versionTemplates.Length;
				}
			} else {
				// Continuation of a batch of props
				propWidth = currentPropTemplate.meshXWidth / 2;
				currentTrackDistance += propWidth + currentPropTemplate.minSpacing + (float)random.NextDouble() * (currentPropTemplate.maxSpacing - currentPropTemplate.minSpacing);

				// Props that would fall before the lap start count as rejections, which ends the
				// batch.
				if (currentTrackDistance < track.startLapPosition.x) {
					// Too early
					skipThisProp = true;
					continue;
				}

				// Finished? then stop
				if (currentTrackDistance > track.actualLength) {
					break;
				}

				currentHeight = track.GetInterpolatedHeightAt(currentTrackDistance);
				plane = track.GetPlaneAt(currentTrackDistance);

				var normalX = plane.normal.x;
				// The previous normal is updated even for rejected props, so each comparison is
				// against the last position that got this far.
				var normalDelta = normalX - previousNormalX;
				previousNormalX = normalX;

				if (Mathf.Abs(normalDelta) > currentPropTemplate.topologicalTolerance * 2) {
					skipThisProp = true;
					continue;
				}

				// (y, -x) turns the surface normal into the surface direction, from which the prop
				// rotation is built.
				normal.Set(plane.normal.y, -plane.normal.x);
				Quaternion rotation = normal.ToRotation();

				float zRot = rotation.eulerAngles.z;
				// Wraps the angle into -180..180, so 350 becomes -10 before it is compared with
				// the limit.
				for (; zRot > 180; zRot -= 360) { }
				for (; zRot < -180; zRot += 360) { }
				if (Mathf.Abs(zRot) > currentPropTemplate.maxZRotationDegrees) {
					skipThisProp = true;
					continue;
				}

				// Analyse underlying height map to see if that prop can be placed.
				int sx = Mathf.RoundToInt(currentPropTemplate.meshXWidth / (2 * track.scale.x));
				int from = Mathf.RoundToInt(currentTrackDistance / track.scale.x) - sx;
				int to = from + (2 * sx);

				float maxHeightDif = 0;
				bool maxHeightTooLarge = false;
				for (int i = from; i <= to; i++) {

					// Beyond extents
					if (i < 0 || i >= track.hmap.xsize) {
						continue;
					}

					Vector2 p;
					track.GetPointAt(i, out p);

					// Each sample's distance from the fitted plane shows how far the ground
					// departs from flat under the prop.
					float d = Mathf.Abs(plane.Distance(p));
					if (d > maxHeightDif) {
						maxHeightDif = d;
						if (d > currentPropTemplate.maxHeightDiff) {
							maxHeightTooLarge = true;
							break;
						}
					}
				}

				if (maxHeightTooLarge) {
					skipThisProp = true;
					continue;
				}

				// Avoid the props on track in this area
				float leftSideOfParticleSystem = to * track.scale.x;
				float rightSideOfParticleSystem = from * track.scale.x;

				// Props whose footprint overlaps the finish line, widened by the end gate width
				// plus 1 on each side, are left out. The batch count is not decremented in that
				// case, so the batch continues past the line.
				if (leftSideOfParticleSystem > track.finishLinePosition - endLineWidth - 1.0f && rightSideOfParticleSystem < track.finishLinePosition + endLineWidth + 1.0f) {
					continue;
				}

				// The far-side prop is created at the -1 z position with farSideProbability.
				farObject = (random.NextDouble() < currentPropTemplate.farSideProbability) ? CreateProp(random, versionIndex, currentPropTemplate, rotation, new Vector3(currentTrackDistance, currentHeight, zNear), propsRoot, false) : null;

				int nearVersion = versionIndex;
				if (currentPropTemplate.randomizeTemplate && !currentPropTemplate.useSameTemplateOnBothSides) {
					nearVersion = random.Next(currentPropTemplate.versionTemplates.Length);
				}

				// When the far prop was skipped, a near prop is always created, so every accepted
				// position gets at least one prop. When placeOnOneSideOnly is set and a far prop
				// exists, no near prop is created.
				bool createOnNearSide = farObject == null || !currentPropTemplate.placeOnOneSideOnly;
				nearObject = (createOnNearSide && ((random.NextDouble() < currentPropTemplate.nearSideProbability) || farObject == null)) ? CreateProp(random, nearVersion, currentPropTemplate, rotation, new Vector3(currentTrackDistance, currentHeight, zFar), propsRoot, true) : null;

				currentTrackDistance += propWidth;
				indexInBatch--;

				previousTemplateName = currentPropTemplate.name;

				if (currentPropTemplate.randomizeTemplate) {
					versionIndex = random.Next(currentPropTemplate.versionTemplates.Length);
				} else {
					// Without randomisation, versions cycle in order through the template's
					// variants.
					versionIndex = (versionIndex + 1) % currentPropTemplate.versionTemplates.Length;
				}
			}
		}

		GameObject.Destroy(propTemplate);
		GameObject.Destroy(eolProps);
		// Static batching needs the final set of children, so it runs only after all props are
		// placed.
		StaticBatchingUtility.Combine(propsRoot);
	}

	GameObject CreateProp(System.Random random, int versionIndex, TrackSideProp propTemplate, Quaternion rotation, Vector3 position, GameObject root, bool createOnNearPlane) {
		GameObject result = GameObject.Instantiate(propTemplate.versionTemplates[versionIndex]);

		// Set the position
		result.transform.position = new Vector3(position.x, 
			position.y + propTemplate.yPositionOffset, 
			position.z + (((float)random.NextDouble() *  propTemplate.maxZPositionOffset) + propTemplate.zPositionOffset) * (createOnNearPlane ? 1 : -1));

		result.transform.Rotate(rotation.eulerAngles);

		// Rotate a bit if we need to
		result.transform.Rotate(0, (float)random.NextDouble() * propTemplate.maxYRotationDegrees - propTemplate.maxYRotationDegrees / 2, 0);

		GameObjectTools.AddChild(root, result);

		trackSideProps.Add(result);

		return result;
	}

	/// <summary>
	/// Weighted choice: with weights 2, 1 and 1 (range 4), a draw of 2.5 passes the first template,
	/// leaves 0.5 and selects the second one. If the weights sum to more than range, the last
	/// template is returned.
	/// </summary>
	TrackSideProp GetRandomPropTemplate(System.Random random, double range, TrackSideProp[] propsTemplates) {
		double val = random.NextDouble() * range;
		TrackSideProp propSelected = null;

		for (int i = 0; i < propsTemplates.Length; i++) {
			propSelected = propsTemplates[i];

			if (val < propSelected.probability) {
				return propSelected;
			}

			val -= propSelected.probability;
		}

		return propSelected; // The last one
	}

	/// <summary>
	/// Reactivates every placeable item object, which restores any that were deactivated during
	/// play.
	/// </summary>
	public void Reset() {
		foreach (GameObject go in itemGameObjects.Values) {
			go.SetActive(true);
		}
	}

	/// <summary>
	/// Any previous finish line is destroyed, so only one exists at a time.
	/// </summary>
	public void CreateFinishLine(MutableDictionary environmentInfo) {
		if (finishLine != null) {
			Destroy(finishLine.gameObject);
		}

		GameObject go = new GameObject("Lap Lines");
		finishLine = go.AddComponent<FinishLine>();
		finishLine.Init(environmentInfo, finishLineShader, track);
	}

	/// <summary>
	/// The skirt is removed while editing and rebuilt by EndEdit.
	/// </summary>
	public bool BeginEdit() {
		if (!isEditableTrack) {
			Debug.LogWarning("Can't edit a non-editable track");
			return false;
		}

		RemoveSides();

		return true;
	}

	public bool EndEdit() {
		if (!isEditableTrack) {
			Debug.LogWarning("Can't edit a non-editable track");
			return false;
		}

		// The skirt, finish line and triggers are rebuilt because the edit may have changed the
		// track shape.
		CreateTrackSideSkirt(environmentInfo);

		CreateFinishLine(environmentInfo);

		UpdateTutorialObjects();

		return true;
	}

	public void UpdateTutorialObjects() {
		for (int i = 0; i < items.Count; i++) {
			var trackItem = items[i];
			if (trackItem is TrackItems.TriggerItem) {
				TrackItems.TriggerItem tuturialTriggerItem = trackItem as TrackItems.TriggerItem;
				tuturialTriggerItem.trigger.UpdateTrigger(this);
			}
		}
	}

	/// <summary>
	/// Destroys the previous light instance, loads the one named by environmentInfo["light"] and
	/// applies its ambient colour to the scene's render settings.
	/// </summary>
	TrackLight SetupLighting(MutableDictionary environmentInfo) {

		if (trackLight != null) {
			GameObject.Destroy(trackLight.gameObject);
		}

		string trackLightingPath = (string)environmentInfo["light"];

		UnityEngine.Object resource = GameResources.Load(trackLightingPath, typeof(TrackLight));

		trackLight = Instantiate(resource) as TrackLight;
		RenderSettings.ambientLight = trackLight.ambientLight;

		return trackLight;
	}

	public void SetCameraViewSize(Camera camera) {
		// Unity's implicit bool test also skips objects that have been destroyed.
		if (trackSideNearSkirt) {
			trackSideNearSkirt.SetCameraViewSize(camera);
		}

		if (nearFence) {
			nearFence.SetCameraViewSize(camera);
		}

		if (farFence) {
			farFence.SetCameraViewSize(camera);
		}
	}

	void CreateFences(MutableDictionary environmentInfo, UIAtlas atlas, int seed, Track track) {
		GameObject obj1 = new GameObject("Fence (near)");
		GameObject obj2 = new GameObject("Fence (far)");
		nearFence = obj1.AddComponent<Fence>();
		farFence = obj2.AddComponent<Fence>();

		// Seeding Unity's global random state makes the fence layout repeatable for a given seed,
		// and it also affects every later use of UnityEngine.Random.
		UnityEngine.Random.InitState(seed);
		nearFence.BuildFence(Fence.Type.Near, atlas, environmentInfo, track, -track.driveAreaWidth);
		farFence.BuildFence(Fence.Type.Far, atlas, environmentInfo, track, 0);

	}

	/// <summary>
	/// The existing skirt is removed first, so repeated calls never stack skirts.
	/// </summary>
	void CreateTrackSideSkirt(MutableDictionary environmentInfo) {
		RemoveSides();
		trackSideNearSkirt = Instantiate(trackSideNearPrefab);
		trackSideNearSkirt.transform.parent = transform;
		trackSideNearSkirt.BuildSkirtFollowingTrack(environmentInfo, track, 200, Color.black);
	}

	void RemoveSides() {
		if (trackSideNearSkirt) {
			GameObject.Destroy(trackSideNearSkirt.gameObject);
		}
	}


	/// <summary>
	/// Starting from the front wheel on the ramp, the bike centre is placed half the hub distance
	/// along the ramp's front-to-rear direction. It is then offset along that direction rotated 90
	/// degrees about z by the front wheel radius.
	/// </summary>
	public Vector2 GetBikeStartPosition(PlayerBike playerBike) {
		float hubDistance = (float)playerBike.distanceBetweenHubs;
		Vector2 bikeFrontWheelpos = GetBikeFrontWheelStartPosition(playerBike);
		Vector3 bikeNormal = (Quaternion.Euler(0f, 0f, 90f) * trackRamp.frontToRearWheelDirection).normalized;
		Vector2 bikeCenterPosition = bikeFrontWheelpos + hubDistance * .5f * (Vector2)trackRamp.frontToRearWheelDirection;
		return bikeCenterPosition + (Vector2)bikeNormal * (float)playerBike.frontWheelRadius;
	}

	public Quaternion GetBikeStartRotation() {
		// This rotation maps the bike's left axis onto the ramp's front-to-rear direction; a
		// direction of (-1, 0) gives no rotation.
		Quaternion bikeRotation = Quaternion.FromToRotation(Vector2.left, trackRamp.frontToRearWheelDirection.normalized);

		return bikeRotation;
	}

	public Vector2 GetBikeRearWheelStartPosition(PlayerBike playerBike) {
		Vector2 bikeFrontWheelpos = GetBikeFrontWheelStartPosition(playerBike);

		float hubDistance = (float)playerBike.distanceBetweenHubs;

		// The rear wheel is one full hub distance behind the front wheel along the ramp direction.
		Vector2 result = bikeFrontWheelpos + hubDistance * (Vector2)trackRamp.frontToRearWheelDirection;
		return result;
	}

	public Vector2 GetBikeFrontWheelStartPosition(PlayerBike playerBike = null) {
		// The front wheel offset is added to the ramp's world position; the z component is dropped
		// when the result is converted to Vector2, and the bike argument is not used.
		Vector2 currFrontWhePos = trackRamp.transform.position + trackRamp.frontWheel;
		return currFrontWhePos;
	}

	public void SetReplayLineActive(bool visible) {
		if (replayLines.Count == 0) {
			return;
		}

		foreach (VectorLine line in replayLines) {
			line.active = visible;
		}
	}

	/// <summary>
	/// The replay path is built only once; later calls return while any lines exist. The replay is
	/// sampled every 0.1 s from 0.5 s to its finish time.
	/// </summary>
	public void CreateReplayLine(Replay replay, float playerZ) {
		if (replayLines.Count != 0) {
			return;
		}

		float lastDrawnX = 0;
		List<Vector3> linePoints = new List<Vector3>();
		replay.RestartFromBeginning();

		for (float t = 0.5f; t < replay.finishTime; t += 0.1f) {
			BikeReplayFrame frame = replay.LoadFrame(t, false);

			linePoints.Add(new Vector3(frame.position.x, frame.position.y, playerZ));

			// A segment is closed once x has advanced more than 300 units since the last closed
			// segment, or at the final sample. Each new segment starts at the point that closed
			// the previous one, so the drawn path has no gaps.
			if (frame.position.x - lastDrawnX > 300 || (t + 0.1f) >= replay.finishTime) {
				VectorLine line = new VectorLine("GuideLine_" + replayLines.Count, linePoints, lineTexture, 30.0f);
				line.material = GameResources.LoadMaterial("Materials/HintLine");
				line.color = Color.white;
				line.Draw3DAuto();
				replayLines.Add(line);

				lastDrawnX = frame.position.x;
				linePoints = new List<Vector3>();
				linePoints.Add(new Vector3(frame.position.x, frame.position.y, playerZ));
			}
		}
	}
}
