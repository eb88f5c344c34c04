using System;
using System.Collections.Generic;

public static class HTTPUtil
{
	/// <summary>
	/// Splits "a=1&amp;b=two%20words" into its names and values, decoding %XX and '+'. A leading '?'
	/// is skipped, a name without '=' gets an empty value, and a later duplicate name wins. A null
	/// or empty string gives an empty dictionary.
	/// </summary>
	public static Dictionary<string, string> ParseQueryString(string query)
	{
		Dictionary<string, string> result = new Dictionary<string, string>();
		if (string.IsNullOrEmpty(query))
		{
			return result;
		}

		if (query[0] == '?')
		{
			query = query.Substring(1);
		}

		foreach (string pair in query.Split('&'))
		{
			if (pair.Length == 0)
			{
				continue;
			}
			int equals = pair.IndexOf('=');
			string name = equals < 0 ? pair : pair.Substring(0, equals);
			string value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
			result[Decode(name)] = Decode(value);
		}
		return result;
	}

	private static string Decode(string text)
	{
		return Uri.UnescapeDataString(text.Replace('+', ' '));
	}
}
