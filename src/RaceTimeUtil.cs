using System;

/// <summary>
/// Race times in seconds and leaderboard scores in whole milliseconds; lower is better. A time or
/// score of zero or less (an unfinished run is -1) is not valid.
/// </summary>
public static class RaceTimeUtil
{
	/// <summary>
	/// Scores at or above this (about 24 days) are treated as "no score" markers.
	/// </summary>
	private const long maxValidScore = int.MaxValue;

	public static bool IsValid(float? time)
	{
		if (!time.HasValue || float.IsNaN(time.Value) || float.IsInfinity(time.Value))
		{
			return false;
		}
		return IsValid(ToMilliseconds(time.Value));
	}

	public static bool IsValid(long? score)
	{
		return score.HasValue && score.Value > 0 && score.Value < maxValidScore;
	}

	public static long? TimeToScore(float? time)
	{
		if (!IsValid(time))
		{
			return null;
		}
		return ToMilliseconds(time.Value);
	}

	public static float? ScoreToTime(long? score)
	{
		if (!IsValid(score))
		{
			return null;
		}
		return score.Value / 1000f;
	}

	/// <summary>
	/// Minutes, seconds and milliseconds are passed to format as {0}, {1} and {2}, e.g. 1:05.250.
	/// </summary>
	public static string FormatTime(float? time, string invalidText = "N/A", string format = "{0}:{1:D2}.{2:D3}")
	{
		if (!IsValid(time))
		{
			return invalidText;
		}
		return Format(ToMilliseconds(time.Value), format);
	}

	public static string FormatScore(long? score, string invalidText = "N/A", string format = "{0}:{1:D2}.{2:D3}")
	{
		if (!IsValid(score))
		{
			return invalidText;
		}
		return Format(score.Value, format);
	}

	private static long ToMilliseconds(float time)
	{
		double milliseconds = Math.Round((double)time * 1000.0);
		if (milliseconds >= long.MaxValue || milliseconds <= long.MinValue)
		{
			return -1;
		}
		return (long)milliseconds;
	}

	private static string Format(long milliseconds, string format)
	{
		int minutes = (int)(milliseconds / 60000);
		int seconds = (int)(milliseconds / 1000 % 60);
		int millis = (int)(milliseconds % 1000);
		return string.Format(format, minutes, seconds, millis);
	}
}
