using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The server's clock as seen from the device: each TurboNet reply carries "serverTime", and the
/// difference to the device clock is kept (and saved in PlayerPrefs for the next start). Times are
/// UTC unless the name says local. Server millis are milliseconds since 1970-01-01.
/// </summary>
public static class TimeUtil
{
	private const string offsetKey = "TimeUtil.serverTimeOffsetTicks";

	/// <summary>
	/// Offsets that differ by less than this from the saved one are not written again.
	/// </summary>
	private static readonly TimeSpan saveThreshold = TimeSpan.FromSeconds(1);

	private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	private static TimeSpan? knownOffset;
	private static TimeSpan? savedOffset;
	private static bool isSyncedThisSession;

	/// <summary>
	/// Reads the offset saved by an earlier run; with the debug fake clock on, the server time
	/// starts at the debug date instead.
	/// </summary>
	public static void Load()
	{
		string saved = PlayerPrefs.GetString(offsetKey, string.Empty);
		long ticks;
		if (long.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
		{
			knownOffset = savedOffset = TimeSpan.FromTicks(ticks);
		}

		DebugSettings settings = DebugSettings.instance;
		DateTime fakeStart;
		if (settings.enableFakeServerTime && DateTime.TryParse(settings.startAppFromDate, out fakeStart))
		{
			knownOffset = fakeStart.ToUniversalTime() - DateTime.UtcNow;
			isSyncedThisSession = true;
		}
	}

	public static void SyncServerTime(long serverMillis)
	{
		if (DebugSettings.hasInstance && DebugSettings.instance.enableFakeServerTime)
		{
			return;
		}
		TimeSpan offset = ServerMillisToDateTime(serverMillis) - DateTime.UtcNow;
		knownOffset = offset;
		isSyncedThisSession = true;
		if (savedOffset == null || (offset - savedOffset.Value).Duration() >= saveThreshold)
		{
			savedOffset = offset;
			PlayerPrefs.SetString(offsetKey, offset.Ticks.ToString(CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Server time when it has been synced during this run, otherwise null.
	/// </summary>
	public static DateTime? serverTimeAccurate
	{
		get
		{
			if (!isSyncedThisSession || knownOffset == null)
			{
				return null;
			}
			return DateTime.UtcNow + knownOffset.Value;
		}
	}

	public static DateTime? serverLocalTimeAccurate
	{
		get
		{
			DateTime? time = serverTimeAccurate;
			return time.HasValue ? time.Value.ToLocalTime() : (DateTime?)null;
		}
	}

	/// <summary>
	/// Server time from the last known offset (this run's or the saved one), else the device clock.
	/// </summary>
	public static DateTime serverTimeIfAvailable
	{
		get
		{
			if (knownOffset == null)
			{
				return DateTime.UtcNow;
			}
			return DateTime.UtcNow + knownOffset.Value;
		}
	}

	public static DateTime serverLocalTimeIfAvailable
	{
		get { return serverTimeIfAvailable.ToLocalTime(); }
	}

	/// <summary>
	/// The inverse of ServerMillisToDateTime; the DateTime's kind is not converted, so a local time
	/// written this way reads back as the same wall-clock time.
	/// </summary>
	public static long DateTimeToServerMillis(DateTime dateTime)
	{
		return (dateTime.Ticks - epoch.Ticks) / TimeSpan.TicksPerMillisecond;
	}

	public static DateTime ServerMillisToDateTime(long serverMillis)
	{
		return epoch.AddTicks(serverMillis * TimeSpan.TicksPerMillisecond);
	}

	/// <summary>
	/// True when last lies within maxAge before now. A time after now (a clock turned back) is not
	/// up to date.
	/// </summary>
	public static bool IsUpToDate(DateTime now, DateTime last, TimeSpan maxAge)
	{
		return last <= now && now - last < maxAge;
	}

	public static bool IsUpToDate(DateTime now, DateTime last, float maxAgeSeconds)
	{
		return IsUpToDate(now, last, TimeSpan.FromSeconds(maxAgeSeconds));
	}

	/// <summary>
	/// The device's time zone, as sent with logins, e.g. "Europe/Stockholm".
	/// </summary>
	public static string TimeZoneString
	{
		get { return TimeZoneInfo.Local.Id; }
	}

	/// <summary>
	/// The two largest units of the span, rounded up to the minute: "2 days 3 hours", "5 hours
	/// 12 minutes", "7 minutes". A span of zero or less gives zeroText when one is passed.
	/// </summary>
	public static string GetLocalizedDaysHoursMinutes(TimeSpan time, string zeroText = null)
	{
		int minutes = Mathf.CeilToInt((float)time.TotalMinutes);
		if (minutes <= 0 && zeroText != null)
		{
			return zeroText;
		}
		minutes = Mathf.Max(minutes, 0);
		int days = minutes / (24 * 60);
		minutes -= days * 24 * 60;
		int hours = minutes / 60;
		minutes -= hours * 60;

		return GetLocalizedTwoLargestUnits("MENU_JAM_DAYS", days, "MENU_JAM_HOURS", hours, "MENU_JAM_MINUTES", minutes);
	}

	/// <summary>
	/// Like GetLocalizedDaysHoursMinutes one step up, rounded up to the hour: "2 weeks 3 days",
	/// "4 days 6 hours", "5 hours".
	/// </summary>
	public static string GetLocalizedWeeksDaysHours(TimeSpan time)
	{
		int hours = Mathf.Max(Mathf.CeilToInt((float)time.TotalHours), 0);
		int weeks = hours / (7 * 24);
		hours -= weeks * 7 * 24;
		int days = hours / 24;
		hours -= days * 24;

		return GetLocalizedTwoLargestUnits("GENERAL_TIME_WEEKS", weeks, "MENU_JAM_DAYS", days, "MENU_JAM_HOURS", hours);
	}

	public static string TimeUntilDateText(DateTime now, DateTime end, string textIfPassed)
	{
		if (now >= end)
		{
			return textIfPassed;
		}
		return GetLocalizedDaysHoursMinutes(end - now);
	}

	/// <summary>
	/// The largest of three units that is not zero (the smallest one even when it is), followed by
	/// the next smaller one unless that is zero.
	/// </summary>
	private static string GetLocalizedTwoLargestUnits(string largeKey, int large, string middleKey, int middle, string smallKey, int small)
	{
		if (large > 0)
		{
			return Join(Language.GetTranslatedText(largeKey, large), middle > 0 ? Language.GetTranslatedText(middleKey, middle) : null);
		}
		if (middle > 0)
		{
			return Join(Language.GetTranslatedText(middleKey, middle), small > 0 ? Language.GetTranslatedText(smallKey, small) : null);
		}
		return Language.GetTranslatedText(smallKey, small);
	}

	private static string Join(string first, string second)
	{
		return second == null ? first : first + " " + second;
	}
}
