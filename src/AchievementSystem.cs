/*
 * Keeps the achievement catalogue and the set of unlocked achievement ids, and unlocks entries
 * when the variables their requirements watch change. Init loads the saved unlocked set first,
 * then builds the catalogue with CreateAchievements. Its AddAchievement calls subscribe
 * OnVariableChanged only for achievements that are still locked, and group them by variable in
 * requirementDependants. FullUnlockCheck then refreshes the progress variables, silently unlocks
 * anything already fulfilled and saves. Unlocking grants the reward, optionally shows a
 * notification, records the id and marks the store dirty, and Save writes the set plus the upload
 * flag to an encrypted file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class AchievementSystem : MonoSingleton<AchievementSystem>, Synchronizable {

	/// <summary>
	/// Holds either one shared publish id or a pair of per-device ids, all kept as strings; the
	/// unused slots stay string.Empty.
	/// </summary>
	public class HelpshiftId {
		string publishId = string.Empty;
		string publishIdIOS = string.Empty;
		string publishIdAndroid = string.Empty;

		public HelpshiftId () {}

		public static HelpshiftId Create(int publishId) {
			return new HelpshiftId { publishId = publishId.ToString() };
		}

		public static HelpshiftId DeviceSpecific(int publishIdIOS, int publishIdAndroid) {
			return new HelpshiftId { publishIdIOS = publishIdIOS.ToString(), publishIdAndroid = publishIdAndroid.ToString() };
		}

		/// <summary>
		/// Prefers the Android id set by DeviceSpecific and otherwise falls back to the shared id,
		/// so Create(60) yields "60" and DeviceSpecific(96, 120) yields "120".
		/// </summary>
		public string Get() {
			return !string.IsNullOrEmpty(publishIdAndroid) ? publishIdAndroid : publishId;
		}
	}

	/// <summary>
	/// One catalogue entry. Its texts come from translation keys derived from the id, and its
	/// unlocked state is read live from the singleton rather than stored on the entry.
	/// </summary>
	public class Achievement  {
		/// <summary>
		/// The constructor sets this to 1000 experience, and callers may replace it before adding
		/// the entry, as the tutorial entry does.
		/// </summary>
		public Rewards.ExperienceReward reward;
		public string id { get; private set; }
		string titleKey;
		string shortDescriptionKey;
		string longDescriptionKey;
		public string title { get { return Language.GetTranslatedText(titleKey); } }
		public string shortDescription {
			get {
				// When argument keys were given, each one is translated first and the translations
				// are passed along with the description key, so an argument such as "GENERAL_JAM"
				// reaches the text already translated.
				if (argumentKeys != null && argumentKeys.Length > 0) {
					string[] arguments = new string[argumentKeys.Length];
					for (int i=0; i<arguments.Length; i++) {
						string key = argumentKeys[i];
						arguments[i] = Language.GetTranslatedText(key);
					}
					return Language.GetTranslatedText(shortDescriptionKey, arguments);
				} else {
					return Language.GetTranslatedText(shortDescriptionKey);
				}
			}
		}
		/// <summary>
		/// Uses the same argument handling as shortDescription, but with the long description key.
		/// </summary>
		public string longDescription {
			get {
				if (argumentKeys != null && argumentKeys.Length > 0) {
					string[] arguments = new string[argumentKeys.Length];
					for (int i=0; i<arguments.Length; i++) {
						string key = argumentKeys[i];
						arguments[i] = Language.GetTranslatedText(key);
					}
					return Language.GetTranslatedText(longDescriptionKey, arguments);
				} else {
					return Language.GetTranslatedText(longDescriptionKey);
				}
			}
		}
		public HelpshiftId helpshiftPublishId { get; private set; }
		public Requirement requirement { get; private set; }
		string[] argumentKeys;
		/// <summary>
		/// Reads the singleton's set on every call, so it reflects Load, Wipe and new unlocks at
		/// once; it relies on the AchievementSystem instance being available.
		/// </summary>
		public bool isUnlocked {
			get {
				return MonoSingleton<AchievementSystem>.instance.unlockedAchievements.Contains(this.id);
			}
		}

		public bool hasProgressBar { get; private set; }

        /// <summary>
        /// Entries without a publish id get an empty holder, so helpshiftPublishId is not null for
        /// them either.
        /// </summary>
        public Achievement(string id, Requirement requirement, params string[] argumentKeys) : this(id, new HelpshiftId(), requirement, argumentKeys) { }

		public Achievement(string id, HelpshiftId helpshiftPublishId, Requirement requirement, params string[] argumentKeys) {
			this.id = id;
			this.helpshiftPublishId = helpshiftPublishId;
			// Keys are built from the upper-cased id; for example, "buy_bike_skin" gives
			// ACHIEVEMENT_BUY_BIKE_SKIN_TITLE.
			this.titleKey = "ACHIEVEMENT_" + id.ToUpper() + "_TITLE";
			this.shortDescriptionKey = "ACHIEVEMENT_" + id.ToUpper() + "_SHORTDESCRIPTION";
			this.longDescriptionKey = "ACHIEVEMENT_" + id.ToUpper() + "_LONGDESCRIPTION";
			this.requirement = requirement;
			// A progress bar applies only to integer targets above 1: a requiredValue of 5 gives
			// true, 1 gives false, and a bool target fails the type test before CompareTo is
			// reached.
			this.hasProgressBar = (requirement.requiredValue is int || requirement.requiredValue is long) && requirement.requiredValue.CompareTo(1) > 0;
			reward = new Rewards.ExperienceReward(1000);
			this.argumentKeys = argumentKeys;
		}

	}

	internal string pathAchievementDataStore;

	/// <summary>
	/// Keyed by achievement id. AddAchievement uses Add, so registering the same id twice throws.
	/// </summary>
	public readonly Dictionary<string, Achievement> allAchievements = new Dictionary<string, Achievement>();
	/// <summary>
	/// FromDictionary replaces this set wholesale, and Achievement.isUnlocked reads it.
	/// </summary>
	HashSet<string> unlockedAchievements = new HashSet<string>();

	/// <summary>
	/// Maps a requirement variable to the still-locked achievements that depend on it; entries are
	/// removed once unlocked, so later changes skip them.
	/// </summary>
	Dictionary<string, List<Achievement>> requirementDependants = new Dictionary<string, List<Achievement>>();

	/// <summary>
	/// Builds the whole catalogue. It must run after Load, because AddAchievement checks the
	/// unlocked set to decide what to subscribe.
	/// </summary>
	void CreateAchievements() {
		Division tutorial = Divisions.tutorial;
		Achievement completeTutorialAchievement = new Achievement(tutorial.id, new Requirement(tutorial.requirementVariable, true, true, Operator.Equals, null));
		// Replaces the default 1000-experience reward for this single entry.
		completeTutorialAchievement.reward = new Rewards.ExperienceReward(200);
		AddAchievement(completeTutorialAchievement);

		// BOSSES
		IEnumerable<BossItem> bossItems = MonoSingleton<MainMenuItemList>.instance.allItems.OfType<BossItem>();
		// Adds one entry per boss item, passing the boss name as a description argument key.
		foreach (BossItem x in bossItems) {
			AddAchievement(new Achievement(x.id, new Requirement(x.completedVariable, true, true, Operator.Equals, null), x.boss.name));
		}

		// CAREER
		// All regular tracks completed
		int numTracks = 0;
		int numProTracks = 0;
		// Pro divisions feed numProTracks and every other division except the tutorial feeds
		// numTracks; for example, regular divisions with 8 and 10 tracks give numTracks 18.
		foreach (Division div in Divisions.instance.divisions) {
			if (div.isProDivision) {
				numProTracks += div.tracks.Count;
			} else if (div != Divisions.tutorial) {
				numTracks += div.tracks.Count;
			}
		}
		AddAchievement(new Achievement("career_tracks_completed", new Requirement("regular_tracks_completed", true, numTracks, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("career_pro_tracks_completed", new Requirement("pro_tracks_completed", true, numProTracks, Operator.GreaterOrEquals, null)));

		// QUICKPLAY
		AddAchievement(new Achievement("time_attack_beat_yourself", HelpshiftId.Create(60), new Requirement("time_attack_beat_yourself", true, true, Operator.Equals, null), "MENU_MAIN_TIMEATTACKCARD_TITLE"));
        AddAchievement(new Achievement("win_leaderboard_race", HelpshiftId.Create(88), new Requirement("win_leaderboard_race", true, 1, Operator.GreaterOrEquals, null)));
        // These entries share one variable with rising thresholds, so they land in the same
        // requirementDependants list and each unlocks on its own once its count is reached.
        AddAchievement(new Achievement("win_5_leaderboard_races", HelpshiftId.Create(89), new Requirement("win_leaderboard_race", true, 5, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("win_25_leaderboard_races", HelpshiftId.Create(90), new Requirement("win_leaderboard_race", true, 25, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("win_100_leaderboard_races", HelpshiftId.Create(91), new Requirement("win_leaderboard_race", true, 100, Operator.GreaterOrEquals, null)));

		// GARAGE
		AddAchievement(new Achievement("buy_riding_gear", new Requirement("rider_skins_purchased", true, 1, Operator.GreaterOrEquals, null)));
		AddAchievement(new Achievement("buy_5_riding_gear", new Requirement("rider_skins_purchased", true, 5, Operator.GreaterOrEquals, null)));
		AddAchievement(new Achievement("buy_bike_skin", new Requirement("bike_skins_purchased", true, 1, Operator.GreaterOrEquals, null)));
		AddAchievement(new Achievement("buy_5_bike_skins", new Requirement("bike_skins_purchased", true, 5, Operator.GreaterOrEquals, null)));
		AddAchievement(new Achievement("fully_upgrade_bike", new Requirement("fully_upgraded_bikes", true, 1, Operator.GreaterOrEquals, null)));
		// The target is the bike count at the moment the catalogue is built.
		AddAchievement(new Achievement("fully_upgrade_all_bikes", new Requirement("fully_upgraded_bikes", true, MonoSingleton<VirtualItemList>.instance.bikes.Count, Operator.GreaterOrEquals, null)));

		// GENERAL
		AddAchievement(new Achievement("complete_everything", new Requirement("complete_everything", true, true, Operator.Equals, null)));
        AddAchievement(new Achievement("three_double_backflips", new Requirement("three_double_backflips", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("front_flip_win", new Requirement("front_flip_win", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("triple_backflip_win", new Requirement("triple_backflip_win", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("quadruple_backflip_win", new Requirement("quadruple_backflip_win", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("five_backflips_win", new Requirement("five_backflips_win", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("crash_win", new Requirement("crash_win", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("crash_twice_win", new Requirement("crash_twice_win", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("finish_line_collision_win", new Requirement("end_gate_collision_win", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("a_hundred_flips", new Requirement("total_backflips", true, 100, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("a_thousand_flips", new Requirement("total_backflips", true, 1000, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("five_second_airtime_win", new Requirement("five_second_airtime", false, true, Operator.Equals, null)));
        AddAchievement(new Achievement("five_consecutive_quickplay_wins_no_restart", HelpshiftId.Create(95), new Requirement("consecutive_quickplay_wins_no_restart", true, 5, Operator.GreaterOrEquals, null), "MENU_MAIN_QUICKPLAYCARD_TITLE"));
		string playservices = "GENERAL_GOOGLE_PLAY";
		// DeviceSpecific gives this entry separate per-device publish ids.
		AddAchievement(new Achievement("get_social", HelpshiftId.DeviceSpecific(96, 120), new Requirement("get_social", true, true, Operator.Equals, null), playservices));
        AddAchievement(new Achievement("unlock_backflips", HelpshiftId.Create(98), new Requirement("hasUnlockedBackflips", true, true, Operator.Equals, null)));
		AddAchievement(new Achievement("share_a_replay", HelpshiftId.Create(99), new Requirement("shared_replays", true, 1, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("share_5_replays", HelpshiftId.Create(100), new Requirement("shared_replays", true, 5, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("share_10_replays", HelpshiftId.Create(101), new Requirement("shared_replays", true, 10, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("watch_5_incentivized_ads", HelpshiftId.Create(102), new Requirement("incentivized_ads_watched", true, 5, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("watch_10_incentivized_ads", HelpshiftId.Create(103), new Requirement("incentivized_ads_watched", true, 10, Operator.GreaterOrEquals, null)));
        AddAchievement(new Achievement("watch_25_incentivized_ads", HelpshiftId.Create(104), new Requirement("incentivized_ads_watched", true, 25, Operator.GreaterOrEquals, null)));

		// JAM
		AddAchievement(new Achievement("win_a_jam_race", new Requirement("jam_races_won", true, 1, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("win_10_jam_races", new Requirement("jam_races_won", true, 10, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("win_100_jam_races", new Requirement("jam_races_won", true, 100, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("win_1000_jam_races", new Requirement("jam_races_won", true, 1000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("1k_jam_attempts", new Requirement("jam_total_attempts", true, 1000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("10k_jam_attempts", new Requirement("jam_total_attempts", true, 10000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("50k_jam_attempts", new Requirement("jam_total_attempts", true, 50000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("100k_jam_attempts", new Requirement("jam_total_attempts", true, 100000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("200k_jam_attempts", new Requirement("jam_total_attempts", true, 200000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("500k_jam_attempts", new Requirement("jam_total_attempts", true, 500000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("1k_jam_attempts_in_one_round", HelpshiftId.Create(105), new Requirement("jam_attempts_in_current_round", true, 1000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("5k_jam_attempts_in_one_round", HelpshiftId.Create(106), new Requirement("jam_attempts_in_current_round", true, 5000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("10k_jam_attempts_in_one_round", HelpshiftId.Create(107), new Requirement("jam_attempts_in_current_round", true, 10000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("1k_jam_attempts_on_one_track", HelpshiftId.Create(108), new Requirement("jam_attempts_on_one_track", true, 1000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("5k_jam_attempts_on_one_track", HelpshiftId.Create(109), new Requirement("jam_attempts_on_one_track", true, 5000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("10k_jam_attempts_on_one_track", HelpshiftId.Create(110), new Requirement("jam_attempts_on_one_track", true, 10000, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("reach_jam_division_5", HelpshiftId.Create(111), new Requirement("jam_has_reached_division_5", true, true, Operator.Equals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("reach_jam_division_1", HelpshiftId.Create(112), new Requirement("jam_has_reached_division_1", true, true, Operator.Equals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("jam_finish_top_10_on_one_track", HelpshiftId.Create(113), new Requirement("jam_finished_top_10_on_one_track", true, true, Operator.Equals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("jam_race_friend", HelpshiftId.Create(114), new Requirement("jam_has_raced_friend", true, true, Operator.Equals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("jam_beat_five_friends", HelpshiftId.Create(115), new Requirement("jam_num_beaten_friends", true, 5, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("jam_beat_one_friend_25_times", new Requirement("jam_has_beaten_one_friend_in_jam_25_times", true, true, Operator.Equals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("win_a_race_in_3_consecutive_jam_rounds", HelpshiftId.Create(116), new Requirement("jam_consecutive_round_wins", true, 3, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("win_a_race_in_10_consecutive_jam_rounds", HelpshiftId.Create(117), new Requirement("jam_consecutive_round_wins", true, 10, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("win_a_race_in_50_consecutive_jam_rounds", HelpshiftId.Create(118), new Requirement("jam_consecutive_round_wins", true, 50, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("win_a_race_in_100_consecutive_jam_rounds", HelpshiftId.Create(119), new Requirement("jam_consecutive_round_wins", true, 100, Operator.GreaterOrEquals, null), "GENERAL_JAM"));
		AddAchievement(new Achievement("finish_top_10_with_less_than_100_attempts", new Requirement("jam_finished_top_10_percent_with_less_than_100_attempts", true, true, Operator.Equals, null), "GENERAL_JAM"));

		// ALL
		AddAchievement(new Achievement("reach_level_40", new Requirement("reach_level_40", true, true, Operator.Equals, null), "GENERAL_CAREER", "MENU_MAIN_QUICKPLAYCARD_TITLE", "GENERAL_JAM"));

	}

	/// <summary>
	/// Adds the entry to the catalogue and, unless it is already unlocked, subscribes
	/// OnVariableChanged to its requirement variable and files it under that variable.
	/// </summary>
	void AddAchievement(Achievement achievement) {
		allAchievements.Add(achievement.id, achievement);
		// Already-unlocked entries stay in allAchievements for display but are not tracked, so no
		// listener is requested for them.
		if (unlockedAchievements.Contains(achievement.id)) {
			return;
		} else {
			string variable = achievement.requirement.variable;

			// Entries with a null or empty variable are still catalogued but can never be unlocked
			// through variable changes.
			if (!string.IsNullOrEmpty(variable)) {
				// AddListener is called for every tracked achievement, including repeated calls
				// for a variable shared by several entries.
				MonoSingleton<TurboVariables>.instance.AddListener(variable, OnVariableChanged);
				List<Achievement> unlocksForVar;
				if (!requirementDependants.TryGetValue(variable, out unlocksForVar)) {
					unlocksForVar = new List<Achievement>();
					requirementDependants[variable] = unlocksForVar;
				}
				unlocksForVar.Add(achievement);
			}
		}
	}

	/// <summary>
	/// Receives the changed variable's name, re-checks each still-locked dependant's requirement,
	/// and unlocks those that are now fulfilled.
	/// </summary>
	void OnVariableChanged(string variable) {
		if (!requirementDependants.ContainsKey(variable)) {
			return;
		}
		List<Achievement> dependants = requirementDependants[variable];
		for (int i=0; i<dependants.Count; i++) {
			Achievement achievement = dependants[i];
			if (unlockedAchievements.Contains(achievement.id)) {
				continue;
			}else {
				Requirement requirement = achievement.requirement;
				if (requirement.isFulfilled) {
					// A notification is shown only when an AchievementNotification instance
					// already exists; otherwise the unlock is silent.
					bool showNotification = MonoSingleton<AchievementNotification>.hasInstance;
					UnlockAchievement(achievement, showNotification);
					// we can remove the dependant, since it has already been unlocked
					dependants.Remove(achievement);
					// Removing an item shifts the later items down by one, so the index steps back
					// to avoid skipping one; for example, after removing index 2 of 4, the old
					// index 3 becomes index 2.
					i--;
				}
			}
		}
	}

	/// <summary>
	/// Unlocks the achievement and shows an unlock animation.
	/// </summary>
	public void UnlockAchievement(string id) {
		// The indexer throws for an unknown id. Because display defaults to true,
		// AchievementNotification.instance.Show is called.
		Achievement achievement = allAchievements[id];
		UnlockAchievement(achievement);
	}

	/// <summary>
	/// Unlocks the achievement.
	/// </summary>
	void UnlockAchievement(Achievement achievement, bool display = true) {
		// Repeated unlocks return here, so the reward is granted at most once per id while it
		// stays in the unlocked set.
		if (unlockedAchievements.Contains(achievement.id)) {
			return;
		}
		achievement.reward.OnReward("Unlocked achievement " + achievement.id, true);

		if (display) {
			MonoSingleton<AchievementNotification>.instance.Show(achievement);
		}
		unlockedAchievements.Add(achievement.id);
		// This only marks the state dirty; callers such as FullUnlockCheck persist it through
		// SaveIfDirty.
		isDirty = true;
	}

	// Refreshes the tracked progress, then unlocks every achievement whose requirement
	// is already fulfilled without showing a notification, and saves the result
	public void FullUnlockCheck() {
		GameAchievements.UpdateCompletedRegularTracks();
		GameAchievements.UpdateCompletedProTracks();
		GameAchievements.UpdatePurchasedRiderSkins();
		GameAchievements.UpdateBikeUpgrades();
		GameAchievements.UpdatePurchasedBikeSkins();
		GameAchievements.UpdateMenuItemProgress();

		// Replays boss and division completions so the variables derived from them are current
		// before the check below.
		foreach (BossItem boss in MonoSingleton<GameProgress>.instance.completedBosses) {
			GameAchievements.BossTrackFinished(boss);
		}
		foreach (DivisionItem career in MonoSingleton<GameProgress>.instance.completedDivisions) {
			GameAchievements.CareerDivisionFinished(career);
		}

		// Already-unlocked entries also pass through this loop, and UnlockAchievement returns
		// early for them.
		foreach (KeyValuePair<string, Achievement> pair in allAchievements) {
			Achievement achievement = pair.Value;
			Requirement requirement = achievement.requirement;
			if (achievement.requirement.isFulfilled) {
				UnlockAchievement(achievement, false);
				// Drops the entry from its variable's list so that OnVariableChanged stops
				// re-checking it.
				if (requirementDependants.ContainsKey(requirement.variable)) {
					requirementDependants[requirement.variable].Remove(achievement);
				}
			}
		}
		SaveIfDirty();
	}

	/// <summary>
	/// UnlockAchievement sets this, and only a successful Save clears it.
	/// </summary>
	public bool isDirty { get; set; }

	/// <summary>
	/// Returns whether a save was attempted, not whether it succeeded; a failed Save leaves isDirty
	/// true, so a later call tries again.
	/// </summary>
	public bool SaveIfDirty() {
		bool dirty = isDirty;
		if (dirty) {
			Save();
		}
		return dirty;
	}

	/// <summary>
	/// Load sets this when reading or parsing the saved file throws; the unlocked set then keeps
	/// what it held before.
	/// </summary>
	public bool didLoadFail { get; set; }

	#region SYNCHRONIZER

	public string identifier { get { return "achievement system"; } }
	public bool isPublic { get { return false; } }
	/// <summary>
	/// Saved together with the unlocked set, and set by Save whenever an upload is requested.
	/// </summary>
	public bool needsUpload { get; set; }

	public string pathProgressDirectory { get; private set; }

	public string pathProgressFile { get; private set; }

	/// <summary>
	/// The order matters: the paths are set before Load, Load runs before CreateAchievements so
	/// already-unlocked entries are not subscribed, FullUnlockCheck needs the built catalogue, and
	/// registration with the synchronizer comes last.
	/// </summary>
	protected override void Init() {
		base.Init();
		pathAchievementDataStore = Paths.AppContentDataPath;
		pathProgressDirectory = Path.Combine(Paths.DocumentsPath, "Progress");
		pathProgressFile = Path.Combine(pathProgressDirectory, "achievements.ms");
		DontDestroyOnLoad(gameObject);
		Load();
		CreateAchievements();

		FullUnlockCheck();

		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);
	}

	public void Load() {
		// A missing file leaves the set empty and didLoadFail false, the same as on a first run.
		if (ZipUtil.FileExists(pathProgressFile)) {
			try {
				Dictionary<string, object> dict = ZipUtil.LoadJSONEncrypted(pathProgressFile);
				FromDictionary(dict);
			} catch (Exception e) {
				UnityEngine.Debug.LogException(e);
				didLoadFail = true;
			}
		}
	}

	/// <summary>
	/// Turns the set into a list and adds needsUpload; FromDictionary reads back the same two keys.
	/// </summary>
	public Dictionary<string, object> AsDictionary() {
		return new Dictionary<string, object> {
			{ "unlockedAchievements", unlockedAchievements.ToList() },
			{ "needsUpload", needsUpload }
		};
	}

	public void FromDictionary(Dictionary<string, object> dict) {
		if(dict.ContainsKey("unlockedAchievements")) {
			// Expects the list as a List<object> of strings; any other shape throws an
			// InvalidCastException, which Load catches and logs.
			List<object> unlocked = (List<object>)dict["unlockedAchievements"];
			unlockedAchievements = new HashSet<string>(unlocked.ConvertAll(x => (string)x));
			// needsUpload is read only when the list is present; without the list the set is reset
			// and needsUpload keeps its current value.
			if (dict.ContainsKey("needsUpload")) {
				needsUpload = (bool)dict["needsUpload"];
			}
		}else {
			unlockedAchievements = new HashSet<string>();
		}
	}

	/// <summary>
	/// upload defaults to true, so every save also flags the data for upload unless the caller
	/// passes false.
	/// </summary>
	public void Save(bool upload = true) {
		if (upload) {
			// Set before serialising so that the flag itself is written into the file.
			needsUpload = true;
		}
		try {
			// Creates the Progress folder if it is missing; any failure is logged and leaves
			// isDirty set.
			Directory.CreateDirectory(pathProgressDirectory);
			Dictionary<string, object> dict = AsDictionary();
			ZipUtil.SaveJSONEncrypted(dict, pathProgressFile);
			isDirty = false;
		} catch (Exception ex) {
			UnityEngine.Debug.LogException(ex);
		}
	}

	/// <summary>
	/// Deletes the saved file and empties the in-memory set; isDirty is not touched.
	/// </summary>
	public void Wipe() {
		Paths.DeleteSafely(pathProgressFile);
		unlockedAchievements.Clear();
	}

	#endregion SYNCHRONIZER
}
