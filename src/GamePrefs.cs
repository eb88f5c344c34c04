/*
 * Each typed property goes through a private Get/Set pair that adds the prefix to its name and
 * picks a storage form: bools as 0 or 1 ints, strings deleted on null, times as invariant UTC tick
 * strings, and scroll positions as four semicolon-separated fields. A read that finds no key or
 * text it cannot parse returns the property's default (0, false, null or DateTime.MinValue).
 * Nothing is cached, so every read goes back to PlayerPrefs. There is no required call order
 * beyond calling Save to make changes last.
 */
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Small device-local settings and counters, each kept under its own PlayerPrefs key. Setters
/// write through to PlayerPrefs at once; Save flushes them to disk.
/// </summary>
public static class GamePrefs
{
	/// <summary>
	/// Every key is built as prefix + name, for example "GamePrefs.currentPurchaseId". This keeps
	/// these keys apart from other PlayerPrefs keys such as the handicap time keys.
	/// </summary>
	private const string prefix = "GamePrefs.";

	/// <summary>
	/// Writes all pending PlayerPrefs changes to disk, including changes made outside this class.
	/// </summary>
	public static void Save()
	{
		PlayerPrefs.Save();
	}

	// Purchases

	/// <summary>
	/// The product of the purchase in progress, so an interrupted purchase is recognised on the
	/// next start; null when none is.
	/// </summary>
	public static string currentPurchaseId
	{
		get { return GetString("currentPurchaseId"); }
		set { SetString("currentPurchaseId", value); }
	}

	public static bool didRecentlyPurchaseGold
	{
		get { return GetBool("didRecentlyPurchaseGold", false); }
		set { SetBool("didRecentlyPurchaseGold", value); }
	}

	public static int recentlyExchangedGoldToCash
	{
		get { return GetInt("recentlyExchangedGoldToCash"); }
		set { SetInt("recentlyExchangedGoldToCash", value); }
	}

	/// <summary>
	/// Unlike the other flags, this one reads true until it is first set.
	/// </summary>
	public static bool canShowUpgradePopup
	{
		get { return GetBool("canShowUpgradePopup", true); }
		set { SetBool("canShowUpgradePopup", value); }
	}

	// Reward videos

	public static int numXpVideosWatched
	{
		get { return GetInt("numXpVideosWatched"); }
		set { SetInt("numXpVideosWatched", value); }
	}

	public static DateTime lastXpVideoTime
	{
		get { return GetDateTime("lastXpVideoTime"); }
		set { SetDateTime("lastXpVideoTime", value); }
	}

	public static int numCashVideosWatched
	{
		get { return GetInt("numCashVideosWatched"); }
		set { SetInt("numCashVideosWatched", value); }
	}

	public static DateTime lastCashVideoTime
	{
		get { return GetDateTime("lastCashVideoTime"); }
		set { SetDateTime("lastCashVideoTime", value); }
	}

	// Notifications and tracking

	public static int lastNotifiedJamRound
	{
		get { return GetInt("lastNotifiedJamRound"); }
		set { SetInt("lastNotifiedJamRound", value); }
	}

	public static bool adjustPlayedJam
	{
		get { return GetBool("adjustPlayedJam", false); }
		set { SetBool("adjustPlayedJam", value); }
	}

	// Social

	public static string twitterHandle
	{
		get { return GetString("twitterHandle"); }
		set { SetString("twitterHandle", value); }
	}

	public static int numTwitterFollowers
	{
		get { return GetInt("numTwitterFollowers"); }
		set { SetInt("numTwitterFollowers", value); }
	}

	public static int numFacebookFriends
	{
		get { return GetInt("numFacebookFriends"); }
		set { SetInt("numFacebookFriends", value); }
	}

	public static bool isTwitterFollowed
	{
		get { return GetBool("isTwitterFollowed", false); }
		set { SetBool("isTwitterFollowed", value); }
	}

	public static bool isFacebookLiked
	{
		get { return GetBool("isFacebookLiked", false); }
		set { SetBool("isFacebookLiked", value); }
	}

	// Menu scroll positions, null until a menu has saved one

	public static InfiniteScroll.ScrollPosition? timeAttackScrollPosition
	{
		get { return GetScrollPosition("timeAttackScrollPosition"); }
		set { SetScrollPosition("timeAttackScrollPosition", value); }
	}

	public static InfiniteScroll.ScrollPosition? premiumTracksScrollPosition
	{
		get { return GetScrollPosition("premiumTracksScrollPosition"); }
		set { SetScrollPosition("premiumTracksScrollPosition", value); }
	}

	public static InfiniteScroll.ScrollPosition? achievementsScrollPosition
	{
		get { return GetScrollPosition("achievementsScrollPosition"); }
		set { SetScrollPosition("achievementsScrollPosition", value); }
	}

	// Storage

	private static string GetString(string name)
	{
		string key = prefix + name;
		// The HasKey check makes a missing key read as null, so a deleted key and a never-set key
		// look the same.
		return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetString(key, null) : null;
	}

	/// <summary>
	/// Null removes the key, so that reading it back gives null again.
	/// </summary>
	private static void SetString(string name, string value)
	{
		if (value == null)
		{
			PlayerPrefs.DeleteKey(prefix + name);
		}
		else
		{
			PlayerPrefs.SetString(prefix + name, value);
		}
	}

	private static int GetInt(string name, int defaultValue = 0)
	{
		return PlayerPrefs.GetInt(prefix + name, defaultValue);
	}

	private static void SetInt(string name, int value)
	{
		PlayerPrefs.SetInt(prefix + name, value);
	}

	private static bool GetBool(string name, bool defaultValue)
	{
		// Any stored non-zero int reads as true. The default passes through as 1 or 0, so a
		// missing key gives defaultValue.
		return GetInt(name, defaultValue ? 1 : 0) != 0;
	}

	private static void SetBool(string name, bool value)
	{
		SetInt(name, value ? 1 : 0);
	}

	/// <summary>
	/// Stored as UTC ticks; DateTime.MinValue when never set.
	/// </summary>
	private static DateTime GetDateTime(string name)
	{
		long ticks;
		string text = PlayerPrefs.GetString(prefix + name, string.Empty);
		// Unparsable or out-of-range text falls back below instead of making the DateTime
		// constructor throw.
		if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
		{
			return new DateTime(ticks, DateTimeKind.Utc);
		}
		// MinValue has Kind Unspecified, unlike the Utc values returned above, so callers can test
		// for "never set".
		return DateTime.MinValue;
	}

	private static void SetDateTime(string name, DateTime value)
	{
		// Local times are converted to UTC before storing. Utc and Unspecified values are stored
		// as they are, so an Unspecified value reads back labelled as UTC.
		long ticks = value.Kind == DateTimeKind.Local ? value.ToUniversalTime().Ticks : value.Ticks;
		PlayerPrefs.SetString(prefix + name, ticks.ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Stored as "position;clip;firstIndex;offsetFromCurrentPage".
	/// </summary>
	private static InfiniteScroll.ScrollPosition? GetScrollPosition(string name)
	{
		string text = PlayerPrefs.GetString(prefix + name, string.Empty);
		// A missing key gives an empty string, which splits into one part and so returns null.
		string[] parts = text.Split(';');
		if (parts.Length != 4)
		{
			return null;
		}
		var position = new InfiniteScroll.ScrollPosition();
		CultureInfo invariant = CultureInfo.InvariantCulture;
		// The TryParse calls write straight into the fields of the local struct. Any one failure
		// discards the whole position.
		if (!float.TryParse(parts[0], NumberStyles.Float, invariant, out position.position)
			|| !float.TryParse(parts[1], NumberStyles.Float, invariant, out position.clip)
			|| !int.TryParse(parts[2], NumberStyles.Integer, invariant, out position.firstIndex)
			|| !int.TryParse(parts[3], NumberStyles.Integer, invariant, out position.offsetFromCurrentPage))
		{
			return null;
		}
		return position;
	}

	private static void SetScrollPosition(string name, InfiniteScroll.ScrollPosition? value)
	{
		CultureInfo invariant = CultureInfo.InvariantCulture;
		// GetValueOrDefault avoids a throw when value is null. That zeroed struct is only
		// formatted when value is not null.
		InfiniteScroll.ScrollPosition position = value.GetValueOrDefault();
		// "R" round-trips each float exactly. A null value goes through SetString and deletes the
		// key, so the getter returns null again.
		SetString(name, value == null ? null : string.Join(";",
			position.position.ToString("R", invariant),
			position.clip.ToString("R", invariant),
			position.firstIndex.ToString(invariant),
			position.offsetFromCurrentPage.ToString(invariant)));
	}
}
