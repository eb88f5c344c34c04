/*
 * Each Set method writes one PlayerPrefs string or int under the key, and the matching Get reads
 * it back through the shared Split, ParseFloat, ToString and FromString helpers, so a key must be
 * read with the method that wrote it. Reading does not throw on bad text: unparsable floats become
 * 0, and unconvertible dictionary entries are skipped with a warning. A null array or dictionary
 * is written as an empty string. That reads back as an empty array, and as an empty dictionary
 * rather than null, because the key then exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Typed values on top of PlayerPrefs, stored as strings: booleans as 0/1 ints, arrays as
/// ';'-separated invariant numbers (a Vector3 as "x,y,z"), and dictionaries as
/// "key=value&amp;key=value" with both sides URI-escaped.
/// </summary>
public static class PlayerPrefsUtil
{
	/// <summary>
	/// Invariant culture keeps '.' as the decimal point on every device; a comma decimal separator
	/// would be split apart by the ',' between Vector3 components.
	/// </summary>
	private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

	public static bool GetBool(string key, bool defaultValue = false)
	{
		// The default is passed as an int so an unset key yields it; any stored nonzero int reads
		// as true.
		return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
	}

	public static void SetBool(string key, bool value)
	{
		PlayerPrefs.SetInt(key, value ? 1 : 0);
	}

	public static float[] GetFloatArray(string key)
	{
		string[] parts = Split(PlayerPrefs.GetString(key, string.Empty), ';');
		var values = new float[parts.Length];
		for (int i = 0; i < parts.Length; i++)
		{
			values[i] = ParseFloat(parts[i]);
		}
		return values;
	}

	public static void SetFloatArray(string key, float[] values)
	{
		var text = new StringBuilder();
		if (values != null)
		{
			for (int i = 0; i < values.Length; i++)
			{
				if (i > 0)
				{
					text.Append(';');
				}
				// The round-trip format writes enough digits that parsing returns the same float.
				text.Append(values[i].ToString("R", invariant));
			}
		}
		PlayerPrefs.SetString(key, text.ToString());
	}

	public static Vector3[] GetVector3Array(string key)
	{
		string[] parts = Split(PlayerPrefs.GetString(key, string.Empty), ';');
		var values = new Vector3[parts.Length];
		for (int i = 0; i < parts.Length; i++)
		{
			// Missing components become 0 and extra ones are ignored, so "1,2" reads as (1, 2, 0).
			string[] xyz = parts[i].Split(',');
			values[i] = new Vector3(
				xyz.Length > 0 ? ParseFloat(xyz[0]) : 0f,
				xyz.Length > 1 ? ParseFloat(xyz[1]) : 0f,
				xyz.Length > 2 ? ParseFloat(xyz[2]) : 0f);
		}
		return values;
	}

	public static void SetVector3Array(string key, Vector3[] values)
	{
		var text = new StringBuilder();
		if (values != null)
		{
			for (int i = 0; i < values.Length; i++)
			{
				if (i > 0)
				{
					text.Append(';');
				}
				text.Append(values[i].x.ToString("R", invariant)).Append(',');
				text.Append(values[i].y.ToString("R", invariant)).Append(',');
				text.Append(values[i].z.ToString("R", invariant));
			}
		}
		PlayerPrefs.SetString(key, text.ToString());
	}

	/// <summary>
	/// The stored dictionary, or null when the key is not set. Entries that no longer convert to
	/// TKey/TValue are dropped.
	/// </summary>
	public static Dictionary<TKey, TValue> GetDictionary<TKey, TValue>(string key)
	{
		if (!PlayerPrefs.HasKey(key))
		{
			return null;
		}
		var dictionary = new Dictionary<TKey, TValue>();
		foreach (string entry in Split(PlayerPrefs.GetString(key, string.Empty), '&'))
		{
			int separator = entry.IndexOf('=');
			if (separator < 0)
			{
				continue;
			}
			try
			{
				var entryKey = (TKey)FromString(Uri.UnescapeDataString(entry.Substring(0, separator)), typeof(TKey));
				var entryValue = (TValue)FromString(Uri.UnescapeDataString(entry.Substring(separator + 1)), typeof(TValue));
				// The indexer lets a later duplicate key replace an earlier one instead of
				// throwing.
				dictionary[entryKey] = entryValue;
			}
			catch (Exception e)
			{
				// A failed conversion, such as "abc" for an int key or an unknown enum name, drops
				// only this entry.
				Debug.LogWarning("Skipping unreadable entry \"" + entry + "\" of " + key + ": " + e.Message);
			}
		}
		return dictionary;
	}

	public static void SetDictionary<TKey, TValue>(string key, Dictionary<TKey, TValue> dictionary)
	{
		var text = new StringBuilder();
		if (dictionary != null)
		{
			foreach (var pair in dictionary)
			{
				if (text.Length > 0)
				{
					text.Append('&');
				}
				text.Append(Uri.EscapeDataString(ToString(pair.Key)));
				text.Append('=');
				text.Append(Uri.EscapeDataString(ToString(pair.Value)));
			}
		}
		PlayerPrefs.SetString(key, text.ToString());
	}

	private static string[] Split(string text, char separator)
	{
		if (string.IsNullOrEmpty(text))
		{
			// Without this, an empty string would split into one empty part and read back as a
			// single 0.
			return new string[0];
		}
		return text.Split(separator);
	}

	private static float ParseFloat(string text)
	{
		float value;
		// NumberStyles.Float also accepts exponents such as "1E-05", which the round-trip format
		// can write.
		return float.TryParse(text, NumberStyles.Float, invariant, out value) ? value : 0f;
	}

	private static string ToString(object value)
	{
		if (value == null)
		{
			return string.Empty;
		}
		var formattable = value as IFormattable;
		// Numbers and enums are IFormattable; enums write their names, which Enum.Parse in
		// FromString reads back.
		return formattable != null ? formattable.ToString(null, invariant) : value.ToString();
	}

	private static object FromString(string text, Type type)
	{
		if (type == typeof(string))
		{
			return text;
		}
		if (type.IsEnum)
		{
			return Enum.Parse(type, text);
		}
		// Throws for text or types it cannot convert; GetDictionary catches that per entry.
		return Convert.ChangeType(text, type, invariant);
	}
}
