/*
 * Brings up the game's global services once per process. Initialize creates singletons and calls
 * their startup hooks in a fixed order and is guarded by the static initialized flag. Awake runs
 * it and passes any exception to Bailout.Bail. OnApplicationPause saves wallet and achievement
 * data and flushes analytics when the app pauses.
 */
using Prime31;
using System;
using UnityEngine;


public class Startup : MonoBehaviour
{
	public static bool initialized { get; private set; } = false;
	public static bool started { get; private set; } = false;

	/// <summary>
	/// The flag is set only at the very end, so an exception partway through leaves it false and a
	/// later call starts again from the top.
	/// </summary>
	public static void Initialize()
	{
		if (initialized == false)
		{
			Json.useSimpleJson = true;

			TimeUtil.Load();
			Platform.Initialize();

			MonoSingleton<TurboVariables>.EnsureExistance();

			MonoSingleton<NinjaDownloader>.EnsureExistance();
			MonoSingleton<Wallet>.EnsureExistance();
			MonoSingleton<VirtualItemList>.EnsureExistance();

			Divisions.EnsureExistance();
			MonoSingleton<AchievementSystem>.EnsureExistance();

			// Play local music.
			MonoSingleton<GameSoundManager>.EnsureExistance();

			MonoSingleton<Analytics>.EnsureExistance();
			MonoSingleton<TurboNet>.instance.Start();
			MonoSingleton<Purchases>.instance.Startup();
			// The username is stored in PlayerPrefs only after TurboNet has started and only when
			// it is non-empty.
			if (MonoSingleton<TurboNet>.instance.user != null && !string.IsNullOrEmpty(MonoSingleton<TurboNet>.instance.user.username))
			{
				PlayerPrefs.SetString("username", MonoSingleton<TurboNet>.instance.user.username);
				PlayerPrefs.Save();
			}
			MonoSingleton<PrivateProfile>.EnsureExistance();
			MonoSingleton<GameProgress>.EnsureExistance();
			MonoSingleton<AdManager>.EnsureExistance();
			AvatarManager.PruneCache();

			MonoSingleton<DynamicPerspective>.EnsureExistance();

			// Runs after DynamicPerspective and the other singletons above exist.
			DebugSettings.instance.Startup();

			// PowerId sounds require the GameSoundManager.
			MonoSingleton<GameSoundManager>.EnsureExistance();
			BikeSound.LoadSounds();

			Config.instance.ApplyTargetFrameRate();
			MonoSingleton<HelpshiftInterface>.EnsureExistance();

			MonoSingleton<VideoRecorder>.EnsureExistance();
			MonoSingleton<Analytics>.instance.UpdateAllSwrveUserProperties();

			MonoSingleton<LocalNotificationManager>.EnsureExistance();
			initialized = true;
		}
	}

	static void ClearBadge()
	{
	}

	void Awake()
	{
		try
		{
			Initialize();
		}
		catch (Exception e)
		{
			Bailout.Bail(e);
		}
	}

	void OnApplicationPause(bool pause)
	{
		if (pause)
		{
			// Each save runs only on the pausing transition, so pending data is written before the
			// app may be suspended.
			if (MonoSingleton<Wallet>.instance.isDirty)
			{
				MonoSingleton<Wallet>.instance.Save(true);
			}

			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
			MonoSingleton<Analytics>.instance.UpdateAllSwrveUserProperties();
			MonoSingleton<Analytics>.instance.SendSwrveEvents();
		}
		else
		{
			ClearBadge();
		}
	}

	void Start()
	{
		// If Initialize threw in Awake the flag is still false, so Start does nothing and started
		// stays false.
		if (initialized == false)
		{
			return;
		}
		try
		{
			if (!started)
			{
				started = true;
			}
		}
		catch (Exception e)
		{
			Bailout.Bail(e);
		}
	}
}
