using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Finds the player's country (ISO 3166 two-letter code, as Nation ids use) to preselect the
/// nation in the login flow. The device's region is used; LocateNow reports back on the next
/// frame, and countryCode stays null when the device names no region. With the debug setting on,
/// the code is kept in PlayerPrefs and reused until it is older than the refresh interval.
/// </summary>
public class CountryDetection : MonoSingleton<CountryDetection>
{
	private const string savedCodeKey = "CountryDetection.countryCode";
	private const string savedTimeKey = "CountryDetection.detectedAtTicks";

	public string countryCode { get; private set; }

	private Action onLocated;
	private bool isLocating;

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
		LoadSavedCode();
	}

	/// <summary>
	/// Calls onDone once the country is known (or known to be unknown). A second call while
	/// locating replaces the callback.
	/// </summary>
	public void LocateNow(Action onDone)
	{
		onLocated = onDone;
		isLocating = true;
	}

	/// <summary>
	/// Drops a pending LocateNow; its callback is not called.
	/// </summary>
	public void StopLocating()
	{
		isLocating = false;
		onLocated = null;
	}

	private void Update()
	{
		if (!isLocating)
		{
			return;
		}
		isLocating = false;

		string detected = DetectDeviceCountry();
		if (!string.IsNullOrEmpty(detected))
		{
			countryCode = detected;
			SaveCode();
		}

		Action callback = onLocated;
		onLocated = null;
		if (callback != null)
		{
			callback();
		}
	}

	private static string DetectDeviceCountry()
	{
		try
		{
			RegionInfo region = RegionInfo.CurrentRegion;
			string code = region.TwoLetterISORegionName;
			// The invariant culture reports the pseudo-region "IV", which is no country.
			if (string.IsNullOrEmpty(code) || code.Length != 2 || code == "IV")
			{
				return null;
			}
			return code.ToUpperInvariant();
		}
		catch (Exception e)
		{
			Debug.LogWarning("Could not read the device region: " + e.Message);
			return null;
		}
	}

	private void LoadSavedCode()
	{
		DebugSettings settings = DebugSettings.instance;
		if (!settings.saveCountryCode || !PlayerPrefs.HasKey(savedCodeKey))
		{
			return;
		}
		long ticks;
		if (!long.TryParse(PlayerPrefs.GetString(savedTimeKey, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
		{
			return;
		}
		var detectedAt = new DateTime(ticks, DateTimeKind.Utc);
		if (TimeUtil.IsUpToDate(DateTime.UtcNow, detectedAt, settings.countryCodeRefreshIntervalSeconds))
		{
			countryCode = PlayerPrefs.GetString(savedCodeKey, null);
		}
	}

	private void SaveCode()
	{
		if (!DebugSettings.instance.saveCountryCode)
		{
			return;
		}
		PlayerPrefs.SetString(savedCodeKey, countryCode);
		PlayerPrefs.SetString(savedTimeKey, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
		PlayerPrefs.Save();
	}
}
