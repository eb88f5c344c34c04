/*
 * Init builds the save paths, loads the file, stamps the first install date on a first run and
 * registers the profile with the Synchronizer. Update adds each frame's real time to the play
 * total and to the current mode's total. The seen and jam-round methods set isDirty when they
 * change something; the plain date and flag setters do not. Save writes the AsDictionary snapshot
 * encrypted to disk, and FromDictionary is its inverse, falling back to defaults for missing or
 * unreadable values, which Load and Wipe also rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// The player's own bookkeeping that no other player sees: which hints and celebrations were
/// seen, install and purchase dates, "no thanks" times of the premium offers, jam attempts not yet
/// uploaded, and the time spent per game mode. Saved to Progress/private-profile.ms and
/// synchronized with the account like the other save files (not public).
/// </summary>
public class PrivateProfile : MonoSingleton<PrivateProfile>, Synchronizable
{
	private string saveDirectoryPath;
	private string saveFilePath;

	/// <summary>
	/// How many times each id was seen; ids never seen are absent.
	/// </summary>
	private Dictionary<string, long> seenCounts = new Dictionary<string, long>();

	/// <summary>
	/// Local time (server clock) of the first start.
	/// </summary>
	public DateTime firstInstallDate { get; private set; }
	public DateTime lastPurchaseDate { get; set; }
	public DateTime premiumNoThanksMain { get; set; }
	public DateTime premiumNoThanksJam { get; set; }
	public bool hasChosenAvatar { get; set; }

	public Attempts jamAttempts { get; private set; }
	public long totalJamAttempts { get; set; }
	public long numPlayedJamRounds { get; private set; }
	/// <summary>
	/// -1 means no round has been counted yet, so the first round numbered 0 or above is counted.
	/// </summary>
	private long lastPlayedJamRound = -1;

	/// <summary>
	/// Times are summed as seconds in doubles, exposed as TimeSpans and saved as raw numbers.
	/// </summary>
	private double playSeconds;
	private double careerSeconds;
	private double jamSeconds;
	private double premiumTracksSeconds;
	private double quickplaySeconds;
	private double timeAttackSeconds;

	public TimeSpan totalPlayTime { get { return TimeSpan.FromSeconds(playSeconds); } }
	public TimeSpan totalTimeSpentInCareer { get { return TimeSpan.FromSeconds(careerSeconds); } }
	public TimeSpan totalTimeSpentInJam { get { return TimeSpan.FromSeconds(jamSeconds); } }
	public TimeSpan totalTimeSpentInPremiumTracks { get { return TimeSpan.FromSeconds(premiumTracksSeconds); } }
	public TimeSpan totalTimeSpentInQuickplay { get { return TimeSpan.FromSeconds(quickplaySeconds); } }
	public TimeSpan totalTimeSpentInTimeAttack { get { return TimeSpan.FromSeconds(timeAttackSeconds); } }

	/// <summary>
	/// Set by changes that have not been saved yet; Save clears it.
	/// </summary>
	public bool isDirty { get; set; }

	protected override void Init()
	{
		saveDirectoryPath = Path.Combine(Paths.DocumentsPath, "Progress");
		saveFilePath = Path.Combine(saveDirectoryPath, "private-profile.ms");
		jamAttempts = new Attempts();

		Load();
		// The date is still MinValue when there is no file, no stored date, an out-of-range one,
		// or a failed load, so this marks a first run.
		if (firstInstallDate == DateTime.MinValue)
		{
			firstInstallDate = TimeUtil.serverLocalTimeIfAvailable;
			// Written at once, without marking it for upload.
			Save(false);
		}

		DontDestroyOnLoad(gameObject);
		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);
	}

	/// <summary>
	/// Play time counts real time, paused or not; mode time only while a race is not paused.
	/// </summary>
	private void Update()
	{
		// Unscaled time keeps counting when the time scale is changed or set to zero.
		float seconds = Time.unscaledDeltaTime;
		playSeconds += seconds;

		// Before the game system exists, only the total play time grows.
		if (!MonoSingleton<GameSystem>.hasInstance)
		{
			return;
		}
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		if (gameSystem.isPaused)
		{
			return;
		}
		// Modes not listed here add only to the total play time.
		switch (gameSystem.gameMode)
		{
		case GameSystem.GameMode.Career:
		case GameSystem.GameMode.Mission:
			careerSeconds += seconds;
			break;
		case GameSystem.GameMode.Jam:
		case GameSystem.GameMode.GumblerJam:
			jamSeconds += seconds;
			break;
		case GameSystem.GameMode.Quickplay:
			quickplaySeconds += seconds;
			break;
		case GameSystem.GameMode.ReplayAttack:
			// Replay attack time is split by track, with premium tracks and all others counted
			// separately.
			TrackDescriptor track = gameSystem.currentTrackDescriptor;
			if (track != null && track.isPremiumTrack)
			{
				premiumTracksSeconds += seconds;
			}
			else
			{
				timeAttackSeconds += seconds;
			}
			break;
		}
	}

	private void OnApplicationPause(bool pause)
	{
		if (pause)
		{
			// Saves when the app goes to the background, without marking an upload; resuming saves
			// nothing.
			Save(false);
		}
	}

	public TimeSpan GetTimeSinceFirstInstall()
	{
		return TimeUtil.serverLocalTimeIfAvailable - firstInstallDate;
	}

	public bool HasSeen(string id)
	{
		return GetSeenCount(id) > 0;
	}

	public bool HasSeenNumberOfTimes(string id, int times)
	{
		// A times of 0 or less is always met, even for an id never seen.
		return GetSeenCount(id) >= times;
	}

	public void SetHasSeen(string id, bool seen)
	{
		if (seen)
		{
			// Marking as seen keeps an existing higher count, so a count of 3 stays 3.
			if (GetSeenCount(id) == 0)
			{
				seenCounts[id] = 1;
				isDirty = true;
			}
		}
		else if (seenCounts.Remove(id))
		{
			// Only an id that was present makes the profile dirty.
			isDirty = true;
		}
	}

	/// <summary>
	/// Counts one more sighting, up to max (a hint shown max times stays hidden).
	/// </summary>
	public void IncrementHasSeen(string id, int max)
	{
		long count = GetSeenCount(id);
		// With max 3 the count goes 0, 1, 2, 3 and then stays at 3.
		if (count < max)
		{
			seenCounts[id] = count + 1;
			isDirty = true;
		}
	}

	private long GetSeenCount(string id)
	{
		long count;
		// A null id counts as never seen instead of reaching the dictionary lookup.
		return id != null && seenCounts.TryGetValue(id, out count) ? count : 0;
	}

	/// <summary>
	/// Counts each jam round once, the first time a race of it is played.
	/// </summary>
	public void UpdateLastPlayedJamRound(JamRound round)
	{
		// Only the last round is remembered, so playing rounds 5, 6 and 5 counts three rounds,
		// while 5 and 5 counts one.
		if (round == null || round.roundNumber == lastPlayedJamRound)
		{
			return;
		}
		lastPlayedJamRound = round.roundNumber;
		numPlayedJamRounds++;
		isDirty = true;
	}

	#region Synchronizable

	public string identifier
	{
		get { return "private-profile"; }
	}

	public bool needsUpload { get; set; }
	public bool didLoadFail { get; set; }

	public bool isPublic
	{
		get { return false; }
	}

	public Dictionary<string, object> AsDictionary()
	{
		var dictionary = new Dictionary<string, object>();
		// A copy, so the snapshot does not change with later sightings.
		dictionary["seen"] = new Dictionary<string, long>(seenCounts);
		// Dates are stored as ticks and rebuilt by ToDateTime; their DateTimeKind is not kept.
		dictionary["firstInstallDate"] = firstInstallDate.Ticks;
		dictionary["lastPurchaseDate"] = lastPurchaseDate.Ticks;
		dictionary["premiumNoThanksMain"] = premiumNoThanksMain.Ticks;
		dictionary["premiumNoThanksJam"] = premiumNoThanksJam.Ticks;
		dictionary["hasChosenAvatar"] = hasChosenAvatar;
		dictionary["jamAttempts"] = jamAttempts.ToDictionary();
		dictionary["totalJamAttempts"] = totalJamAttempts;
		dictionary["numPlayedJamRounds"] = numPlayedJamRounds;
		dictionary["lastPlayedJamRound"] = lastPlayedJamRound;
		dictionary["playSeconds"] = playSeconds;
		dictionary["careerSeconds"] = careerSeconds;
		dictionary["jamSeconds"] = jamSeconds;
		dictionary["premiumTracksSeconds"] = premiumTracksSeconds;
		dictionary["quickplaySeconds"] = quickplaySeconds;
		dictionary["timeAttackSeconds"] = timeAttackSeconds;
		dictionary["needsUpload"] = needsUpload;
		return dictionary;
	}

	/// <summary>
	/// Missing keys leave their values at the defaults, so older saves load too.
	/// </summary>
	public void FromDictionary(Dictionary<string, object> dictionary)
	{
		if (dictionary == null)
		{
			return;
		}

		// The counts are replaced, not merged, and counts of 0 or less are dropped so unseen ids
		// stay absent.
		seenCounts = new Dictionary<string, long>();
		object seen;
		// Only a map with object values is read; any other shape leaves the counts empty.
		var seenDictionary = dictionary.TryGetValue("seen", out seen) ? seen as IDictionary<string, object> : null;
		if (seenDictionary != null)
		{
			foreach (var pair in seenDictionary)
			{
				long count = ToLong(pair.Value, 0);
				if (count > 0)
				{
					seenCounts[pair.Key] = count;
				}
			}
		}

		firstInstallDate = ToDateTime(dictionary, "firstInstallDate");
		lastPurchaseDate = ToDateTime(dictionary, "lastPurchaseDate");
		premiumNoThanksMain = ToDateTime(dictionary, "premiumNoThanksMain");
		premiumNoThanksJam = ToDateTime(dictionary, "premiumNoThanksJam");
		hasChosenAvatar = ToBool(dictionary, "hasChosenAvatar");

		jamAttempts = new Attempts();
		object attempts;
		// Attempts start fresh and take stored values only from a map with object values.
		var attemptsDictionary = dictionary.TryGetValue("jamAttempts", out attempts) ? attempts as Dictionary<string, object> : null;
		if (attemptsDictionary != null)
		{
			jamAttempts.ApplyDictionary(new MutableDictionary(attemptsDictionary));
		}

		totalJamAttempts = ToLong(dictionary, "totalJamAttempts", 0);
		numPlayedJamRounds = ToLong(dictionary, "numPlayedJamRounds", 0);
		// -1 matches the field's starting value, so after loading a save without it, the next
		// round played is counted.
		lastPlayedJamRound = ToLong(dictionary, "lastPlayedJamRound", -1);
		playSeconds = ToDouble(dictionary, "playSeconds");
		careerSeconds = ToDouble(dictionary, "careerSeconds");
		jamSeconds = ToDouble(dictionary, "jamSeconds");
		premiumTracksSeconds = ToDouble(dictionary, "premiumTracksSeconds");
		quickplaySeconds = ToDouble(dictionary, "quickplaySeconds");
		timeAttackSeconds = ToDouble(dictionary, "timeAttackSeconds");
		// Only a stored bool true counts; 1 or "true" read as false.
		needsUpload = ToBool(dictionary, "needsUpload");
	}

	/// <summary>
	/// Writes the file; with upload the data is also marked for the next sync.
	/// </summary>
	public void Save(bool upload = true)
	{
		if (upload)
		{
			// Set before writing, so the flag is saved in the file too.
			needsUpload = true;
		}
		try
		{
			Directory.CreateDirectory(saveDirectoryPath);
			ZipUtil.SaveJSONEncrypted(AsDictionary(), saveFilePath);
			// Cleared only after a successful write; a failure is logged and leaves the profile
			// dirty.
			isDirty = false;
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	public void Wipe()
	{
		Paths.DeleteSafely(saveFilePath);
		// An empty map resets every field to its default: dates to MinValue, counters and times to
		// 0, and the last round to -1.
		FromDictionary(new Dictionary<string, object>());
		isDirty = false;
	}

	#endregion

	private void Load()
	{
		try
		{
			if (ZipUtil.FileExists(saveFilePath))
			{
				// A missing file keeps the defaults; an error while reading sets didLoadFail.
				FromDictionary(ZipUtil.LoadJSONEncrypted(saveFilePath));
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			didLoadFail = true;
		}
	}

	private static long ToLong(object value, long defaultValue)
	{
		try
		{
			// Accepts any convertible number or numeric string, so a double such as 3.0 becomes 3;
			// anything else falls back to the default.
			return value == null ? defaultValue : Convert.ToInt64(value);
		}
		catch (Exception)
		{
			return defaultValue;
		}
	}

	private static long ToLong(Dictionary<string, object> dictionary, string key, long defaultValue)
	{
		object value;
		return dictionary.TryGetValue(key, out value) ? ToLong(value, defaultValue) : defaultValue;
	}

	private static double ToDouble(Dictionary<string, object> dictionary, string key)
	{
		object value;
		if (!dictionary.TryGetValue(key, out value) || value == null)
		{
			return 0;
		}
		try
		{
			return Convert.ToDouble(value);
		}
		catch (Exception)
		{
			return 0;
		}
	}

	private static bool ToBool(Dictionary<string, object> dictionary, string key)
	{
		object value;
		return dictionary.TryGetValue(key, out value) && value is bool && (bool)value;
	}

	private static DateTime ToDateTime(Dictionary<string, object> dictionary, string key)
	{
		long ticks = ToLong(dictionary, key, 0);
		// Zero, negative or too-large ticks give MinValue, the value Init treats as never set.
		if (ticks <= DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
		{
			return DateTime.MinValue;
		}
		return new DateTime(ticks);
	}
}
