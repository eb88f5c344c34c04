using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Menu shown over a paused race: resume, restart, or leave to the main menu. GameSystem
/// preloads it hidden at race start and pushes it with Show when the race is paused; the race
/// resumes once the menu stack is empty again. The top bar shows the options button over it.
/// </summary>
public class PauseMenu : Menu
{
	[SerializeField]
	private TurboLabel titleLabel;
	[SerializeField]
	private TurboLabel trackNameLabel;
	[SerializeField]
	private TurboLabel opponentsLabel;
	[SerializeField]
	private MenuButton resumeButton;
	[SerializeField]
	private TurboLabel resumeLabel;
	[SerializeField]
	private MenuButton restartButton;
	[SerializeField]
	private TurboLabel restartLabel;
	[SerializeField]
	private MenuButton exitButton;
	[SerializeField]
	private TurboLabel exitLabel;

	private TrackDescriptor track;
	private List<Bike> bikes;

	public static PauseMenu Create(TrackDescriptor track, List<Bike> bikes)
	{
		PauseMenu menu = MonoSingleton<MenuSystem>.instance.CreateMenu<PauseMenu>();
		menu.Init(track, bikes);
		return menu;
	}

	void Init(TrackDescriptor track, List<Bike> bikes)
	{
		this.track = track;
		this.bikes = bikes;

		WireButton(resumeButton, "Resume");
		WireButton(restartButton, "Restart");
		WireButton(exitButton, "Exit");

		titleLabel.text = Language.GetTranslatedText("MENU_PAUSE_TITLE");
		resumeLabel.text = Language.GetTranslatedText("MENU_PAUSE_RESUME_BUTTON");
		restartLabel.text = Language.GetTranslatedText("MENU_PAUSE_RESTART_BUTTON");
		exitLabel.text = Language.GetTranslatedText("MENU_PAUSE_EXIT_BUTTON");
	}

	static void WireButton(MenuButton button, string functionName)
	{
		if (button != null && string.IsNullOrEmpty(button.functionName))
		{
			button.functionName = functionName;
		}
	}

	public void Show()
	{
		UpdateLabels();
		MonoSingleton<GameSoundManager>.instance.PlayPauseMenuAppear();
		MonoSingleton<MenuSystem>.instance.Push(this);
	}

	void UpdateLabels()
	{
		trackNameLabel.text = track != null ? track.name : string.Empty;

		// The ghosts and opponents raced against, by name.
		List<string> names = new List<string>();
		if (bikes != null)
		{
			foreach (Bike bike in bikes)
			{
				if (bike != null && bike.isReplay && bike.playerInformation != null && !string.IsNullOrEmpty(bike.playerInformation.username))
				{
					names.Add(bike.playerInformation.username);
				}
			}
		}
		opponentsLabel.text = names.Count > 0 ? Language.GetTranslatedText("MENU_PAUSE_OPPONENTS", string.Join(", ", names.ToArray())) : string.Empty;
	}

	public override void OnEnter()
	{
		base.OnEnter();
		TopBar.instance.SlideFast(true);
	}

	public override void OnClickBack()
	{
		OnClickResume();
	}

	void OnClickResume()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		if (menuSystem.IsTransitioning() || menuSystem.Peek() != this)
		{
			return;
		}

		MonoSingleton<GameSoundManager>.instance.PlayPauseMenuDisappear();
		TopBar.instance.SlideFast(false);
		menuSystem.Pop();
	}

	/// <summary>
	/// RestartTrack pops the menu and restarts when the race allows it.
	/// </summary>
	void OnClickRestart()
	{
		if (MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			return;
		}

		MonoSingleton<GameSoundManager>.instance.PlayPauseMenuDisappear();
		EndScreenTools.RestartTrack();
	}

	/// <summary>
	/// While the race clock runs the player is asked to confirm.
	/// </summary>
	void OnClickExit()
	{
		if (MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			return;
		}

		EndScreenTools.AskToLeaveRace(EndScreenTools.ExitToMenu);
	}
}
