/*
 * Builds the options screen in Awake. Each toggle starts from its Config value and writes its new
 * value straight back on change. The two voice toggles share one group so they act as one choice,
 * and the language and restore-purchases buttons get a handler name when none is set. UpdateTexts
 * fills every label and records the language it used. Update compares that record with the current
 * language each frame and refills the labels when they differ. Config.Save is called when the
 * player presses back.
 */
using UnityEngine;

/// <summary>
/// The player's settings screen, pushed by the top bar's options button (in the menus and over
/// the pause menu): sound, music, announcer voice, control layout, rockets, language and restoring
/// store purchases. Each change is written to Config at once; back saves and leaves.
/// </summary>
public class OptionsMenu : Menu
{
	/// <summary>
	/// Group id given to both voice toggles in Awake.
	/// </summary>
	const int voiceToggleGroup = 41;

	[SerializeField]
	private TurboLabel titleLabel;

	[SerializeField]
	private UIToggle soundToggle;
	[SerializeField]
	private TurboLabel soundLabel;
	[SerializeField]
	private UIToggle musicToggle;
	[SerializeField]
	private TurboLabel musicLabel;
	[SerializeField]
	private UIToggle maleVoiceToggle;
	[SerializeField]
	private TurboLabel maleVoiceLabel;
	[SerializeField]
	private UIToggle femaleVoiceToggle;
	[SerializeField]
	private TurboLabel femaleVoiceLabel;
	[SerializeField]
	private UIToggle pedalOnRightToggle;
	[SerializeField]
	private TurboLabel pedalOnRightLabel;
	[SerializeField]
	private UIToggle diagonalControlsToggle;
	[SerializeField]
	private TurboLabel diagonalControlsLabel;
	[SerializeField]
	private UIToggle rocketsToggle;
	[SerializeField]
	private TurboLabel rocketsLabel;

	[SerializeField]
	private MenuButton languageButton;
	[SerializeField]
	private TurboLabel languageLabel;
	[SerializeField]
	private MenuButton restorePurchasesButton;
	[SerializeField]
	private TurboLabel restorePurchasesLabel;

	private LanguageCode shownLanguage;

	void Awake()
	{
		Config config = Config.instance;

		// Turning sound on also loads the bike sounds at that moment.
		SetupToggle(soundToggle, config.enableSound, value =>
		{
			config.enableSound = value;
			if (value)
			{
				BikeSound.LoadSounds();
			}
		});
		SetupToggle(musicToggle, config.enableMusic, value => config.enableMusic = value);
		SetupToggle(pedalOnRightToggle, config.pedalOnRight, value => config.pedalOnRight = value);
		SetupToggle(diagonalControlsToggle, config.diagonalControls, value => config.diagonalControls = value);
		SetupToggle(rocketsToggle, config.enableRockets, value => config.enableRockets = value);

		// The two voices are one choice.
		maleVoiceToggle.group = voiceToggleGroup;
		femaleVoiceToggle.group = voiceToggleGroup;
		// Only the toggle being switched on writes Config, so the partner toggle switching off in
		// the same group does not undo the choice.
		SetupToggle(maleVoiceToggle, config.useMaleVoice, value =>
		{
			if (value)
			{
				config.useMaleVoice = true;
			}
		});
		// Starts as the inverse of the male toggle, so exactly one of the two voice toggles starts
		// on.
		SetupToggle(femaleVoiceToggle, !config.useMaleVoice, value =>
		{
			if (value)
			{
				config.useMaleVoice = false;
			}
		});

		// Names are only filled when empty, so a name already set on the button is kept.
		if (string.IsNullOrEmpty(languageButton.functionName))
		{
			languageButton.functionName = "Language";
		}
		if (string.IsNullOrEmpty(restorePurchasesButton.functionName))
		{
			restorePurchasesButton.functionName = "RestorePurchases";
		}

		UpdateTexts();
	}

	static void SetupToggle(UIToggle toggle, bool startValue, System.Action<bool> onChange)
	{
		toggle.value = startValue;
		// Clearing first drops any earlier delegates, so each toggle calls only this handler. The
		// delegate reads toggle.value at change time rather than startValue.
		toggle.onChange.Clear();
		toggle.onChange.Add(new EventDelegate(() => onChange(toggle.value)));
	}

	/// <summary>
	/// All texts, again after the language was switched.
	/// </summary>
	void UpdateTexts()
	{
		// Recorded first, so Update stops refilling once the labels match the current language.
		shownLanguage = Language.CurrentLanguage();

		titleLabel.text = Language.GetTranslatedText("MENU_OPTIONS_TITLE");
		soundLabel.text = Language.GetTranslatedText("MENU_OPTIONS_SOUND");
		musicLabel.text = Language.GetTranslatedText("MENU_OPTIONS_MUSIC");
		maleVoiceLabel.text = Language.GetTranslatedText("MENU_OPTIONS_MALE_VOICE");
		femaleVoiceLabel.text = Language.GetTranslatedText("MENU_OPTIONS_FEMALE_VOICE");
		pedalOnRightLabel.text = Language.GetTranslatedText("MENU_OPTIONS_PEDAL_ON_RIGHT");
		diagonalControlsLabel.text = Language.GetTranslatedText("MENU_OPTIONS_DIAGONAL_CONTROLS");
		rocketsLabel.text = Language.GetTranslatedText("MENU_OPTIONS_ROCKETS");
		languageLabel.text = Language.GetTranslatedText("MENU_OPTIONS_LANGUAGE");
		restorePurchasesLabel.text = Language.GetTranslatedText("MENU_OPTIONS_RESTORE_PURCHASES");
	}

	protected override void Update()
	{
		base.Update();

		// The language popup switches the language while this menu stays on screen.
		if (shownLanguage != Language.CurrentLanguage())
		{
			UpdateTexts();
		}
	}

	void OnClickLanguage()
	{
		SelectLanguagePopup.ShowPopup();
	}

	void OnClickRestorePurchases()
	{
		MonoSingleton<Purchases>.instance.RestorePurchases();
	}

	public override void OnClickBack()
	{
		// Settings are written before the base back handler leaves the menu.
		Config.instance.Save();
		base.OnClickBack();
	}
}
