/*
 * Builds an options screen at runtime by cloning hidden prefab controls into a scroll view, one
 * row per setting under category headings. Every Create method moves a shared position cursor
 * down, places a label and a control, and wires the control's onChange to a lambda that writes the
 * value into Config. Init chooses which categories to build; Start hides the prefabs and builds
 * all categories if Init was not called first. Some graphics changes raise restart and reload
 * flags. OnClickBack saves the config and then uses those flags to reload asset bundles, restart
 * gameplay, reload the menu scene or just close.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class OptionsPopup : Popup
{
	/// <summary>
	/// Raised by the graphics sliders and read in OnClickBack; nothing here clears them once set.
	/// </summary>
	bool needToRestartGamePlay = false;
	bool needToRestartMenuScene = false;
	bool needToReloadAssetBundles = false;


	/// <summary>
	/// Templates are hidden in Start; each clone is activated explicitly when its row is created.
	/// </summary>
	public GameObject[] prefabs;

	public TurboLabel categoryPrefab;
	public float categoryPositionX;
	public float categoryOffsetY;

	public TurboLabel labelPrefab;
	public float labelPositionX;
	public float controlsPositionX;
	public float controlsOffsetY;

	public UISlider sliderPrefab;
	public TurboLabel sliderLabelPrefab;
	public float sliderLabelOffsetX;

	public UIToggle checkboxPrefab;
	public float checkboxNextLabelOffsetX;

	public UIScrollView scrollView;

	bool isInitialized = false;
	/// <summary>
	/// Vertical cursor in scroll-view local space; it only decreases, and each row or category
	/// subtracts its offset before placing.
	/// </summary>
	float position;
	/// <summary>
	/// Incremented once per radio set, so the first set gets group 1 and each later set gets its
	/// own number.
	/// </summary>
	int radiobuttonGroup;

	public void Init(bool language, bool sound, bool controls, bool graphics)
	{
		if (language)
		{
			CreateLanguage();
		}

		if (sound)
		{
			CreateSound();
		}

		if (controls)
		{
			CreateControls();
		}

		if (graphics)
		{
			CreateGraphics();
		}

		isInitialized = true;
	}

	protected override void Start()
	{
		base.Start();

		foreach (var gameObject in prefabs)
		{
			gameObject.SetActive(false);
		}

		// The cursor is reset before the fallback Init below so that its rows start from the top.
		position = 0;
		// When the caller has not called Init already, all four categories are built.
		if (!isInitialized)
		{
			var settings = DebugSettings.instance;
			Init(true, true, true, true);
		}
	}

	public override void OnClickBack()
	{
		// Config is saved before any reload or restart below, so the new values are stored first.
		Config.instance.Save();
		if (needToReloadAssetBundles)
		{
			GameResources.ReloadAssetBundles(SceneLoader.newTextureQuality);
			GameResources.DownloadAssetBundles();
		}
		// A gameplay restart takes priority and returns without base back handling; a menu restart
		// happens only outside the game scene, and otherwise the popup closes normally.
		if (needToRestartGamePlay && MonoSingleton<GameSystem>.hasInstance)
		{
			RestartGameplay();
			return;
		}
		if (needToRestartMenuScene)
		{
			if (SceneManager.GetActiveScene().name != Scenes.gameScene)
			{
				RestartMenuScene();
				return;
			}
		}
		base.OnClickBack();
	}

	void RestartGameplay()
	{
		GameSystem gs = MonoSingleton<GameSystem>.instance;
		// Restarts the current level with the same mode, track, settings and opponents.
		GameSystem.StartLevel(gs.gameMode, gs.currentTrackDescriptor, gs.settings, gs.opponents);
	}

	void RestartMenuScene()
	{
		SceneLoader.Load(Scenes.menuScene,
			() =>
			{
				// Pushes MainMenu once the menu scene has loaded.
				MonoSingleton<MenuSystem>.instance.Push("MainMenu");
			}
		);
	}

	private void OnValidate()
	{
	}

	void CreateLanguage()
	{
		CreateCategory("Language");
		CreateRadiobuttons(new string[] {"English", "Swedish", "Derpish", "Elvish", "Klingon", "Ching Chong"}, 0, true, (checkbox, index) => 
			{
			}
		);
	}

	void CreateSound()
	{
		Config config = Config.instance;

		CreateCategory("Sound");
		// Turning effects on also loads the bike sounds; turning them off only clears the flag.
		CreateCheckbox("Enable Sound Effects", config.enableSound, (checkbox) =>
			{
				config.enableSound = checkbox.value;
				if (checkbox.value)
				{
					BikeSound.LoadSounds();
				}
			}
		);
		CreateSlider("Effects Volume", config.soundVolume, (slider, label) =>
			{
				config.soundVolume = slider.value;
			}
		);
		CreateCheckbox("Enable Music", config.enableMusic, (checkbox) =>
			{
				config.enableMusic = checkbox.value;
			}
		);
		CreateSlider("Music Volume", config.musicVolume, (slider, label) =>
			{
				// Music volume is pushed to the sound manager at once, while effects volume is
				// only stored in Config.
				config.musicVolume = slider.value;
				MonoSingleton<GameSoundManager>.instance.UpdateAmbientVolume();
			}
		);
		// Index 0 is the male voice, matching the starting selection; only the toggle that turns
		// on writes the config, so the one turning off in the same group is ignored.
		CreateRadiobuttons(new string[] { "Male voice", "Female voice" }, config.useMaleVoice ? 0 : 1, true, (checkbox, index) =>
			{
				if (checkbox.value)
				{
					config.useMaleVoice = (index == 0);
				}
			}
		);
	}

	void CreateControls()
	{
		CreateCategory("Controls");

		CreateCheckbox("Flip Buttons Right/Left", Config.instance.pedalOnRight,
			(checkbox) =>
			{
				Config.instance.pedalOnRight = checkbox.value;
			}
		);
	}

	void CreateGraphics()
	{
		CreateCategory("Graphics");

		//Texture quality
		{
			int textureQualityMax = 2;
			// The enum value is mapped into the slider's 0..1 range and back; with a max of 2,
			// quality 1 starts at 0.5, and a slider at 0.8 gives Lerp 1.6, which rounds to 2.
			CreateSlider("Texture Quality", Mathf.InverseLerp(0, textureQualityMax, (int)Config.instance.textureQuality),
				(slider, label) =>
				{
					Config.TextureQuality quality = (Config.TextureQuality)Mathf.RoundToInt(Mathf.Lerp(0, textureQualityMax, slider.value));
					if (quality != Config.instance.textureQuality)
					{
						needToRestartGamePlay = true;
						needToRestartMenuScene = true;
						needToReloadAssetBundles = true;
					}
					// Texture quality is stored in SceneLoader.newTextureQuality rather than in
					// Config; OnClickBack passes it on when it reloads asset bundles.
					SceneLoader.newTextureQuality = quality;
					label.text = quality.ToString();
				}
			);
		}

		//Decoration quality
		{
			int decorationQualityMax = 1;
			CreateSlider("Decoration Quality", Mathf.InverseLerp(0, decorationQualityMax, (int)Config.instance.decorationQuality),
				(slider, label) =>
				{
					Config.DecorationQuality quality = (Config.DecorationQuality)Mathf.RoundToInt(Mathf.Lerp(0, decorationQualityMax, slider.value));
					if (quality != Config.instance.decorationQuality)
					{
						needToRestartGamePlay = true;
						needToRestartMenuScene = true;
					}
					Config.instance.decorationQuality = quality;
					label.text = Config.instance.decorationQuality.ToString();
				}
			);
		}

		//Shadow quality
		{
			// The max comes from the number of enum values, so four values give the range 0..3;
			// this relies on the values running from 0 without gaps.
			int shadowQualityMax = Enum.GetValues(typeof(Config.ShadowQuality)).Length - 1;
			CreateSlider("Shadow Quality", Mathf.InverseLerp(0, shadowQualityMax, (int)Config.instance.shadowQuality),
				(slider, label) =>
				{
					Config.ShadowQuality quality = (Config.ShadowQuality)Mathf.RoundToInt(Mathf.Lerp(0, shadowQualityMax, slider.value));
					if (quality != Config.instance.shadowQuality)
					{
						// A shadow change asks only for a gameplay restart, not a menu restart or
						// an asset bundle reload.
						needToRestartGamePlay = true;
					}
					Config.instance.shadowQuality = quality;
					label.text = Config.instance.shadowQuality.ToString();
				}
			);
		}
		CreateCheckbox("Preserve Energy", Config.instance.useLowerFps,
				(checkbox) =>
				{
					if (Config.instance.useLowerFps != checkbox.value)
						Config.instance.useLowerFps = checkbox.value;
				}
			);
		CreateCheckbox("Debug Recording", Config.instance.debugRecording,
				(checkbox) =>
				{
					if (Config.instance.debugRecording != checkbox.value)
						Config.instance.debugRecording = checkbox.value;
				}
			);

		//Recording quality
		{
			int recordingQualityMax = 4;
			CreateSlider("Recording Quality", Mathf.InverseLerp(0, recordingQualityMax, (int)Config.instance.recordingQuality),
				(slider, label) =>
				{
					Config.RecordingQuality quality = (Config.RecordingQuality)Mathf.RoundToInt(Mathf.Lerp(0, recordingQualityMax, slider.value));
					// Recording settings raise no restart flags; they only write Config and
					// refresh the value label.
					Config.instance.recordingQuality = quality;
					label.text = Config.instance.recordingQuality.ToString();
				}
			);
		}

		//Recording FPS
		{
			int recordingFpsMin = Config.recordingFpsMin;
			int recordingFpsMax = Config.recordingFpsMax;

			CreateSlider("Recording FPS", Mathf.InverseLerp(recordingFpsMin, recordingFpsMax, Config.instance.recordingFps),
				(slider, label) =>
				{
					// Maps linearly between the configured bounds; if they were 10 and 30, a
					// slider value of 0.5 would give 20.
					int fps = Mathf.RoundToInt(Mathf.Lerp(recordingFpsMin, recordingFpsMax, slider.value));
					Config.instance.recordingFps = fps;
					label.text = Config.instance.recordingFps.ToString();
				}
			);
		}
	}

	void CreateCategory(string label)
	{
		// Headings use their own spacing, subtracted before placement just as for control rows.
		position -= categoryOffsetY;

		TurboLabel l = Instantiate(categoryPrefab);
		scrollView.transform.AddChild(l.transform);
		l.gameObject.SetActive(true);
		l.text = label;
		l.transform.localPosition = new Vector3(categoryPositionX, position);
	}

	/// <summary>
	/// Places a title label and a value label on one new row and returns the value label so the
	/// caller can update it.
	/// </summary>
	TurboLabel CreateLabel(string title, string defaultValue = "")
	{
		position -= controlsOffsetY;
		CreateControlLabel(title);

		TurboLabel l = Instantiate(sliderLabelPrefab);
		scrollView.transform.AddChild(l.transform);
		l.gameObject.SetActive(true);
		l.text = defaultValue;
		l.transform.localPosition = new Vector3(controlsPositionX + sliderLabelOffsetX, position);

		return l;
	}

	void CreateControlLabel(string label, float offset = 0)
	{
		TurboLabel l = Instantiate(labelPrefab);
		scrollView.transform.AddChild(l.transform);
		l.gameObject.SetActive(true);
		l.text = label;
		l.transform.localPosition = new Vector3(labelPositionX + offset, position);
	}

	/// <summary>
	/// Row layout: the control label sits at labelPositionX, the slider at controlsPositionX and
	/// the value label further right by sliderLabelOffsetX, all at the new cursor height.
	/// </summary>
	void CreateSlider(string label, float startValue, Action<UISlider, TurboLabel> onChange)
	{
		position -= controlsOffsetY;
		CreateControlLabel(label);
		UISlider slider = Instantiate(sliderPrefab);
		scrollView.transform.AddChild(slider.transform);
		slider.gameObject.SetActive(true);
		// The start value is set before the row's callback is attached.
		slider.value = startValue;
		slider.transform.localPosition = new Vector3(controlsPositionX, position);

		//Add slider label
		TurboLabel lbl = Instantiate(sliderLabelPrefab);
		scrollView.transform.AddChild(lbl.transform);
		lbl.gameObject.SetActive(true);
		lbl.text = string.Empty;
		lbl.transform.localPosition = new Vector3(controlsPositionX + sliderLabelOffsetX, position);

		// Existing onChange entries on the clone are cleared first so that only this row's
		// callback is attached; it receives both the slider and its value label.
		slider.onChange.Clear();
		slider.onChange.Add(new EventDelegate(() =>
			{
				onChange(slider, lbl);
			}));
	}

	void CreateCheckbox(string label, bool startValue, Action<UIToggle> onChange)
	{
		position -= controlsOffsetY;
		CreateControlLabel(label);
		UIToggle checkbox = Instantiate(checkboxPrefab);
		scrollView.transform.AddChild(checkbox.transform);
		checkbox.gameObject.SetActive(true);
		checkbox.value = startValue;
		checkbox.transform.localPosition = new Vector3(controlsPositionX, position);

		checkbox.onChange.Clear();
		checkbox.onChange.Add(new EventDelegate(() =>
			{
				onChange(checkbox);
			})
		);
	}

	/// <summary>
	/// With secondColumn, entries pair up per row: even indexes start a new row at the normal X,
	/// and odd ones share that row shifted right by checkboxNextLabelOffsetX, so six labels make
	/// three rows.
	/// </summary>
	void CreateRadiobuttons(string[] labels, int selectedIndex, bool secondColumn, Action<UIToggle, int> onChange)
	{
		radiobuttonGroup++;

		for (int i = 0; i < labels.Length; i++)
		{
			bool addPosition = (!secondColumn || i % 2 == 0); //break line every second row if secondColumn is true
			if (addPosition)
			{
				position -= controlsOffsetY;
			}
			CreateControlLabel(labels[i], addPosition ? 0 : checkboxNextLabelOffsetX);
			UIToggle checkbox = Instantiate(checkboxPrefab);
			scrollView.transform.AddChild(checkbox.transform);
			checkbox.gameObject.SetActive(true);
			// A shared group number makes the toggles in one set mutually exclusive.
			checkbox.group = radiobuttonGroup;
			checkbox.value = (i == selectedIndex);
			float controlOffsetXAddition = addPosition ? controlsPositionX : controlsPositionX + checkboxNextLabelOffsetX;
			checkbox.transform.localPosition = new Vector3(controlOffsetXAddition, position);

			checkbox.onChange.Clear();
			// Copies the loop index so each lambda keeps its own value instead of sharing i.
			int index = i;
			checkbox.onChange.Add(new EventDelegate(() =>
				{
					onChange(checkbox, index);
				}));
		}
	}
}
