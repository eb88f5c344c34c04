/*
 * Holds the player's settings as a lazily created singleton backed by PlayerPrefs. The constructor
 * and UpdateQualitySettings load stored values with defaults, and the setters write each new value
 * straight back to PlayerPrefs, though nothing is flushed to storage until Save calls
 * PlayerPrefs.Save. Getters such as recordingWidth and recordingFps derive or clamp values before
 * handing them out. Joystick state is polled by a coroutine that CheckForJoysticks starts on a
 * caller-supplied MonoBehaviour, configuring input when a controller appears and resetting the
 * type when it goes away.
 */
using UnityEngine;
using System;
using System.Collections;
using Drasania.Net;

public class Config
{
	public enum DecorationQuality
	{
		Low = 0,
		High = 1
	}

	public enum JoystickType
	{
		Unknown = 0,
		MFi = 1,
		PS3 = 2
	}

	public enum RecordingQuality
	{
		Low = 0,
		Medium = 1,
		High = 2,
		Ultra = 3,
		Max = 4
	}

	public enum ShadowQuality
	{
		None = 0,
		Low = 1,
		High = 2
	}

	public enum TextureQuality
	{
		Unknown = -1,
		Low = 0,
		Medium = 1,
		High = 2
	}

	/// <summary>
	/// Bounds applied by the recordingFps getter, plus the value used when no fps is stored.
	/// </summary>
	public static int recordingFpsMin = 10;
	public static int recordingFpsMax = 30;
	public static int recordingFpsDefault = 24;

	/// <summary>
	/// Cached copies of stored settings; the property getters read these, not PlayerPrefs.
	/// </summary>
	bool m_pedalOnRight;
	bool m_diagonalControls;
	bool m_enableSound;
	float m_soundVolume;
	bool m_enableMusic;
	float m_musicVolume;
	bool m_useMaleVoice;
	bool m_enableRockets;
	bool m_enableGumblerButton;
	int m_jamOpponentCount;
	ShadowQuality m_shadowQuality;
	TextureQuality m_textureQuality;
	DecorationQuality m_decorationQuality;
	bool m_useLowerFps;
	bool m_enableAutoRecord;
	RecordingQuality m_recordingQuality;
	int m_recordingFps;
	bool m_debugRecording;

	/// <summary>
	/// PlayerPrefs keys; renaming one means values saved under the old key are no longer found and
	/// the default is read instead.
	/// </summary>
	const string pedalOnRightString = "pedalOnRight";
	const string diagonalControlsString = "diagonalControls";
	const string enableSoundString = "enableSound";
	const string soundVolumeString = "soundVolume";
	const string enableMusicString = "enableMusic";
	const string musicVolumeString = "musicVolume";
	const string voiceGenderString = "useMaleVoice";
	const string enableRocketsString = "enableRockets";
	const string enableGumblerButtonString = "enableGumblerButton";
	const string jamOpponentCountString = "jamOpponentCount";
	const string shadowQualityString = "shadowQuality";
	const string textureQualityString = "textureQuality";
	const string wasJoystickConnectedString = "wasJoystickConnected";
	const string decorationQualityString = "decorationQuality";
	const string useLowerFpsString = "useLowerFps";
	const string enableRecordingString = "enableRecording";
	const string recordingWidthString = "recordingWidth";
	const string recordingHeightString = "recordingHeight";
	const string recordingFpsString = "recordingFps";
	const string recordingQualityString = "recordingQuality";
	const string recordingLengthString = "recordingLength";
	const string debugRecordingString = "debugRecording";

	static Config m_instance;

	/// <summary>
	/// m_wasJoystickConnected persists across runs, while the other joystick fields describe the
	/// current connection and are reset on disconnect.
	/// </summary>
	bool m_wasJoystickConnected;
	bool m_isJoystickConnected;
	bool isJoystickChecking;
	string joystickName;
	JoystickType m_joystickType;

	/// <summary>
	/// Private, so instance is the only way to create one. Booleans are stored as 0 or 1 ints and
	/// the second GetInt argument is used when the key is absent, so sound, music, male voice and
	/// rockets start on and the other flags start off.
	/// </summary>
	Config()
	{
		Platform.Initialize();

		m_pedalOnRight = Convert.ToBoolean(PlayerPrefs.GetInt(pedalOnRightString, 0));
		m_diagonalControls = Convert.ToBoolean(PlayerPrefs.GetInt(diagonalControlsString, 0));
		m_enableSound = Convert.ToBoolean(PlayerPrefs.GetInt(enableSoundString, 1));
		m_soundVolume = PlayerPrefs.GetFloat(soundVolumeString, 0.75f);
		m_enableMusic = Convert.ToBoolean(PlayerPrefs.GetInt(enableMusicString, 1));
		m_musicVolume = PlayerPrefs.GetFloat(musicVolumeString, 0.5f);
		m_useMaleVoice = Convert.ToBoolean(PlayerPrefs.GetInt(voiceGenderString, 1));
		m_enableRockets = Convert.ToBoolean(PlayerPrefs.GetInt(enableRocketsString, 1));
		m_enableGumblerButton = Convert.ToBoolean(PlayerPrefs.GetInt(enableGumblerButtonString, 0));
		m_jamOpponentCount = PlayerPrefs.GetInt(jamOpponentCountString, 0);
		m_wasJoystickConnected = Convert.ToBoolean(PlayerPrefs.GetInt(wasJoystickConnectedString, 0));

		// Runs while m_instance is still null, because instance assigns it only after this
		// constructor returns, so the jam texture reload inside is skipped on first load.
		UpdateQualitySettings();
	}

	public bool pedalOnRight
	{
		get
		{
			return m_pedalOnRight;
		}
		set
		{
			m_pedalOnRight = value;
			PlayerPrefs.SetInt(pedalOnRightString, Convert.ToInt32(value));
		}
	}

	public bool diagonalControls
	{
		get
		{
			return m_diagonalControls;
		}
		set
		{
			m_diagonalControls = value;
			PlayerPrefs.SetInt(diagonalControlsString, Convert.ToInt32(value));
		}
	}

	public bool enableSound
	{
		get
		{
			return m_enableSound;
		}
		set
		{
			m_enableSound = value;
			PlayerPrefs.SetInt(enableSoundString, Convert.ToInt32(value));
		}
	}

	public float soundVolume
	{
		get
		{
			return m_soundVolume;
		}
		set
		{
			m_soundVolume = value;
			PlayerPrefs.SetFloat(soundVolumeString, value);
		}
	}

	public bool enableMusic
	{
		get
		{
			return m_enableMusic;
		}
		set
		{
			m_enableMusic = value;
			PlayerPrefs.SetInt(enableMusicString, Convert.ToInt32(value));
		}
	}

	public float musicVolume
	{
		get
		{
			return m_musicVolume;
		}
		set
		{
			m_musicVolume = value;
			PlayerPrefs.SetFloat(musicVolumeString, value);
		}
	}

	/// <summary>
	/// True only if the voice key exists in PlayerPrefs, which tells a choice the player made apart
	/// from the default of true.
	/// </summary>
	public bool hasConfiguredVoiceGender
	{
		get
		{
			return PlayerPrefs.HasKey(voiceGenderString);
		}
	}

	public bool useMaleVoice
	{
		get
		{
			return m_useMaleVoice;
		}
		set
		{
			m_useMaleVoice = value;
			PlayerPrefs.SetInt(voiceGenderString, Convert.ToInt32(value));
		}
	}

	public bool enableRockets
	{
		get
		{
			return m_enableRockets;
		}
		set
		{
			m_enableRockets = value;
			PlayerPrefs.SetInt(enableRocketsString, Convert.ToInt32(value));
		}
	}

	public bool enableGumblerButton
	{
		get
		{
			return m_enableGumblerButton;
		}
		set
		{
			m_enableGumblerButton = value;
			PlayerPrefs.SetInt(enableGumblerButtonString, Convert.ToInt32(value));
		}
	}

	public int jamOpponentCount
	{
		get
		{
			return m_jamOpponentCount;
		}
		set
		{
			m_jamOpponentCount = value;
			PlayerPrefs.SetInt(jamOpponentCountString, value);
		}
	}

	public ShadowQuality shadowQuality
	{
		get
		{
			return m_shadowQuality;
		}
		set
		{
			m_shadowQuality = value;
			PlayerPrefs.SetInt(shadowQualityString, (int) value);
		}
	}

	public TextureQuality textureQuality
	{
		get
		{
			return m_textureQuality;
		}
		set
		{
			// Acts only on a change. Platform.TrySetTextureQuality may return a different level
			// from the one asked for; the field keeps what it returned while PlayerPrefs keeps the
			// request, which UpdateQualitySettings passes through Platform again on the next load.
			if (value != m_textureQuality)
			{
				m_textureQuality = Platform.TrySetTextureQuality(value);
				PlayerPrefs.SetInt(textureQualityString, (int) value);
			}
		}
	}

	public DecorationQuality decorationQuality
	{
		get
		{
			return m_decorationQuality;
		}
		set
		{
			m_decorationQuality = value;
			PlayerPrefs.SetInt(decorationQualityString, (int) m_decorationQuality);
		}
	}

	public bool useLowerFps
	{
		get
		{
			return m_useLowerFps;
		}
		set
		{
			m_useLowerFps = value;
			PlayerPrefsUtil.SetBool(useLowerFpsString, value);
		}
	}

	public bool enableAutoRecord
	{
		get
		{
			return m_enableAutoRecord;
		}
		set
		{
			m_enableAutoRecord = value;
			PlayerPrefsUtil.SetBool(enableRecordingString, value);
		}
	}

	public RecordingQuality recordingQuality
	{
		get
		{
			return m_recordingQuality;
		}
		set
		{
			m_recordingQuality = value;
			PlayerPrefs.SetInt(recordingQualityString, (int) m_recordingQuality);
		}
	}

	/// <summary>
	/// Maps quality to a width, then caps it at the screen width; Medium falls to the default
	/// branch, 1024. Example: Ultra on a 1280-wide screen gives Min(1920, 1280) = 1280, and Max
	/// always gives Screen.width.
	/// </summary>
	public int recordingWidth
	{
		get
		{
			int width = 0;

			switch (recordingQuality)
			{
				case RecordingQuality.Low:
					width = 854;
					break;
				case RecordingQuality.High:
					width = 1280;
					break;
				case RecordingQuality.Ultra:
					width = 1920;
					break;
				case RecordingQuality.Max:
					width = Screen.width;
					break;
				default:
					width = 1024;
					break;
			}

			return Mathf.Min(width, Screen.width);
		}
	}

	/// <summary>
	/// The stored value is kept as set, but reads are clamped to 10 through 30: a stored 60 reads
	/// back as 30 and a stored 5 as 10.
	/// </summary>
	public int recordingFps
	{
		get
		{
			return Mathf.Clamp(m_recordingFps, recordingFpsMin, recordingFpsMax);
		}
		set
		{
			m_recordingFps = value;
			PlayerPrefs.SetInt(recordingFpsString, value);
		}
	}

	public bool debugRecording
	{
		get
		{
			return m_debugRecording;
		}
		set
		{
			m_debugRecording = value;
			PlayerPrefsUtil.SetBool(debugRecordingString, value);
		}
	}

	public void ApplyTargetFrameRate()
	{
		if (useLowerFps)
			Platform.SetHalfFrameRate();
		else
			Platform.SetFullFrameRate();
	}

	/// <summary>
	/// Created on first access, and that access also runs Platform.Initialize and loads every
	/// stored setting.
	/// </summary>
	public static Config instance
	{
		get
		{
			if (m_instance == null)
				m_instance = new Config();

			return m_instance;
		}
	}

	/// <summary>
	/// Lets callers test for the singleton without creating it, which reading instance would do.
	/// </summary>
	public static bool hasInstance
	{
		get
		{
			return m_instance != null;
		}
	}

	/// <summary>
	/// Setters only stage values in PlayerPrefs; this flushes them to storage.
	/// </summary>
	public void Save()
	{
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Texture quality falls back to the device's wanted quality, passes through Platform, and its
	/// int value selects the Unity quality level, so the enum values have to match the order of the
	/// project's quality levels. Decoration defaults to High and shadows to Low.
	/// </summary>
	public void UpdateQualitySettings()
	{
		DebugSettings debugSettings = DebugSettings.instance;

		m_textureQuality = (TextureQuality) PlayerPrefs.GetInt(textureQualityString, (int) Platform.device.wantedQuality);
		m_textureQuality = Platform.TrySetTextureQuality(m_textureQuality);
		QualitySettings.SetQualityLevel((int) m_textureQuality, true);

		m_decorationQuality = (DecorationQuality) PlayerPrefs.GetInt(decorationQualityString, (int) DecorationQuality.High);
		m_shadowQuality = (ShadowQuality) PlayerPrefs.GetInt(shadowQualityString, (int) ShadowQuality.Low);

		// Skipped during the first construction; on later calls the jam event textures are
		// discarded and the current event's missing files are downloaded again.
		if (m_instance != null)
		{
			JamEventManager jamEventManager = TurboNet.instance.jamEventManager;
			jamEventManager.DiscardAllTextures();
			jamEventManager.DownloadMissingFiles(jamEventManager.cachedCurrentEvent.Get(), false);
		}

		m_useLowerFps = PlayerPrefsUtil.GetBool(useLowerFpsString);
		m_enableAutoRecord = PlayerPrefsUtil.GetBool(enableRecordingString);
		m_debugRecording = PlayerPrefsUtil.GetBool(debugRecordingString);
		// With nothing stored, fps falls back to recordingFpsDefault (24) and recording quality to
		// Medium.
		m_recordingFps = PlayerPrefs.GetInt(recordingFpsString, recordingFpsDefault);
		m_recordingQuality = (RecordingQuality) PlayerPrefs.GetInt(recordingQualityString, (int) RecordingQuality.Medium);
	}

	public bool wasJoystickConnected
	{
		get
		{
			return m_wasJoystickConnected;
		}
		// Only the joystick check sets this, and each set writes through to PlayerPrefs.
		private set
		{
			m_wasJoystickConnected = value;
			PlayerPrefs.SetInt(wasJoystickConnectedString, Convert.ToInt32(m_wasJoystickConnected));
		}
	}

	public bool isJoystickConnected
	{
		get
		{
			return m_isJoystickConnected;
		}
	}

	public JoystickType joystickType
	{
		get
		{
			return m_joystickType;
		}
	}

	/// <summary>
	/// Acts only on a change of state: it connects when none was connected and at least one name is
	/// reported, and disconnects when one was connected and the list is empty. Only the first
	/// reported name is used, so while connected a change of device name goes unnoticed.
	/// </summary>
	void ForceCheckForJoystickOnce()
	{
		string[] joystickNames = Input.GetJoystickNames();

		if (!m_isJoystickConnected && joystickNames.Length > 0)
		{
			joystickName = joystickNames[0].ToLower();
			m_isJoystickConnected = true;

			// Once true, this flag is not cleared anywhere here, and it is saved at once rather
			// than waiting for a later Save.
			if (!wasJoystickConnected)
			{
				wasJoystickConnected = true;
				Save();
			}

			// The type has to be found before ConfigureControls, which receives it.
			CheckJoystickType();
			Debug.Log("Controller " + joystickName + " Connected");
			Drasania.Input.ConfigureControls(m_joystickType);
		}
		else if (m_isJoystickConnected && joystickNames.Length == 0)
		{
			joystickName = null;
			m_joystickType = JoystickType.Unknown;
			m_isJoystickConnected = false;
			Debug.Log("Controller Disconnected");
		}
	}

	/// <summary>
	/// Matches the lowercased name on three substrings; a name lacking any of them stays Unknown,
	/// and this method picks only PS3 or Unknown.
	/// </summary>
	void CheckJoystickType()
	{
		m_joystickType = JoystickType.Unknown;

		if (joystickName.Contains("playstation") && joystickName.Contains("3") && joystickName.Contains("controller"))
		{
			m_joystickType = JoystickType.PS3;
			return;
		}
	}

	/// <summary>
	/// The loop runs on the given MonoBehaviour, so it ends if that object is destroyed or its
	/// GameObject deactivated. isJoystickChecking is set inside the loop on its first check, after
	/// which further calls start nothing.
	/// </summary>
	public void CheckForJoysticks(MonoBehaviour coroutineStarter)
	{
		if (!isJoystickChecking)
			coroutineStarter.StartCoroutine(CheckForJoysticks_internal());
	}

	/// <summary>
	/// Loops forever with one reused 3-second WaitForSeconds, checking only when outside a game,
	/// when paused, or when the race clock is stopped; during a running race the check is skipped.
	/// </summary>
	IEnumerator CheckForJoysticks_internal()
	{
		WaitForSeconds wait = new WaitForSeconds(3f);

		while (true)
		{
			GameSystem gameSystem = GameSystem.weakInstance;
			LogicSystem logicSystem = LogicSystem.weakInstance;

			// A missing GameSystem or LogicSystem counts as not being in a game.
			bool isInGame = gameSystem != null && logicSystem != null;
			bool isGamePaused = isInGame && gameSystem.isPaused;
			bool isRaceClockRunning = isInGame && logicSystem.isRaceClockRunning;

			if (!isInGame || isGamePaused || !isRaceClockRunning)
			{
				isJoystickChecking = true;
				ForceCheckForJoystickOnce();
			}

			yield return wait;
		}
	}
}
