using System;
using System.Collections.Generic;
using UnityEngine;

public enum LanguageCode
{
	EN,
	FR,
	IT,
	DE,
	ES,
	SV,
	JA,
	KO,
	PT_BR,
	RU
}

/// <summary>
/// Looks up the player's texts by key in the string table of the current language. Each language
/// has one JSON table in Resources/Languages/CODE (an object of key to text); a key missing there
/// falls back to English, and a key missing in English is shown as the key itself.
/// </summary>
public static class Language
{
	const string tableFolder = "Languages/";
	const string prefsKey = "language";

	static LanguageCode? current;
	static readonly Dictionary<LanguageCode, Dictionary<string, object>> tables = new Dictionary<LanguageCode, Dictionary<string, object>>();

	static readonly Dictionary<LanguageCode, string[]> nationIds = new Dictionary<LanguageCode, string[]>
	{
		{ LanguageCode.EN, new[] { "US", "GB", "IE", "AU", "NZ", "CA", "ZA", "JM", "BS", "BB", "TT", "BZ", "GY", "SG", "PH", "IN", "NG", "GH", "KE", "MT" } },
		{ LanguageCode.FR, new[] { "FR", "BE", "CH", "LU", "MC", "CA", "SN", "CI", "CM", "CD", "CG", "GA", "ML", "NE", "BF", "BJ", "TG", "MG", "HT", "NC", "PF", "RE", "GP", "MQ", "GF", "PM" } },
		{ LanguageCode.IT, new[] { "IT", "SM", "VA", "CH" } },
		{ LanguageCode.DE, new[] { "DE", "AT", "CH", "LI", "LU" } },
		{ LanguageCode.ES, new[] { "ES", "MX", "AR", "CO", "CL", "PE", "VE", "EC", "GT", "CU", "BO", "DO", "HN", "PY", "SV", "NI", "CR", "PA", "UY", "PR", "GQ" } },
		{ LanguageCode.SV, new[] { "SE", "FI", "AX" } },
		{ LanguageCode.JA, new[] { "JP" } },
		{ LanguageCode.KO, new[] { "KR" } },
		{ LanguageCode.PT_BR, new[] { "BR", "PT", "AO", "MZ", "CV", "GW", "ST", "TL" } },
		{ LanguageCode.RU, new[] { "RU", "BY", "KZ", "KG" } },
	};

	static readonly Dictionary<LanguageCode, ICollection<string>> nationIdSets = new Dictionary<LanguageCode, ICollection<string>>();

	/// <summary>
	/// On first use the language is the debug override when set, else the one the player chose
	/// before, else the device language, else English.
	/// </summary>
	public static LanguageCode CurrentLanguage()
	{
		if (current == null)
		{
			current = StartLanguage();
		}
		return current.Value;
	}

	/// <summary>
	/// A temporary switch is not remembered for the next start. Every active object then gets the
	/// message ChangedLanguage(LanguageCode) so it can translate its texts again.
	/// </summary>
	public static void SwitchLanguage(LanguageCode code, bool temporary)
	{
		if (!IsLanguageEnabled(code))
		{
			code = LanguageCode.EN;
		}
		current = code;

		if (!temporary)
		{
			PlayerPrefs.SetString(prefsKey, code.ToString());
		}

		foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>())
		{
			transform.gameObject.SendMessage("ChangedLanguage", code, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// English is always there; another language only when its string table ships with the game.
	/// </summary>
	public static bool IsLanguageEnabled(LanguageCode code)
	{
		return code == LanguageCode.EN || GetTable(code) != null;
	}

	public static ICollection<string> LanguageCodeToNationIds(LanguageCode code)
	{
		ICollection<string> ids;
		if (!nationIdSets.TryGetValue(code, out ids))
		{
			string[] list;
			ids = nationIds.TryGetValue(code, out list) ? new HashSet<string>(list) : new HashSet<string>();
			nationIdSets[code] = ids;
		}
		return ids;
	}

	public static bool HasLanguageInNation(LanguageCode code, string nationId)
	{
		return nationId != null && LanguageCodeToNationIds(code).Contains(nationId);
	}

	/// <summary>
	/// Languages the game has no code for give English.
	/// </summary>
	public static LanguageCode LanguageNameToCode(SystemLanguage language)
	{
		switch (language)
		{
			case SystemLanguage.French: return LanguageCode.FR;
			case SystemLanguage.Italian: return LanguageCode.IT;
			case SystemLanguage.German: return LanguageCode.DE;
			case SystemLanguage.Spanish: return LanguageCode.ES;
			case SystemLanguage.Swedish: return LanguageCode.SV;
			case SystemLanguage.Japanese: return LanguageCode.JA;
			case SystemLanguage.Korean: return LanguageCode.KO;
			case SystemLanguage.Portuguese: return LanguageCode.PT_BR;
			case SystemLanguage.Russian: return LanguageCode.RU;
			default: return LanguageCode.EN;
		}
	}

	/// <summary>
	/// The arguments fill the {0}, {1} ... places of the text as in string.Format. Without
	/// arguments the text is returned as it is, places included, so callers can format it later.
	/// </summary>
	public static string GetTranslatedText(string key, params object[] args)
	{
		if (key == null)
		{
			return string.Empty;
		}

		string text = Lookup(CurrentLanguage(), key);
		if (text == null && CurrentLanguage() != LanguageCode.EN)
		{
			text = Lookup(LanguageCode.EN, key);
		}
		if (text == null)
		{
			return key;
		}

		if (args == null || args.Length == 0)
		{
			return text;
		}

		try
		{
			return string.Format(text, args);
		}
		catch (FormatException)
		{
			Debug.LogWarning("Text '" + key + "' does not fit its " + args.Length + " argument(s)");
			return text;
		}
	}

	static LanguageCode StartLanguage()
	{
		DebugSettings debugSettings = DebugSettings.instance;
		if (debugSettings.overrideLanguage)
		{
			return debugSettings.languageCode;
		}

		LanguageCode code;
		string saved = PlayerPrefs.GetString(prefsKey, string.Empty);
		if (Enum.TryParse(saved, out code) && IsLanguageEnabled(code))
		{
			return code;
		}

		code = LanguageNameToCode(Application.systemLanguage);
		return IsLanguageEnabled(code) ? code : LanguageCode.EN;
	}

	static string Lookup(LanguageCode code, string key)
	{
		Dictionary<string, object> table = GetTable(code);
		object text;
		if (table != null && table.TryGetValue(key, out text))
		{
			return text as string;
		}
		return null;
	}

	static Dictionary<string, object> GetTable(LanguageCode code)
	{
		Dictionary<string, object> table;
		if (!tables.TryGetValue(code, out table))
		{
			TextAsset asset = Resources.Load<TextAsset>(tableFolder + code);
			if (asset != null)
			{
				table = JSON.DeserializeString(asset.text);
				if (table == null)
				{
					Debug.LogError("Bad string table for language " + code);
				}
			}
			tables[code] = table;
		}
		return table;
	}
}
