/*
 * Keeps the local player's public profile: identity, PvP counters, the skin chosen for each bike
 * and rider, and the selected bike. It is persisted as an encrypted JSON file and registered with
 * the Synchronizer. GetMe lazily builds the single shared instance, sets a translated default
 * name, runs Load and only then registers it. Load reads the file through FromDictionary, fills
 * missing skin choices with each item's default, resolves the selected bike against the item list
 * and copies its data into playerInfo. AsDictionary and FromDictionary mirror each other's keys,
 * and Save writes AsDictionary's output to saveFilePath.
 */
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using Drasania.Net.OM;

#pragma warning disable 618
public class PublicProfile : Profile, Synchronizable
{
	/// <summary>
	/// Because pvpStats is a field, calling CompleteChallenge through it updates the profile in
	/// place; a copy taken into a local variable would not.
	/// </summary>
	public struct PvPStats
	{
		public int challengesCreated;
		public int challengesAccepted;
		public int challengesCompleted;
		public int challengesWon;
		public int challengesLost;
		public int winStreak;
		public int losingStreak;
		public int randomMatchesCreated;
		public int randomMatchesAccepted;

		/// <summary>
		/// A null result only counts a completion and leaves both streaks alone; a win or loss
		/// bumps its total and streak and zeroes the other streak, e.g. winStreak 3 then a loss
		/// gives winStreak 0 and losingStreak 1.
		/// </summary>
		public void CompleteChallenge(bool? won)
		{
			challengesCompleted += 1;

			if (won != null)
			{
				if ((bool)won)
				{
					challengesWon += 1;
					winStreak += 1;
					losingStreak = 0;
				}
				else
				{
					challengesLost += 1;
					winStreak = 0;
					losingStreak += 1;
				}
			}
		}
	}

	public int following;
	public int followers;

	/// <summary>
	/// Map from bike or rider id to the chosen skin id; Load adds a default entry for every listed
	/// item that lacks one.
	/// </summary>
	public Dictionary<string, string> equippedBikeSkins = new Dictionary<string, string>();
	public Dictionary<string, string> equippedRiderSkins = new Dictionary<string, string>();

	public PvPStats pvpStats = new PvPStats();

	public PublicProfile()
	{
		gameVersion = previousGameVersion = Game.version;
	}

	/// <summary>
	/// bikeId and bikeNumber are not written by AsDictionary; FromDictionary rebuilds them from the
	/// stored bike's id, and CopyBikeInformation sets them from the chosen bike.
	/// </summary>
	public int bikeNumber { get; private set; }
	public string bikeId { get; private set; }
	public string gameVersion { get; private set; }
	public string previousGameVersion { get; private set; }
	public int betaNumber { get; private set; }

	/// <summary>
	/// Returns true when either the remembered choice for this bike or the skin on the selected
	/// bike changed. A bike with no entry reads as null, so a non-null skin id counts as a change.
	/// The selected bike's skinId is touched only when this bike is the one in playerInfo, which
	/// must be set.
	/// </summary>
	public bool EquipBikeSkin(VirtualItems.VirtualBikeItem bike, VirtualItems.VirtualBikeCustomizeItem skin)
	{
		bool somethingChanged = false;

		string oldSkinId;
		equippedBikeSkins.TryGetValue(bike.id, out oldSkinId);

		if (oldSkinId != skin.id)
		{
			equippedBikeSkins[bike.id] = skin.id;
			somethingChanged = true;
		}

		if (playerInfo.bike.id == bike.id && playerInfo.bike.skinId != skin.id)
		{
			playerInfo.bike.skinId = skin.id;
			somethingChanged = true;
		}

		return somethingChanged;
	}

	public bool EquipRiderSkin(VirtualItems.VirtualRiderItem rider, VirtualItems.VirtualRiderCustomizeItem skin)
	{
		bool somethingChanged = false;

		string oldSkinId;
		equippedRiderSkins.TryGetValue(rider.id, out oldSkinId);

		if (oldSkinId != skin.id)
		{
			equippedRiderSkins[rider.id] = skin.id;
			somethingChanged = true;
		}

		if (playerInfo.rider.id == rider.id && playerInfo.rider.skinId != skin.id)
		{
			playerInfo.rider.skinId = skin.id;
			somethingChanged = true;
		}

		return somethingChanged;
	}

	/// <summary>
	/// Resolves the stored id among the bike's own customizables; an unknown, null or absent id
	/// falls back to the bike's default.
	/// </summary>
	public VirtualItems.VirtualBikeCustomizeItem GetEquippedBikeSkin(VirtualItems.VirtualBikeItem bike)
	{
		string skinId;
		VirtualItems.VirtualBikeCustomizeItem skin = null;

		if (equippedBikeSkins.TryGetValue(bike.id, out skinId) && skinId != null)
		{
			skin = bike.customizables.Find((s) => s.id == skinId);
		}

		skin = skin ?? bike.defaultCustomizable;

		return skin;
	}

	/// <summary>
	/// Unlike the bike version, looks the id up in the global item list; an id naming another item
	/// type casts to null and also falls back to the default.
	/// </summary>
	public VirtualItems.VirtualRiderCustomizeItem GetEquippedRiderSkin(VirtualItems.VirtualRiderItem rider)
	{
		VirtualItems.VirtualRiderCustomizeItem skin = null;
		string skinId;

		if (equippedRiderSkins.TryGetValue(rider.id, out skinId) && skinId != null)
		{
			skin = MonoSingleton<VirtualItemList>.instance.GetItem(skinId) as VirtualItems.VirtualRiderCustomizeItem;
		}

		skin = skin ?? rider.defaultCustomizable;

		return skin;
	}

	/// <summary>
	/// True when the skin is chosen for any bike, not just one.
	/// </summary>
	public bool IsBikeSkinEquipped(VirtualItems.VirtualBikeCustomizeItem skin)
	{
		foreach (string id in equippedBikeSkins.Values)
		{
			if (skin.id == id)
				return true;
		}

		return false;
	}

	public bool IsBikeSkinEquipped(VirtualItems.VirtualBikeItem bike, VirtualItems.VirtualBikeCustomizeItem skin)
	{
		string id;
		return equippedBikeSkins.TryGetValue(bike.id, out id) && id == skin.id;
	}

	public bool IsRiderSkinEquipped(VirtualItems.VirtualRiderItem rider, VirtualItems.VirtualRiderCustomizeItem skin)
	{
		string id;
		return equippedRiderSkins.TryGetValue(rider.id, out id) && id == skin.id;
	}

	private static PublicProfile myself = null;

	/// <summary>
	/// Computed once and then cached; the protected setter lets a subclass redirect it.
	/// </summary>
	public static string saveDirectoryPath
	{
		get
		{
			if (m_saveDirectoryPath == null)
			{
				m_saveDirectoryPath = Path.Combine(Paths.DocumentsPath, "Progress");
			}
			return m_saveDirectoryPath;
		}
		protected set
		{
			m_saveDirectoryPath = value;
		}
	}

	private static string m_saveDirectoryPath = null;

	/// <summary>
	/// Caches its own value, so changing the directory after this has been read does not move the
	/// file.
	/// </summary>
	public static string saveFilePath
	{
		get
		{
			if (m_saveFilePath == null)
			{
				m_saveFilePath = Path.Combine(saveDirectoryPath, "public-profile.ms");
			}
			return m_saveFilePath;
		}
		protected set
		{
			m_saveFilePath = value;
		}
	}

	private static string m_saveFilePath = null;

	/// <summary>
	/// The default name is set before Load so that FromDictionary's "?? name" keeps it when the
	/// file stores no name; registration happens only after loading.
	/// </summary>
	public static PublicProfile GetMe()
	{
		if (myself == null)
		{
			myself = new PublicProfile();
			myself.name = Language.GetTranslatedText("GENERAL_PLAYER_DEFAULT_NAME");
			myself.Load();
			MonoSingleton<Synchronizer>.instance.AddSynchronizeable(myself);
		}

		return myself;
	}

	public Profile ToProfile()
	{
		return new Profile(this);
	}

	/// <summary>
	/// A null user is ignored; missing credentials set the matching id and handle to null rather
	/// than keeping old values.
	/// </summary>
	public void CopyFromUser(Drasania.Net.User user)
	{
		if (user == null)
		{
			return;
		}

		FacebookCredentials facebookCredentials = user.GetCredentials<FacebookCredentials>();
		TwitterCredentials twitterCredentials = user.GetCredentials<TwitterCredentials>();

		userId = user.userId;
		name = user.username;
		facebookId = facebookCredentials == null ? null : facebookCredentials.facebookId;
		twitterId = twitterCredentials == null ? null : twitterCredentials.twitterId;
		twitterHandle = twitterCredentials == null ? null : twitterCredentials.twitterHandle;
	}

	/// <summary>
	/// Rebuilds the shown bike and its stats from the catalogue item, wearing the skin
	/// GetEquippedBikeSkin resolves; the bike's id is saved and guides Load's choice next time.
	/// </summary>
	public void CopyBikeInformation(VirtualItems.VirtualBikeItem bike)
	{
		VirtualItems.VirtualBikeCustomizeItem skin = GetEquippedBikeSkin(bike);

		playerInfo.bike = PlayerInformation.Bike.FromVirtualBike(bike, skin);
		playerInfo.bikeStats = PlayerInformation.BikeStats.FromVirtualBike(bike);
		bikeNumber = bike.number;
		bikeId = bike.id;
	}

	public void CopyRiderInformation(VirtualItems.VirtualRiderItem rider)
	{
		VirtualItems.VirtualRiderCustomizeItem skin = GetEquippedRiderSkin(rider);

		playerInfo.rider = PlayerInformation.Rider.FromVirtualRider(rider, skin);
	}

	/// <summary>
	/// Example: stored "1.2" with Game.version "1.3" moves "1.2" into previousGameVersion and saves
	/// with upload; an unchanged version writes nothing.
	/// </summary>
	public void UpdateGameVersion()
	{
		bool dirty = false;

		if (gameVersion != Game.version)
		{
			previousGameVersion = gameVersion;
			gameVersion = Game.version;
			dirty = true;
		}

		if (dirty)
		{
			Save(true);
		}
	}

	#region Serialization
	/// <summary>
	/// A read or parse failure is logged and sets didLoadFail, and loading continues with the
	/// profile's current state, so the defaulting steps below still run.
	/// </summary>
	private void Load()
	{
		try
		{
			string filePath = saveFilePath;
			if (ZipUtil.FileExists(filePath))
			{
				Dictionary<string, object> dict = ZipUtil.LoadJSONEncrypted(filePath);
				FromDictionary(dict);
			}
		}
		catch (System.Exception e)
		{
			UnityEngine.Debug.LogException(e);
			didLoadFail = true;
		}

		// Runs after reading so a profile without a userId shows the translated default name even
		// when the file stored another.
		TranslateName();

		var items = MonoSingleton<VirtualItemList>.instance;
		List<VirtualItems.VirtualBikeItem> virtualBikes = items.bikes;
		List<VirtualItems.VirtualRiderItem> virtualRiders = items.riders;

		// Just set references to the first available customizables if there isn't a reference yet.
		for (int i = 0; i < virtualBikes.Count; i++)
		{
			var bike = virtualBikes[i];
			string skinId;
			if (!equippedBikeSkins.TryGetValue(bike.id, out skinId) || string.IsNullOrEmpty(skinId))
			{
				equippedBikeSkins[bike.id] = bike.defaultCustomizable.id;
			}
		}
		for (int i = 0; i < virtualRiders.Count; i++)
		{
			var rider = virtualRiders[i];
			string skinId;
			if (!equippedRiderSkins.TryGetValue(rider.id, out skinId) || string.IsNullOrEmpty(skinId))
			{
				equippedRiderSkins[rider.id] = rider.defaultCustomizable.id;
			}
		}

		// Make sure the bike we chose exists.
		VirtualItems.VirtualBikeItem virtualBike = items.GetItem(bikeId) as VirtualItems.VirtualBikeItem;
		// A missing or unknown bikeId falls back to position bikeNumber - 1, clamped into the
		// list: a fresh profile's bikeNumber 0 gives index 0, and bikeNumber 5 with three bikes
		// gives index 2. The bike list must be non-empty.
		if (virtualBike == null)
		{
			int index = UnityEngine.Mathf.Clamp(bikeNumber - 1, 0, virtualBikes.Count - 1);
			virtualBike = virtualBikes[index];
		}

		// Bike and stats are always re-derived from the catalogue, so any stored bikeStats are
		// replaced by current values.
		CopyBikeInformation(virtualBike);

		playerInfo.RepairMissingData();
	}

	/// <summary>
	/// Only affects profiles without a userId; profiles that have one keep their name.
	/// </summary>
	public void TranslateName()
	{
		if (userId == null)
		{
			name = Language.GetTranslatedText("GENERAL_PLAYER_DEFAULT_NAME");
		}
	}

	#region SAVE

	#region Synchronizable

	public string identifier
	{
		get
		{
			return "public-profile";
		}
	}

	/// <summary>
	/// needsUpload is set by Save(true) and is written to and read from the file, so a pending
	/// upload persists across loads.
	/// </summary>
	public bool needsUpload { get; set; }
	public bool didLoadFail { get; set; }

	public bool isPublic
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Region is written only alongside a nation. levelProgress is written but FromDictionary does
	/// not read it back. Skin maps are copied into object-valued dictionaries for serialization.
	/// </summary>
	public Dictionary<string, object> AsDictionary()
	{
		var dictionary = new Dictionary<string, object>();
		dictionary["userId"] = userId;
		dictionary["name"] = name;

		if (nation != null)
		{
			dictionary["nation"] = nation.id;
			if (region != null)
				dictionary["region"] = region.id;
		}

		dictionary["following"] = following;
		dictionary["followers"] = followers;

		dictionary["twitterId"] = twitterId;
		dictionary["twitterHandle"] = twitterHandle;
		dictionary["facebookId"] = facebookId;
		dictionary["division"] = division;

		var bikeDict = ObjectMapper.MapToDictionary(bike);
		dictionary["bike"] = bikeDict;

		var bikeStatsDict = ObjectMapper.MapToDictionary(bikeStats);
		dictionary["bikeStats"] = bikeStatsDict;

		var riderDict = ObjectMapper.MapToDictionary(rider);
		dictionary["rider"] = riderDict;

		var pvpStatsDict = new Dictionary<string, object>();
		pvpStatsDict["challengesCreated"] = pvpStats.challengesCreated;
		pvpStatsDict["challengesAccepted"] = pvpStats.challengesAccepted;
		pvpStatsDict["challengesCompleted"] = pvpStats.challengesCompleted;
		pvpStatsDict["challengesWon"] = pvpStats.challengesWon;
		pvpStatsDict["challengesLost"] = pvpStats.challengesLost;
		pvpStatsDict["winStreak"] = pvpStats.winStreak;
		pvpStatsDict["losingStreak"] = pvpStats.losingStreak;
		pvpStatsDict["randomMatchesCreated"] = pvpStats.randomMatchesCreated;
		pvpStatsDict["randomMatchesAccepted"] = pvpStats.randomMatchesAccepted;

		dictionary["pvpStats"] = pvpStatsDict;
		dictionary["profile level"] = level;
		dictionary["profile paragon"] = paragon;
		dictionary["profile levelProgress"] = levelProgress;
		dictionary["profile experience"] = experience;
		dictionary["game version"] = gameVersion;
		dictionary["previous game version"] = previousGameVersion;
		dictionary["beta number"] = betaNumber;
		dictionary["needsUpload"] = needsUpload;

		var equippedBikeSkinsInfo = new Dictionary<string, object>();
		var equippedRiderSkinsInfo = new Dictionary<string, object>();
		foreach (KeyValuePair<string, string> pair in equippedBikeSkins)
		{
			equippedBikeSkinsInfo[pair.Key] = pair.Value;
		}

		foreach (KeyValuePair<string, string> pair in equippedRiderSkins)
		{
			equippedRiderSkinsInfo[pair.Key] = pair.Value;
		}
		dictionary["equippedBikeSkins"] = equippedBikeSkinsInfo;
		dictionary["equippedRiderSkins"] = equippedRiderSkinsInfo;

		return dictionary;
	}

	/// <summary>
	/// Reads the keys AsDictionary writes with direct casts; the progress, version and beta keys
	/// use WithDefault fallbacks (level 1, paragon and experience 0, versions "unknown"). Region is
	/// looked up only when the stored nation resolves.
	/// </summary>
	public void FromDictionary(Dictionary<string, object> dictionary)
	{
		var info = new MutableDictionary(dictionary);

		userId = (string)info["userId"];
		name = ((string)info["name"]) ?? name;
		nation = Nation.GetNation((string)info["nation"]);
		if (nation != null)
		{
			region = nation.GetRegion((string)info["region"]);
		}

		following = (int)info["following"];
		followers = (int)info["followers"];

		twitterId = (string)info["twitterId"];
		twitterHandle = (string)info["twitterHandle"];
		facebookId = (string)info["facebookId"];
		division = (int)info["division"];

		if (dictionary.ContainsKey("bike"))
		{
			var bikeDict = dictionary["bike"] as Dictionary<string, object>;
			// A bike entry without an id is skipped, keeping the current bike, bikeId and
			// bikeNumber.
			if (bikeDict.ContainsKey("id"))
			{
				playerInfo.bike = ObjectMapper.MapFromDictionary<PlayerInformation.Bike>(bikeDict);
				bikeId = playerInfo.bike.id;
				bikeNumber = VirtualItems.VirtualBikeItem.BikeIdToNumber(bikeId);
			}
		}

		if (dictionary.ContainsKey("bikeStats"))
		{
			var statsDict = dictionary["bikeStats"] as Dictionary<string, object>;
			playerInfo.bikeStats = ObjectMapper.MapFromDictionary<PlayerInformation.BikeStats>(statsDict);
		}

		if (dictionary.ContainsKey("rider"))
		{
			var riderDict = dictionary["rider"] as Dictionary<string, object>;
			playerInfo.rider = ObjectMapper.MapFromDictionary<PlayerInformation.Rider>(riderDict);
		}

		var pvpStatsDict = (MutableDictionary)info["pvpStats"];
		pvpStats.challengesCreated = (int)pvpStatsDict["challengesCreated"];
		pvpStats.challengesAccepted = (int)pvpStatsDict["challengesAccepted"];
		pvpStats.challengesCompleted = (int)pvpStatsDict["challengesCompleted"];
		pvpStats.challengesWon = (int)pvpStatsDict["challengesWon"];
		pvpStats.challengesLost = (int)pvpStatsDict["challengesLost"];
		pvpStats.winStreak = (int)pvpStatsDict["winStreak"];
		pvpStats.losingStreak = (int)pvpStatsDict["losingStreak"];
		pvpStats.randomMatchesCreated = (int)pvpStatsDict["randomMatchesCreated"];
		pvpStats.randomMatchesAccepted = (int)pvpStatsDict["randomMatchesAccepted"];

		level = info["profile level"].WithDefault(1);

		paragon = info["profile paragon"].WithDefault(0);

		experience = info["profile experience"].WithDefault(0);

		gameVersion = info["game version"].WithDefault("unknown");
		previousGameVersion = info["previous game version"].WithDefault("unknown");
		betaNumber = info["beta number"].WithDefault(0);
		needsUpload = (bool)info["needsUpload"];

		var equippedBikeSkinsInfo = (MutableDictionary)info["equippedBikeSkins"];
		var equippedRiderSkinsInfo = (MutableDictionary)info["equippedRiderSkins"];

		// Stored skins are merged into the existing maps, so entries absent from the file are kept
		// rather than cleared.
		if(equippedBikeSkinsInfo != null)
		{
			foreach (KeyValuePair<string, object> pair in equippedBikeSkinsInfo.hashtable)
			{
				equippedBikeSkins[pair.Key] = pair.Value as string;
			}
		}

		if (equippedRiderSkinsInfo != null)
		{
			foreach (KeyValuePair<string, object> pair in equippedRiderSkinsInfo.hashtable)
			{
				equippedRiderSkins[pair.Key] = pair.Value as string;
			}
		}

		playerInfo.RepairMissingData();
	}

	/// <summary>
	/// Passing false leaves needsUpload as it is rather than clearing it.
	/// </summary>
	public void Save(bool upload = true)
	{
		if (upload)
		{
			needsUpload = true;
		}
		ZipUtil.SaveJSONEncrypted(AsDictionary(), saveFilePath);
	}

	/// <summary>
	/// Only the shared instance is wiped: it is unregistered, forgotten and its file deleted, so
	/// the next GetMe builds a fresh profile. Other instances are left untouched.
	/// </summary>
	public void Wipe()
	{
		if (this == myself)
		{
			MonoSingleton<Synchronizer>.instance.RemoveSynchronizeable(myself);
			myself = null;
			Paths.DeleteSafely(saveFilePath);
		}
	}

	#endregion
	#endregion
	#endregion
}
