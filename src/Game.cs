/*
 * Holds build-wide constants: the game's name and service ids, version parts and their packed
 * forms, asset bundle version tables, and social and store identifiers. All members are static, so
 * values are fixed at compile time or when the class first loads.
 */
using System.Collections.Generic;
using Gameblyr;
using Drasania.Net;

public static class Game
{
	public const string name = "Mad Skills BMX 2";
	public const string turboNetGameRelease = "bmx2-release";
	public const string turboNetGameDebug = "bmx2-debug";
	
	// platform specific things
	//
	public const AndroidPlatform androidPlatform = AndroidPlatform.Google;

	// Game versions, major minor revision
	//

	public const int versionMajor = 1;
	public const int versionMinor = 0;

	// Game versions, actual used data
	//
	public const int versionRevision = 4;
	public const int versionBuild = 2235;

	/// <summary>
	/// Built from the parts when the class loads, giving 1.0.4 here; unlike the parts it is a
	/// mutable static, not a const.
	/// </summary>
	public static string version = versionMajor + "." + versionMinor + "." + versionRevision;
       
	public static readonly string versionCodename = "I Wanna Be The Guy!";

	/// <summary>
	/// Packs the parts into one long: major from bit 52 up, minor in bits 42 to 51, revision in
	/// bits 32 to 41 and build in the low 32 bits. For 1.0.4 build 2235 that is (1 &lt;&lt; 52) |
	/// (4 &lt;&lt; 32) | 2235. A minor or revision of 1024 or more would spill into the next field.
	/// </summary>
	public const long versionNumber = ((long) versionMajor << 52) | ((long) versionMinor << 42) | ((long) versionRevision << 32) | versionBuild;

	/// <summary>
	/// The build number alone serves as the Android version code, 2235 here, so it has to rise with
	/// each published build.
	/// </summary>
	public static readonly int androidVersionCode = versionBuild;

	/// <summary>
	/// Version numbers per asset bundle, keyed by bundle name.
	/// </summary>
	public static Dictionary<string, int> releaseAssetBundlesVersions = new Dictionary<string, int>
	{
		{ "highres", 3 },
		{ "junkyard", 3 },
		{ "stadium", 3 },
		{ "desert", 3 },
		{ "favela", 3 },
	};
	
	public static Dictionary<string, int> testAssetBundlesVersions = new Dictionary<string, int>
	{
		{ "highres", 13 },
		{ "junkyard", 13 },
		{ "stadium", 13 },
		{ "desert", 13 },
		{ "favela", 13 },
	};
	
	/// <summary>
	/// Returns the release table; testAssetBundlesVersions is not selected here.
	/// </summary>
	public static Dictionary<string, int> assetBundlesVersions
	{
		get
		{
			return releaseAssetBundlesVersions;
		}
	}
	
	// Links etc
	//
	public const string facebookPage = "https://www.facebook.com/MadSkillsBMX";
	public const string facebookAppPage = "fb://page/FACEBOOK_PAGE_ID";
	public const string gumblerAppId = "???";
	public const string twitterScreenName = "madskillsbmx";
	public const string twitterHashtag = "#madskillsbmx2";
	public const string twitterDownloadLink = "get.example/app";

	// Android App Store (Play Store) link for generating share url
	public const string googleAppId = "com.drasania.bmx2";
	
	/// <summary>
	/// Gives text such as "Version 1.0.4"; the build number is left out.
	/// </summary>
	public static string GetBuildText()
	{
		return "Version " + version;
	}
	
	public enum AndroidPlatform
	{
		Google = 0,
		Amazon
	}

	public static string appStoreUrl
	{
		get
		{
			return "https://play.google.com/store/apps/details?id=" + googleAppId;
		}
	}
}
