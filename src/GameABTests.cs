/*
 * Holds A/B-tunable game settings backed by the Swrve resource manager. Getter properties query it
 * on every read. UpdateAdWaterfall and UpdateHandicap copy remote values into static fields, which
 * keep their initializer values until those methods run. Every remote read goes through
 * GetResource, which falls back to the caller's default when the attribute is absent.
 * GetSettingsResource chains two resources so that one overrides the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SwrveUnity.ResourceManager;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// a more abstract layer above Analytics matching specific A/B tests features
/// NOTE: 0 is a valid value to default to, that will signify off.
/// </summary>
public static partial class GameABTests
{

	/// <summary>
	/// Single shared instance; its fields start at language defaults (null, 0, false) and each of
	/// the three packs is a separate object.
	/// </summary>
	public static PVP pvp = new PVP();
	public class PVP
	{
		public TimeExtenderPack timeExtenderPackSmall = new TimeExtenderPack();
		public TimeExtenderPack timeExtenderPackMedium = new TimeExtenderPack();
		public TimeExtenderPack timeExtenderPackLarge = new TimeExtenderPack();
		public string timeExtenderPopupTitle;
		public string timeExtenderPopupRefillTitle;

		public string xpBoostPurchaseId;

		public int matchesPlayedUntilFreeXPBoost;

		public bool facebookTagFriends;
		public bool facebookUseIosComposer;

		// Video XP Boost
		public string xpBoostVideoDescription;
		public float xpBoostVideoMultiplier;

		// Purchase XP boost
		public string xpBoostBuyDescription;
		public float xpBoostBuyMultiplier;

		public int nextLevelUpRewardNagInterval;
		public Dictionary<string, string> rewardPurchaseIds = new Dictionary<string, string>();
	}

	public class TimeExtenderPack
	{
		public string purchaseId;
		public int numTimeExtenders;

		public TimeExtenderPack()
		{
		}

		/// <summary>
		/// Copy constructor taking both fields from other, so later Set calls on the copy leave the
		/// source pack unchanged.
		/// </summary>
		public TimeExtenderPack(TimeExtenderPack other)
		{
			purchaseId = other.purchaseId;
			numTimeExtenders = other.numTimeExtenders;
		}

		/// <summary>
		/// Overwrites both fields together so a pack never mixes a purchase id from one
		/// configuration with a count from another.
		/// </summary>
		public void Set(string purchaseId, int numTimeExtenders)
		{
			this.purchaseId = purchaseId;
			this.numTimeExtenders = numTimeExtenders;
		}
	}

	/// <summary>
	/// Resource id shared by all ad properties, the waterfall keys and the per-location flags
	/// below.
	/// </summary>
	private const string adsResource = "ads";

	/// <summary>
	/// What locations should ads be shown at by default
	/// </summary>
	private static readonly HashSet<string> defaultAdLocations = new HashSet<string>
	{
		"exit_shop",
		"win_race",
		"exit_jam"
	};

	public static string rocketPopupTitle;
	public static string rocketPopupRefillTitle;
	public static bool rocketPopupRefillEnabled;

	public static string premiumPopupTitle;
	public static string premiumPopupText;

	// Gumbler
	public static bool gumblerEnabled = false;
	/// <summary>
	/// The force flags default to disabling gumbler in races and jams but not overall.
	/// </summary>
	public static bool gumblerForceDisabled = false;
	public static bool gumblerForceRaceDisabled = true;
	public static bool gumblerForceJamDisabled = true;

	// Rate us
	public static int? rateUsJamAttemptsRequirement = null;
	/// <summary>
	/// Nullable so that "no value set" stays distinct from zero.
	/// </summary>
	public static int? rateUsShownNumberOfTimes = null;

	// Quickplay
	public static int quickplayMinReplaysPerDifficulty = 2;
	public static int quickplayMaxReplaysPerDifficulty = 3;
	public static float quickplayEasyTimePercent = 1.05f;
	public static float quickplayMediumTimePercent = 1.01f;
	public static float quickplayHardTimePercent = 0.97f;
	public static float quickplayRandomnessPercent = 0.02f;

	// Daily Mission 
	public static int maxDailyMissionsPerDay = 3;

	// Jam
	public static int maxJamQuestsPerDay;

	/// <summary>
	/// Ad manager ids used as the fallback order in both waterfalls when the server supplies none.
	/// </summary>
	public const string AppodealAdManager = "appodeal";
	public const string AppLovinAdManager = "applovin";

	/// <summary>
	/// Priority order for ad managers (index 0 is shown first)
	/// </summary>
	public static List<string> adWaterfall = new List<string>();

	/// <summary>
	/// Same priority convention as adWaterfall; both lists are rebuilt together by
	/// UpdateAdWaterfall.
	/// </summary>
	public static List<string> rewardedVideoWaterfall = new List<string>();

	// +++ Handicaps +++++++++++++++++++++++++++

	public static float stuckMinutesBeforeHintLine;
	/// <summary>
	/// Handicap fields are zero until UpdateHandicap assigns them.
	/// </summary>
	public static float stuckMinutesBeforeHeadStart;
	public static float headStartSeconds;
	public static bool headStartRequiresAd;
	public static bool hintLineRequiresAd;

	// +++ Ads settings +++++++++++++++++++++++++

	public static bool enableAds
	{
		// No caching: each read asks the resource manager again, so a changed remote value shows
		// up on the next access.
		get { return GetResource(adsResource, "enable_ads", true); }
	}

	public static bool enableRewardedVideos
	{
		get { return GetResource(adsResource, "enable_rewarded_videos", true); }
	}

	/// <summary>
	/// Should also apply if player has noad setting enabled
	/// </summary>
	public static bool enableAdsForBuyers
	{
		// Unlike the other switches this defaults to false, so buyers see no ads unless the server
		// enables it.
		get { return GetResource(adsResource, "enable_for_buyers", false); }
	}

	public static int secondsFromSessionStartForAds
	{
		get { return GetResource(adsResource, "seconds_from_session_start", 60); }
	}

	public static int secondsBetweenAds
	{
		get { return GetResource(adsResource, "seconds_between_ads", 240); }
	}

	public static int maxAdsPerDay
	{
		get { return GetResource(adsResource, "max_ads_per_day", 2); }
	}

	public static int minStartedRacesForAds
	{
		get { return GetResource(adsResource, "min_started_races_for_ads", 0); }
	}

	public static int minCompletedTracksForAds
	{
		get { return GetResource(adsResource, "min_completed_tracks_for_ads", 6); }
	}

	public static float preloadAdTimeout
	{
		get { return GetResource(adsResource, "preload_ad_timeout", 20f); }
	}

	public static float preloadRewardedVideoTimeout
	{
		get { return GetResource(adsResource, "preload_rewarded_video_timeout", 20f); }
	}

	public static bool cashVideoEnabled
	{
		get { return GetResource(adsResource, "cash_video_enabled", true); }
	}

	public static int cashVideosMax
	{
		get { return GetResource(adsResource, "cash_videos_max", 3); }
	}

	public static int cashVideoHours
	{
		get { return GetResource(adsResource, "cash_video_hours", 4); }
	}

	public static bool endRaceVideoEnabled
	{
		get { return GetResource(adsResource, "end_race_video_enabled", true); }
	}

	public static int endRaceVideosMax
	{
		get { return GetResource(adsResource, "end_race_video_max", 3); }
	}

	public static int endRaceVideoHours
	{
		get { return GetResource(adsResource, "end_race_video_hours", 4); }
	}

	/// <summary>
	/// Returns defaultMoney whenever TryGetVirtualCurrencyResource reports failure, so callers
	/// always get a value.
	/// </summary>
	public static Money GetVirtualCurrencyResource(string attributeName, Money defaultMoney)
	{
		Money virtualCurrencyResource;

		if (TryGetVirtualCurrencyResource(attributeName, out virtualCurrencyResource))
		{
			return virtualCurrencyResource;
		}
		return defaultMoney;
	}

	/// <summary>
	/// settings2 is read first and its result becomes the default for settings1, so settings1 wins.
	/// Example: settings2 has 5 and settings1 lacks the key, giving 5; if settings1 has 7, the
	/// result is 7; if neither has it, defaultValue is returned.
	/// </summary>
	public static T GetSettingsResource<T>(string attributeName, T defaultValue)
	{
		T resource = defaultValue;
		resource = GetResource("settings2", attributeName, resource);
		resource = GetResource("settings1", attributeName, resource);
		return resource;
	}

	/// <summary>
	/// Analytics.EnsureExistance is called before SwrveComponent.Instance is read; the attribute
	/// lookup returns defaultValue when the resource or attribute is missing.
	/// </summary>
	public static T GetResource<T>(string resourceId, string attributeName, T defaultValue)
	{
		Analytics.EnsureExistance();
		SwrveResourceManager resourceManager = SwrveComponent.Instance.SDK.ResourceManager;
		return resourceManager.GetResourceAttribute(resourceId, attributeName, defaultValue);
	}

// --- Ads settings ---------------------------

	public static readonly HumanOpponent humanOpponent = new HumanOpponent();

	public class HumanOpponent
	{
		/// <summary>
		/// Difficulty offsets in ascending order; each start index points at a middle entry.
		/// </summary>
		public float[] normalDifficulty = {-0.15f, -0.10f, -0.05f, 0, 0.05f, 0.1f, 0.15f};
		public float[] aceDifficulty = {-0.05f, 0f, 0.05f, 0.1f, 0.15f};
		public int normalStartDifficultyIndex = 2;
		public int aceStartDifficultyIndex = 1;
		public int successAttempts = 2;
		public int failureAttempts = 4;
		public float maxDifficultyDiff = 0.05f;

		/// <summary>
		/// Shifts the start index by winLossRecord and clamps it to the array. Normal mode: record
		/// +3 gives index 5, which is 0.1; record -5 gives -3, clamped to 0, which is -0.15. Ace
		/// mode: record +10 gives 11, clamped to 4, which is 0.15.
		/// </summary>
		public float GetDifficulty(int winLossRecord, bool ace)
		{
			if (ace)
			{
				int index = Mathf.Clamp(aceStartDifficultyIndex + winLossRecord, 0, aceDifficulty.Length - 1);
				return aceDifficulty[index];
			}
			else
			{
				int index = Mathf.Clamp(normalStartDifficultyIndex + winLossRecord, 0, normalDifficulty.Length - 1);
				return normalDifficulty[index];
			}
		}
	}

	/// <summary>
	/// Per-key probabilities; a key that is not present means a chance of 1.
	/// </summary>
	private static Dictionary<string, float> sendBugReportChance = new Dictionary<string, float>();

	/// <summary>
	/// TryGetValue sets chance to 0 when the key is missing, which is why the miss path returns 1f
	/// explicitly instead of chance.
	/// </summary>
	public static float GetSendBugReportChance(string key)
	{
		float chance = 1.0f;
		if (sendBugReportChance.TryGetValue(key, out chance))
		{
			return chance;
		}
		return 1f;
	}

	/// <summary>
	/// Leaves both lists untouched when the debug setting lets the user pick managers. Otherwise it
	/// reads prio_1 through prio_4 in order and skips null or empty entries, so gaps close up:
	/// prio_1 empty and prio_2 "x" yields ["x"]. Clearing first keeps repeated calls from
	/// duplicating entries.
	/// </summary>
	public static void UpdateAdWaterfall()
	{
		if (DebugSettings.instance.userSelectsAdManagers)
		{
			return;
		}

		string prio1 = GetResource<string>(adsResource, "prio_1", null);
		string prio2 = GetResource<string>(adsResource, "prio_2", null);
		string prio3 = GetResource<string>(adsResource, "prio_3", null);
		string prio4 = GetResource<string>(adsResource, "prio_4", null);

		adWaterfall.Clear();
		if (!string.IsNullOrEmpty(prio1))
		{
			adWaterfall.Add(prio1);
		}

		if (!string.IsNullOrEmpty(prio2))
		{
			adWaterfall.Add(prio2);
		}

		if (!string.IsNullOrEmpty(prio3))
		{
			adWaterfall.Add(prio3);
		}

		if (!string.IsNullOrEmpty(prio4))
		{
			adWaterfall.Add(prio4);
		}

		prio1 = GetResource<string>(adsResource, "rewarded_prio_1", null);
		prio2 = GetResource<string>(adsResource, "rewarded_prio_2", null);
		prio3 = GetResource<string>(adsResource, "rewarded_prio_3", null);
		prio4 = GetResource<string>(adsResource, "rewarded_prio_4", null);

		rewardedVideoWaterfall.Clear();
		if (!string.IsNullOrEmpty(prio1))
		{
			rewardedVideoWaterfall.Add(prio1);
		}

		if (!string.IsNullOrEmpty(prio2))
		{
			rewardedVideoWaterfall.Add(prio2);
		}

		if (!string.IsNullOrEmpty(prio3))
		{
			rewardedVideoWaterfall.Add(prio3);
		}

		if (!string.IsNullOrEmpty(prio4))
		{
			rewardedVideoWaterfall.Add(prio4);
		}

		// Use the default if nothing has been configured from the server
		if (adWaterfall.Count == 0)
		{
			// Reached only when all four prio keys were null or empty, so the list is never left
			// empty.
			adWaterfall.Add(AppodealAdManager);
			adWaterfall.Add(AppLovinAdManager);
		}

		if (rewardedVideoWaterfall.Count == 0)
		{
			rewardedVideoWaterfall.Add(AppodealAdManager);
			rewardedVideoWaterfall.Add(AppLovinAdManager);
		}
	}

	public static bool IsAdLocationEnabled(string location)
	{
		// Key is "location_" plus the location name. With no remote value, only the three default
		// locations are on: "win_race" gives true, any other name gives false.
		return GetResource(adsResource, "location_" + location, defaultAdLocations.Contains(location));
	}

	public static void UpdateHandicap()
	{
		// Defaults are 10 minutes before the hint, 15 before the head start, a 3-second head
		// start, and both require an ad.
		stuckMinutesBeforeHintLine = GetResource("handicap", "minutes_until_hint", 10f);
		stuckMinutesBeforeHeadStart = GetResource("handicap", "minutes_until_head_start", 15f);
		headStartSeconds = GetResource("handicap", "head_start_seconds", 3f);
		headStartRequiresAd = GetResource("handicap", "head_start_require_ad", true);
		hintLineRequiresAd = GetResource("handicap", "hint_require_ad", true);
	}
}
