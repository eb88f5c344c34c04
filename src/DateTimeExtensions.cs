using System;

public static class DateTimeExtensions
{
	/// <summary>
	/// True when date lies strictly before other.
	/// </summary>
	public static bool IsBefore(this DateTime date, DateTime other)
	{
		return date < other;
	}
}
