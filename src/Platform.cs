using UnityEngine;

/// <summary>
/// What the game knows about the device: its texture-quality tier (and the suffix that tier's
/// asset, bundle and sound files carry), screen shape and density for the UI layout, and the frame
/// rate. Initialize is safe to call more than once; everything else initializes on first use.
/// </summary>
public static class Platform
{
	/// <summary>
	/// The tier the device starts with and the highest tier it may load.
	/// </summary>
	public class Device
	{
		public string model;
		public int memoryMegabytes;
		public Config.TextureQuality wantedQuality;
		public Config.TextureQuality maxQuality;
	}

	/// <summary>
	/// File name suffixes, indexed by (int)Config.TextureQuality.
	/// </summary>
	public static readonly string[] scaleSuffixes = { "low", "medium", "high" };

	/// <summary>
	/// Size of each tier's art relative to the original (high) art, indexed like scaleSuffixes.
	/// Menu widgets are laid out in medium-tier pixels.
	/// </summary>
	private static readonly float[] textureScales = { 0.25f, 0.5f, 1f };

	private const float defaultDpi = 160f;
	private const int fullFrameRate = 60;
	private const int halfFrameRate = 30;

	/// <summary>
	/// Screens of at least this many inches across count as tablets.
	/// </summary>
	private const float tabletDiagonalInches = 6.5f;

	private static bool isInitialized;
	private static Device m_device;
	private static float m_dpi;

	public static void Initialize()
	{
		if (isInitialized)
		{
			return;
		}
		isInitialized = true;

		m_dpi = DebugSettings.instance.dpi > 0f ? DebugSettings.instance.dpi : Screen.dpi;
		if (m_dpi <= 0f)
		{
			m_dpi = defaultDpi;
		}
		m_device = DetectDevice();
		Debug.Log("Platform: " + platform + ", " + m_device.model + ", " + m_device.memoryMegabytes + " MB, " + Screen.width + "x" + Screen.height + " at " + m_dpi + " dpi, texture quality " + m_device.wantedQuality + " (max " + m_device.maxQuality + ")");
	}

	/// <summary>
	/// Picks the tier by memory and screen height: big textures need both the memory to hold them
	/// and the pixels to show them.
	/// </summary>
	private static Device DetectDevice()
	{
		var device = new Device();
		device.model = SystemInfo.deviceModel;
		device.memoryMegabytes = SystemInfo.systemMemorySize;
		int screenHeight = Mathf.Min(Screen.width, Screen.height);

		if (device.memoryMegabytes >= 1800 && screenHeight >= 1000)
		{
			device.maxQuality = Config.TextureQuality.High;
			device.wantedQuality = Config.TextureQuality.Medium;
		}
		else if (device.memoryMegabytes >= 900 && screenHeight >= 600)
		{
			device.maxQuality = Config.TextureQuality.Medium;
			device.wantedQuality = Config.TextureQuality.Medium;
		}
		else
		{
			device.maxQuality = Config.TextureQuality.Low;
			device.wantedQuality = Config.TextureQuality.Low;
		}
		return device;
	}

	public static Device device
	{
		get
		{
			Initialize();
			return m_device;
		}
	}

	/// <summary>
	/// The platform name used in asset bundle file names, e.g. "AndroidPlayer".
	/// </summary>
	public static string platform
	{
		get
		{
			switch (Application.platform)
			{
			case RuntimePlatform.Android:
				return "AndroidPlayer";
			case RuntimePlatform.IPhonePlayer:
				return "IPhonePlayer";
			default:
				return Application.platform.ToString();
			}
		}
	}

	public static float dpi
	{
		get
		{
			Initialize();
			return m_dpi;
		}
	}

	/// <summary>
	/// Long side over short side, so the value is the same in either orientation.
	/// </summary>
	public static float screenAspectRatio
	{
		get
		{
			float width = Mathf.Max(Screen.width, Screen.height);
			float height = Mathf.Min(Screen.width, Screen.height);
			return height > 0f ? width / height : 16f / 9f;
		}
	}

	/// <summary>
	/// 16:10 and wider; 4:3 and 3:2 screens are not widescreen.
	/// </summary>
	public static bool isWidescreen
	{
		get { return screenAspectRatio > 1.55f; }
	}

	/// <summary>
	/// The notched iPhone shape (about 19.5:9), or the debug setting that fakes it.
	/// </summary>
	public static bool isIphoneX
	{
		get
		{
			if (DebugSettings.instance.isIphoneX)
			{
				return true;
			}
			return Application.platform == RuntimePlatform.IPhonePlayer && screenAspectRatio > 2.1f;
		}
	}

	public static bool isTablet
	{
		get
		{
			float width = Screen.width / dpi;
			float height = Screen.height / dpi;
			return Mathf.Sqrt(width * width + height * height) >= tabletDiagonalInches;
		}
	}

	/// <summary>
	/// 0 on a 4:3 screen, 1 on a 16:9 screen or wider.
	/// </summary>
	public static float CalcWidescreenFactor()
	{
		return Mathf.InverseLerp(4f / 3f, 16f / 9f, screenAspectRatio);
	}

	/// <summary>
	/// The menu's virtual screen: the root's fixed height, and the width that height gives at the
	/// screen's aspect ratio.
	/// </summary>
	public static float GetMenuScreenHeight(UIRoot root)
	{
		return root.manualHeight;
	}

	public static float GetMenuScreenWidth(UIRoot root)
	{
		float height = GetMenuScreenHeight(root);
		return Screen.height > 0 ? height * Screen.width / Screen.height : height * 16f / 9f;
	}

	/// <summary>
	/// Converts a pixel size of art loaded at the current tier to the size of the original art.
	/// </summary>
	public static int GetOriginalTextureSize(int pixels)
	{
		return Mathf.RoundToInt(pixels / GetTextureScale(Config.instance.textureQuality));
	}

	/// <summary>
	/// Converts a pixel size of art loaded at the current tier to menu units, so a widget keeps its
	/// size whatever tier its atlas was loaded at.
	/// </summary>
	public static int GetMenuWidgetSize(int pixels)
	{
		float scale = textureScales[(int)Config.TextureQuality.Medium] / GetTextureScale(Config.instance.textureQuality);
		return Mathf.RoundToInt(pixels * scale);
	}

	private static float GetTextureScale(Config.TextureQuality quality)
	{
		int index = Mathf.Clamp((int)quality, 0, textureScales.Length - 1);
		return textureScales[index];
	}

	public static string GetTextureQualityText()
	{
		return GetTextureQualityText(Config.instance.textureQuality);
	}

	public static string GetTextureQualityText(Config.TextureQuality quality)
	{
		if (quality == Config.TextureQuality.Unknown)
		{
			quality = device.wantedQuality;
		}
		return scaleSuffixes[Mathf.Clamp((int)quality, 0, scaleSuffixes.Length - 1)];
	}

	/// <summary>
	/// Returns the quality the device grants: the debug override if one is set, otherwise the
	/// request capped at the device's highest tier (Unknown asks for the device's own tier).
	/// </summary>
	public static Config.TextureQuality TrySetTextureQuality(Config.TextureQuality quality)
	{
		switch (DebugSettings.instance.textureQuality)
		{
		case DebugSettings.OverrideTextureQuality.High:
			return Config.TextureQuality.High;
		case DebugSettings.OverrideTextureQuality.Medium:
			return Config.TextureQuality.Medium;
		case DebugSettings.OverrideTextureQuality.Low:
			return Config.TextureQuality.Low;
		}

		if (quality == Config.TextureQuality.Unknown)
		{
			return device.wantedQuality;
		}
		if ((int)quality > (int)device.maxQuality)
		{
			return device.maxQuality;
		}
		return quality;
	}

	public static void SetHalfFrameRate()
	{
		Application.targetFrameRate = halfFrameRate;
	}

	public static void SetFullFrameRate()
	{
		Application.targetFrameRate = fullFrameRate;
	}
}
