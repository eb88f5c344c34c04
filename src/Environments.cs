using System;
using System.Collections.Generic;

/// <summary>
/// The environments this version knows, with their names and menu art. Every environment but
/// the default one comes with an asset bundle; until that bundle is loaded the default
/// environment is shown in its place.
/// </summary>
public static class Environments
{
	public const string defaultEnvironment = "redwoodforest";

	static readonly Dictionary<string, string> nameKeys = new Dictionary<string, string>
	{
		{ "redwoodforest", "MENU_DIVISION_FOREST_NAME" },
		{ "junkyard", "MENU_DIVISION_JUNKYARD_NAME" },
		{ "stadium", "MENU_DIVISION_STADIUM_NAME" },
		{ "desert", "MENU_DIVISION_DESERT_NAME" },
		{ "favela", "MENU_DIVISION_FAVELA_NAME" },
	};

	public static string unknownEnvironmentIconPath
	{
		get { return "Menus/environment_unknown"; }
	}

	/// <summary>
	/// Menu background of the environment of the division played last.
	/// </summary>
	public static string currentEnvironmentMenuBackgroundPath
	{
		get
		{
			Division division = Divisions.instance.lastPlayedDivision;
			string environment = division != null && division.currentTrack != null ? division.currentTrack.environment : null;
			return "Menus/background_" + GetLoadedEnvironment(environment);
		}
	}

	/// <summary>
	/// False for an environment added by a newer version of the game. No environment means the
	/// default one.
	/// </summary>
	public static bool EnvironmentExists(string environment)
	{
		return string.IsNullOrEmpty(environment) || nameKeys.ContainsKey(environment);
	}

	/// <summary>
	/// The environment itself when this version knows it, otherwise the default one.
	/// </summary>
	public static string GetExistingEnvironment(string environment)
	{
		return !string.IsNullOrEmpty(environment) && nameKeys.ContainsKey(environment) ? environment : defaultEnvironment;
	}

	/// <summary>
	/// The environment that can be shown now: a known environment whose asset bundle is loaded,
	/// otherwise the default one.
	/// </summary>
	public static string GetLoadedEnvironment(string environment)
	{
		environment = GetExistingEnvironment(environment);

		bool comesWithBundle = Array.IndexOf(GameResources.assetBundles, environment) >= 0;
		if (comesWithBundle && !GameResources.IsAssetBundleLoaded(environment, Config.instance.textureQuality))
		{
			return defaultEnvironment;
		}

		return environment;
	}

	public static string GetName(string environment)
	{
		string key;
		if (environment != null && nameKeys.TryGetValue(environment, out key))
		{
			return Language.GetTranslatedText(key);
		}

		return environment;
	}

	public static string GetEnvironmentIconPath(string environment)
	{
		return "Menus/environment_" + environment;
	}

	public static string BossIdToMenuBackgroundPath(string bossId)
	{
		return "Menus/background_" + bossId;
	}
}
