/*
 * Holds the player's career progress (per-menu-item flags, per-division track records, boss and
 * tutorial state) in one Progress object, which is loaded from an encrypted file and written back
 * when it changes. Init registers the component with the Synchronizer and then calls LoadProgress.
 * If the file is missing or unreadable, RepairProgress fills in entries for every division and
 * track. UpdateDivisionProgress then refreshes each division's current track and may force the
 * shop tutorial upgrade. The menu item queries create a default MenuItemProgress for unknown ids,
 * so reading can add entries. AsDictionary and FromDictionary carry the progress to and from the
 * Synchronizer.
 */
using System.Collections.Generic;
using System.Linq;
using Drasania.Net.OM;

public class GameProgress : MonoSingleton<GameProgress>, Synchronizable
{
	/// <summary>
	/// This is a count threshold, not an index: shop tutorial tracks count as done once at least 3
	/// tutorial tracks are completed.
	/// </summary>
	private const int tutorialTrack = 3;


    public Progress progress { get; private set; }

	/// <summary>
	/// While true, needsUpload reports true even if the progress itself has nothing pending.
	/// </summary>
	public bool uploadEmptyProgress;

    public string saveDirectoryPath { get; protected set; }
    public string saveFilePath { get; protected set; }

	public bool didLoadFail { get; set; }

	/// <summary>
	/// Shops stay hidden only while all three conditions hold: fewer than 3 tutorial tracks done,
	/// no starter pack and nothing bought. Any one of them failing unhides the shops.
	/// </summary>
	public bool areShopsHidden {
		get {
			return !areShopTutorialTracksCompleted && !ownsStarterPack && !MonoSingleton<Wallet>.instance.boughtAnything;
		}
	}

	public bool ownsStarterPack {
		get {
			return MonoSingleton<Wallet>.instance.OwnsItem ("discount-starter-pack");
		}
	}

	public bool areShopTutorialTracksCompleted {
		get {
			return Divisions.tutorial.CountCompletedTracks () >= tutorialTrack;
		}
	}

	/// <summary>
	/// Both checks read boss6 after SetupState refreshes it. Visible means completed and removed,
	/// while wasProDivisionsUnlocked means completed but not removed, so the two are never true
	/// together.
	/// </summary>
	public bool areProDivisionsVisible {
		get {
			var x = lastItemBeforeProDivisions;

			x.SetupState ();

			return x.isCompleted && x.isRemoved;
		}
	}

	public bool wasProDivisionsUnlocked {
		get {

			var x = lastItemBeforeProDivisions;

			x.SetupState ();

			return x.isCompleted && !x.isRemoved;
		}
	}

	public bool wasCareerCompleted {
		get {
			var x = lastItemInCareer;

			x.SetupState ();

			return x.isCompleted && !x.isRemoved;
		}
	}

	public bool hasUnlockedBackflips {
		get {
			return MonoSingleton<TurboVariables>.instance.
				GetPersistentVariable<bool> ("hasUnlockedBackflips");
		}
	}

	/// <summary>
	/// Returns the first BossItem in menu order that is not completed, or null when every boss is
	/// done or the list holds none. It walks items, while the completed queries below use allItems.
	/// </summary>
	public BossItem currentBoss {
		get {
			for (var i = 0; i < MonoSingleton<MainMenuItemList>.instance.items.Count; i++) {
				var item = MonoSingleton<MainMenuItemList>.instance.items[i];

				var boss = item as BossItem;

				if (boss == null) {
					continue;
				}

				if (boss.isCompleted == false) {
					return boss;
				}
			}

			return null;
		}
	}

	/// <summary>
	/// This is a deferred LINQ query, re-evaluated on each enumeration, so it reflects completions
	/// made after the property was read.
	/// </summary>
	public IEnumerable<BossItem> completedBosses {
		get {
			return from item in MonoSingleton<MainMenuItemList>.instance.allItems.OfType<BossItem>() where item.isCompleted select item;
		}
	}

	public IEnumerable<DivisionItem> completedDivisions {
		get {
			return from item in MonoSingleton<MainMenuItemList>.instance.allItems.OfType<DivisionItem>() where item.isCompleted select item;
		}
	}

	/// <summary>
	/// Division items answer from their Division object rather than the menuItems dictionary. Any
	/// other item gets a default false entry on its first query, and the next Save writes that
	/// entry.
	/// </summary>
	public bool IsCompleted (MainMenuItem menuItem) {
		var divisionItem = menuItem as DivisionItem;

		if (divisionItem != null) {
			return divisionItem.division.isCompleted;
		}

		if (progress.menuItems.ContainsKey (menuItem.id) == false) {
			progress.menuItems [menuItem.id] = new MenuItemProgress ();
		}

		return progress.menuItems [menuItem.id].isCompleted;
	}

	public bool IsRemoved (MainMenuItem menuItem) {
		if (progress.menuItems.ContainsKey (menuItem.id) == false) {
			progress.menuItems [menuItem.id] = new MenuItemProgress ();
		}

		return progress.menuItems [menuItem.id].isRemoved;
	}

	/// <summary>
	/// IsPlayed creates the entry, so the direct index below cannot miss. The save is not
	/// synchronized, so playing alone neither stamps the timestamp nor requests an upload.
	/// </summary>
	public void PlayItem (MainMenuItem menuItem) {
		if (IsPlayed (menuItem)) {
			return;
		}
		
		progress.menuItems [menuItem.id].isPlayed = true;
		Save (false);
	}

	public bool IsPlayed (MainMenuItem menuItem) {
		if (progress.menuItems.ContainsKey (menuItem.id) == false) {
			progress.menuItems [menuItem.id] = new MenuItemProgress ();
		}

		return progress.menuItems [menuItem.id].isPlayed;
	}

	/// <summary>
	/// Only the first completion flips the flag and, when saveNow is set, saves with
	/// synchronization; later calls change nothing. With saveNow false, the change stays in memory
	/// until a later Save.
	/// </summary>
	public void CompleteItem (MainMenuItem menuItem, bool saveNow) {
		if (progress.menuItems.ContainsKey (menuItem.id) == false) {
			progress.menuItems [menuItem.id] = new MenuItemProgress ();
		}

		var itemProgress = progress.menuItems [menuItem.id];

		if (itemProgress.isCompleted == false) {
			itemProgress.isCompleted = true;

			if (saveNow) {
				Save (true);
			}
		}

	}

	/// <summary>
	/// This expects the item's entry to exist already, as any earlier query creates it. For an id
	/// never seen, the dictionary index throws KeyNotFoundException.
	/// </summary>
	public void RemoveItem (MainMenuItem menuItem) {
		var itemProgress = progress.menuItems [menuItem.id];

		if (itemProgress.isRemoved == false) {
			itemProgress.isRemoved = true;
			Save (true);
		}
	}

	public bool IsItemCompleted (string id) {
		if (progress.menuItems.ContainsKey (id) == false) {
			progress.menuItems [id] = new MenuItemProgress ();
		}

		return progress.menuItems [id].isCompleted;
	}

	private MainMenuItem lastItemBeforeProDivisions {
		get {
			return MonoSingleton<MainMenuItemList>.instance.GetItem ("boss6");
		}
	}

	private MainMenuItem lastItemInCareer {
		get {
			return MonoSingleton<MainMenuItemList>.instance.GetItem ("pro_boss6");
		}
	}


	/// <summary>
	/// The save file is Progress/game-progress.ms under the documents path; Save creates the
	/// directory if needed.
	/// </summary>
	private void Awake () {
		this.saveDirectoryPath = System.IO.Path.Combine (Paths.DocumentsPath, "Progress");
		this.saveFilePath = System.IO.Path.Combine (this.saveDirectoryPath, "game-progress.ms");
	}

	protected override void Init () {
		MonoSingleton<Synchronizer>.instance.AddSynchronizeable (this);

		LoadProgress ();

		// This keeps the object, and with it the loaded progress, alive across scene loads.
		DontDestroyOnLoad (this.gameObject);
	}

	protected void LoadProgress () {
		var progressPath = this.saveFilePath;

		// Divisions must exist first, because the repair and refresh steps, including those inside
		// FromDictionary, iterate Divisions.instance.
		Divisions.EnsureExistance ();

		if (ZipUtil.FileExists (progressPath)) {
			try {
				var dict = ZipUtil.LoadJSONEncrypted (progressPath);
				FromDictionary (dict);
				didLoadFail = false;
			} catch (System.Exception e) {
				UnityEngine.Debug.LogException (e);
				didLoadFail = true;
			}
		}

		// A successful load has already repaired inside FromDictionary, so this branch runs when
		// the file is missing or loading threw. Whatever progress then holds, possibly null, is
		// filled in.
		if (progress == null || didLoadFail) {
			RepairProgress ();
			UpdateDivisionProgress ();
		}
	}

	/// <summary>
	/// Adds a default entry for every division, and every track in it, that the loaded data lacks,
	/// keeping existing entries. Later code can then index progress.divisions[id].tracks[filename]
	/// directly.
	/// </summary>
	private void RepairProgress () {
		if (progress == null) {
			progress = new Progress();
		}
		
		foreach (var division in Divisions.instance.divisions) {
			if (progress.divisions.ContainsKey(division.id) == false) {
				progress.divisions[division.id] = new DivisionProgress();
			}
			foreach (var track in division.tracks) {
				var divisionProgress = progress.divisions[division.id];
				if (divisionProgress.tracks.ContainsKey(track.filename) == false) {
					divisionProgress.tracks[track.filename] = new TrackProgress();
				}
			}
		}
	}

	private void UpdateDivisionProgress () {
		foreach (var division in Divisions.instance.divisions) {
			division.RefreshCurrentTrackIndex ();
		}

		Divisions.instance.UpdateCurrentDivision ();
		UpdateShopTutorialProgress ();
	}

	public void UpdateShopTutorialProgress () {
		// When 3 or more tutorial tracks are done but the mini shop tutorial is not, the first
		// bike's pump is purchased with sound muted. The flag is then set so this happens once,
		// and the old sound setting is restored.
		if (areShopTutorialTracksCompleted && !progress.tutorial.hasCompletedMiniShopTutorial) {
			UnityEngine.Debug.Log ("Shop tutorial skipped, forcing upgrade.");

			var config = Config.instance;
			var sound = config.enableSound;

			config.enableSound = false;

			var items = MonoSingleton<VirtualItemList>.instance;
			items.firstBike.pump.Purchase (true);
			progress.tutorial.hasCompletedMiniShopTutorial = true;

			config.enableSound = sound;
		}
	}

	#region Progress

	public class TrackProgress {
		public int careerAttempts;
		public bool isCompleted;
		public int validRestartsSinceShowingUpgradePopup;
	}

	public class DivisionProgress {
		public Dictionary<string, TrackProgress> tracks = new Dictionary<string, TrackProgress>();
	}

	public class MenuItemProgress {
		public bool isPlayed;
		public bool isCompleted;
		public bool isRemoved;
	}

	public class BossProgress {
		public bool seenIntroduction;
		public int tauntIndicies;
		public int restarts;
		public int validRestartsSinceShowingUpgradePopup;
	}

	public class TutorialProgress {
		public bool hasCompletedMiniShopTutorial;
	}

	/// <summary>
	/// The whole object is mapped to and from a dictionary by ObjectMapper. timestamp stays at
	/// MinValue until a synchronizing Save stamps it.
	/// </summary>
	public class Progress {
		public bool needsUpload = false;
		public Dictionary<string, MenuItemProgress> menuItems = new Dictionary<string, MenuItemProgress>();
		public Dictionary<string, DivisionProgress> divisions = new Dictionary<string, DivisionProgress>();
		public Dictionary<string, BossProgress> bosses = new Dictionary<string, BossProgress>();
		public TutorialProgress tutorial = new TutorialProgress();
		public System.DateTime timestamp = System.DateTime.MinValue;

		/// <summary>
		/// For example, a division with 2 of 5 tracks done, plus one completed mission and one
		/// completed boss, gives 4. Completed items of other kinds add nothing.
		/// </summary>
		public int CountCompletedCareerTracks () {
			var completed = 0;

			var items = MonoSingleton<MainMenuItemList>.instance.allItems;

			for (var i = 0; i < items.Count; i++) {
				var item = items[i];

				if (item is DivisionItem) {
					var division = (DivisionItem) item;

					completed += CountCompletedTracks (division.division);
				} else if (item.isCompleted) {
					if (item is MissionItem) {
						completed++;
					} else if (item is BossItem) {
						completed++;
					}
				}
			}

			return completed;
		}

		/// <summary>
		/// This is the same walk with missions left out, so the example above gives 3.
		/// </summary>
		public int CountCompletedRequiredTracks () {
			var completed = 0;

			var items = MonoSingleton<MainMenuItemList>.instance.allItems;

			for (var i = 0; i < items.Count; i++) {
				var item = items[i];

				if (item is DivisionItem) {
					var division = (DivisionItem) item;

					completed += CountCompletedTracks (division.division);
				}else if ((item is BossItem) && item.isCompleted) {
					completed ++;
				}
			}

			return completed;
		}

		/// <summary>
		/// Counts only completed tracks the division currently lists. An unknown division gives 0,
		/// and recorded tracks no longer in the division are ignored.
		/// </summary>
		public int CountCompletedTracks (Division division) {
			DivisionProgress divisionProgress;
			if (!this.divisions.TryGetValue (division.id, out divisionProgress)) {
				return 0;
			}

			int completed = 0;
			for (int t = 0; t < division.tracks.Count; t++) {
				var trackId = division.tracks [t].filename;

				TrackProgress trackProgress;
				if (divisionProgress.tracks.TryGetValue (trackId, out trackProgress)) {
					if (trackProgress.isCompleted) {
						completed++;
					}
				}
			}
			return completed;
		}
	}

	#endregion

	#region Serialization

	public string identifier { get { return "game-progress"; } }

	/// <summary>
	/// The setter writes only to progress, so setting false leaves uploadEmptyProgress as it is.
	/// </summary>
	public bool needsUpload {
		get {
			return this.progress.needsUpload || uploadEmptyProgress;
		}
		set {
			this.progress.needsUpload = value;
		}
	}
	public bool isPublic { get { return false; } }

	public Dictionary<string, object> AsDictionary () {
		// A one-shot flag: the next serialization returns null instead of the real progress and
		// clears the flag, so only one empty payload is produced. Save writes the real progress to
		// disk and leaves the flag alone.
		if (uploadEmptyProgress) {
			uploadEmptyProgress = false;
			return null;
		}

		return ObjectMapper.MapToDictionary(progress);
	}

	public void FromDictionary (Dictionary<string, object> dict) {
		this.progress = GetProgressFromDictionary(dict);

		RepairProgress();
		UpdateDivisionProgress ();
	}

	public static Progress GetProgressFromDictionary (Dictionary<string, object> dict) {
		return ObjectMapper.MapFromDictionary<Progress>(dict);
	}

	/// <summary>
	/// The file is always written. With synchronize, the timestamp takes server time when available
	/// and needsUpload is set first. Exceptions are logged and reported but not rethrown, so
	/// callers never learn that a save failed.
	/// </summary>
	public void Save (bool synchronize = true) {
		if (synchronize) {
			this.progress.timestamp = TimeUtil.serverTimeIfAvailable;
			this.needsUpload = true;
		}

		try {
			var directoryPath = this.saveDirectoryPath;

			System.IO.Directory.CreateDirectory (directoryPath);

			var progressPath = this.saveFilePath;

			var progressDict = ObjectMapper.MapToDictionary (progress);

			ZipUtil.SaveJSONEncrypted (progressDict, progressPath);
		} catch (System.Exception e) {
			UnityEngine.Debug.LogException (e);
			BugReportUtil.SendReport ("SaveGameProgress", "Exception while saving main menu progress.", e);
		}
	}

	/// <summary>
	/// This deletes only the file; the in-memory progress is unchanged until the next load.
	/// </summary>
	public void Wipe () {
		Paths.DeleteSafely (saveFilePath);
	}

	#endregion
}
