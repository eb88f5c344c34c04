/*
 * GameSystem drives the HUD: LevelLoaded builds the start line riders and tutorial bubbles and
 * shows the race buttons, and RestartLevel resets them without rebuilding the bubbles. While a
 * level is loaded, Update redraws the clock and laps, refreshes the rocket button and aims the
 * arrows each frame. CreateOpponentArrow sets both the arrow clones and arrowPlayer, and Update
 * only aims arrows while arrowPlayer is set. lastRocketCount caches the shown count, so the label
 * text changes only when the count does.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The race's overlay: race clock, laps left, rocket count, the touch buttons, arrows pointing at
/// ghosts off screen, the start line riders (StartUi), the handicap button and the tutorial
/// bubbles.
/// </summary>
public class HUD : MonoBehaviour
{
	public GameHandicap gameHandicap;
	public StartUi startUi;
	public TouchController touchController;
	public UICamera uiCamera;

	[SerializeField] GameObject hudRoot;
	[SerializeField] GameObject raceButtonsRoot;
	[SerializeField] GameObject rocketButton;
	[SerializeField] TurboLabel raceTimeLabel;
	[SerializeField] TurboLabel lapsLabel;
	[SerializeField] TurboLabel rocketCountLabel;
	[SerializeField] OpponentArrow opponentArrowTemplate;

	[Header("Tutorial bubbles")]
	[SerializeField] Transform tutorialRoot;
	[SerializeField] Transform pedalButton;
	[SerializeField] Transform restartButton;
	[SerializeField] Transform[] restartButtonChildren;
	[SerializeField] float restartLowAlpha;
	[SerializeField] float restartHighAlpha;
	[SerializeField] Transform downButtonVertical;
	[SerializeField] Transform downButtonDiagonal;
	[SerializeField] Transform upButtonVertical;
	[SerializeField] Transform upButtonDiagonal;
	[SerializeField] Transform backflipButton;
	[SerializeField] Animator downButtonVerticalHighlight;
	[SerializeField] Animator downButtonDiagonalHighlight;
	[SerializeField] Animator upButtonVerticalHighlight;
	[SerializeField] Animator upButtonDiagonalHighlight;

	readonly List<OpponentArrow> opponentArrows = new List<OpponentArrow>();
	readonly List<TutorialBubble> tutorialBubbles = new List<TutorialBubble>();
	PlayerBike arrowPlayer;
	/// <summary>
	/// -1 matches no real count, so the next UpdateRocketCount always writes the label.
	/// </summary>
	int lastRocketCount = -1;

	public bool isShowingRaceButtons { get; private set; }
	public bool isShowingHUD { get; private set; }

	void Awake()
	{
		opponentArrowTemplate.gameObject.SetActive(false);
		// Both flags start from the scene's active state, so they are right before the first Show
		// call.
		isShowingHUD = hudRoot.activeSelf;
		isShowingRaceButtons = raceButtonsRoot.activeSelf;
	}

	public void ShowHUD(bool show)
	{
		// The debug setting can hide the HUD even when shown is asked for. The flag then stays
		// false too.
		show = show && DebugSettings.instance.showHud;
		isShowingHUD = show;
		hudRoot.SetActive(show);
		// Bubbles are switched with the HUD so hidden bubbles do not keep running.
		for (int i = 0; i < tutorialBubbles.Count; i++)
			tutorialBubbles[i].enabled = show;
	}

	public void ShowRaceButtons(bool show)
	{
		isShowingRaceButtons = show;
		raceButtonsRoot.SetActive(show);
		// Touches still held when the buttons hide are released through the touch controller.
		if (!show)
			touchController.ReleaseAll();
	}

	public void UpdateRocketCount()
	{
		// The rocket button needs rockets enabled in the config, a GameSystem and a mode other
		// than the editor. The label below is still updated when the button is hidden.
		bool rocketsEnabled = Config.instance.enableRockets
			&& MonoSingleton<GameSystem>.hasInstance
			&& MonoSingleton<GameSystem>.instance.gameMode != GameSystem.GameMode.Editor;
		rocketButton.SetActive(rocketsEnabled);

		int count = MonoSingleton<LogicSystem>.instance.availableRockets;
		if (count != lastRocketCount)
		{
			lastRocketCount = count;
			rocketCountLabel.text = count.ToString();
		}
	}

	/// <summary>
	/// One arrow per ghost, pointing at it while it is off screen.
	/// </summary>
	public void CreateOpponentArrow(PlayerBike player, int count)
	{
		// Old arrows are destroyed first so that repeated calls do not pile up clones.
		for (int i = 0; i < opponentArrows.Count; i++)
			Destroy(opponentArrows[i].gameObject);
		opponentArrows.Clear();

		arrowPlayer = player;
		// With a null player no arrows remain, and Update stops aiming them.
		if (player == null)
			return;

		Transform parent = opponentArrowTemplate.transform.parent;
		for (int i = 0; i < count; i++)
		{
			// Clones share the template's parent. The template itself stays inactive after Awake
			// and is never aimed.
			OpponentArrow arrow = Instantiate(opponentArrowTemplate);
			arrow.transform.SetParent(parent, false);
			arrow.name = "OpponentArrow" + i;
			arrow.gameObject.SetActive(true);
			opponentArrows.Add(arrow);
		}
	}

	/// <summary>
	/// Called once the level and its bikes exist.
	/// </summary>
	public void LevelLoaded()
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;

		startUi.Init(PublicProfile.GetMe(), gameSystem.opponents);
		CreateTutorialBubbles(gameSystem);

		// Forces the rocket label to be rewritten for the new level even if the count is
		// unchanged.
		lastRocketCount = -1;
		UpdateRocketCount();
		// A race with no player bike, such as a watched replay, gets no race buttons.
		ShowRaceButtons(gameSystem.playerBike != null);
		UpdateLabels();
	}

	public void RestartLevel()
	{
		startUi.Reset();
		lastRocketCount = -1;
		UpdateRocketCount();
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		ShowRaceButtons(gameSystem.playerBike != null);
		UpdateLabels();
	}

	void CreateTutorialBubbles(GameSystem gameSystem)
	{
		// Bubbles from an earlier level are destroyed. The list is rebuilt only here, so
		// RestartLevel keeps the current ones.
		for (int i = 0; i < tutorialBubbles.Count; i++)
			Destroy(tutorialBubbles[i].gameObject);
		tutorialBubbles.Clear();

		// Without a player bike, or while watching a replay, no bubbles are made.
		if (gameSystem.playerBike == null || gameSystem.isWatchingReplay)
			return;

		GameSystem.GameMode mode = gameSystem.gameMode;
		TrackDescriptor track = gameSystem.currentTrackDescriptor;

		if (TutorialBubble.IsTrackWithPedalTutorial(mode, track))
		{
			tutorialBubbles.Add(TutorialBubble.Create(tutorialRoot).InitPedalTutorial(pedalButton));
		}
		if (TutorialBubble.IsTrackWithBikeControlTutorial(mode, track))
		{
			tutorialBubbles.Add(TutorialBubble.Create(tutorialRoot).InitBikeControlTutorial(
				downButtonVertical, downButtonDiagonal, upButtonVertical, upButtonDiagonal, backflipButton,
				downButtonVerticalHighlight, downButtonDiagonalHighlight, upButtonVerticalHighlight, upButtonDiagonalHighlight));
		}
		if (TutorialBubble.IsTrackWithRestartTutorial(mode, track))
		{
			tutorialBubbles.Add(TutorialBubble.Create(tutorialRoot).InitRestartButton(restartButton, restartButtonChildren, restartLowAlpha, restartHighAlpha));
		}
	}

	void UpdateLabels()
	{
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;

		// After the finish the final player time is shown, if there is one. Otherwise the running
		// race clock is shown.
		float time = logicSystem.hasCrossedFinishLine && logicSystem.playerTime.HasValue ? logicSystem.playerTime.Value : logicSystem.raceClock;
		// Before the start the clock is 0, which is no valid race time but still reads as one.
		raceTimeLabel.text = RaceTimeUtil.FormatTime(time, "0:00.000");

		// Without a level or track, the race counts as one lap and the label is hidden.
		int numLaps = gameSystem.level != null && gameSystem.level.track != null ? gameSystem.level.track.numLaps : 1;
		lapsLabel.gameObject.SetActive(numLaps > 1);
		// Shows laps left counting the current one: with 3 laps, lap 1 shows 3 and lap 3 shows 1.
		if (numLaps > 1)
			lapsLabel.text = Language.GetTranslatedText("GENERAL_TRACK_LAPS", numLaps - logicSystem.currentLap + 1);
	}

	void Update()
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.weakInstance;
		// Nothing is drawn until a GameSystem exists and has its level loaded.
		if (gameSystem == null || !gameSystem.isLevelLoaded)
			return;

		UpdateLabels();
		UpdateRocketCount();

		if (arrowPlayer != null)
		{
			// Arrow i follows replay bike i. If there are fewer bikes than arrows, the extra
			// arrows keep their last state.
			int count = Mathf.Min(opponentArrows.Count, gameSystem.replayBikes.Count);
			for (int i = 0; i < count; i++)
				opponentArrows[i].Set(gameSystem.replayBikes[i], arrowPlayer);
		}
	}
}
