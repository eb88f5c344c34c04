using System;
using System.Globalization;
using System.Text;

public static class StringUtil
{
	/// <summary>
	/// The integer in the string, or 0 when it holds none.
	/// </summary>
	public static int ToInt(string text)
	{
		int value;
		if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
		{
			return value;
		}
		return 0;
	}

	/// <summary>
	/// The part after the first occurrence of marker; the whole string when marker is not in it.
	/// </summary>
	public static string SubstringAfter(string text, string marker)
	{
		if (text == null || string.IsNullOrEmpty(marker))
		{
			return text;
		}
		int index = text.IndexOf(marker, StringComparison.Ordinal);
		return index < 0 ? text : text.Substring(index + marker.Length);
	}

	/// <summary>
	/// Removes every character that is not one of the allowed ones.
	/// </summary>
	public static string TrimAllExcept(string text, char[] allowed)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		var result = new StringBuilder(text.Length);
		foreach (char c in text)
		{
			if (Array.IndexOf(allowed, c) >= 0)
			{
				result.Append(c);
			}
		}
		return result.ToString();
	}
}
