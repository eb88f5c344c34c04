/*
 * A hint bubble is spawned from a prefab, pinned to a HUD button, and each frame decides whether
 * to show its text and flash the button red, based on race state, bike position and the track's
 * tutorial triggers. The static Is... checks decide, per game mode and track, which tutorials
 * apply. Create must come first because it captures the prefab scale that every later scaling step
 * multiplies. One Init method then picks the Type, text key and followed transform. Localize,
 * UpdateScale and UpdateButtonLocations can be re-run after language, HUD scale or control
 * settings change.
 */
using UnityEngine;

public class TutorialBubble : MonoBehaviour
{
	/// <summary>
	/// Selects which branch of Update runs and which highlight UpdateButtonLocations toggles.
	/// </summary>
	enum Type
	{
		Pedal,
		Down,
		Up,
		DownAir,
		Backflip,
		BackflipMission,
		Restart
	}

	[SerializeField] GameObject pedalRoot;
	[SerializeField] GameObject horizontalRoot;
	[SerializeField] GameObject restartRoot;
	[SerializeField] TurboLabel pedalText;
	[SerializeField] TurboLabel horizontalText;
	[SerializeField] TurboLabel restartText;
	[SerializeField] Animator animator;
	[SerializeField] UIPanel panel;

	/// <summary>
	/// Set only by InitRestartButton and read only by the Restart branch of Update.
	/// </summary>
	Animator restartAnimator;
	Transform[] restartButtonChildren;
	float restartLowAlpha;
	float restartHighAlpha;

	/// <summary>
	/// Resolved on every access, so changing diagonalControls and then calling
	/// UpdateButtonLocations retargets the bubble without another Init.
	/// </summary>
	Transform upButton { get { return Config.instance.diagonalControls ? upButtonDiagonal : upButtonVertical; }}
	Transform downButton { get { return Config.instance.diagonalControls ? downButtonDiagonal : downButtonVertical; }}

	Animator upButtonHighlight { get { return Config.instance.diagonalControls ? upButtonDiagonalHighlight : upButtonVerticalHighlight; }}
	Animator downButtonHighlight { get { return Config.instance.diagonalControls ? downButtonDiagonalHighlight : downButtonVerticalHighlight; }}

	/// <summary>
	/// Assigned only by InitBikeControlTutorial, and read only by the Up, Down and DownAir paths
	/// that this method alone selects.
	/// </summary>
	Transform upButtonVertical;
	Transform upButtonDiagonal;
	Transform downButtonVertical;
	Transform downButtonDiagonal;
	Animator upButtonVerticalHighlight;
	Animator upButtonDiagonalHighlight;
	Animator downButtonVerticalHighlight;
	Animator downButtonDiagonalHighlight;

	/// <summary>
	/// Defaults to Pedal, the enum's first value, until an Init method assigns it.
	/// </summary>
	Type type;
	/// <summary>
	/// Localize uses the parameterised translation whenever textParameter is non-null; only the
	/// pedal and backflip-mission setups assign it.
	/// </summary>
	string textKey;
	string textParameter;
	/// <summary>
	/// All three start at 1, so UpdateScale leaves initialScale unchanged until they are altered;
	/// flipX and flipControls only ever hold 1 or -1.
	/// </summary>
	float hudScale = 1;
	float flipX = 1;
	float flipControls = 1;
	bool isShowingText;
	/// <summary>
	/// Zero until Create captures the prefab's local scale.
	/// </summary>
	Vector3 initialScale;
	Transform transformToFollow;

	/// <summary>
	/// Only Career and ReplayAttack qualify, and then any track whose filename starts with
	/// "tutorial_".
	/// </summary>
	public static bool IsTrackWithPedalTutorial(GameSystem.GameMode gameMode, TrackDescriptor track)
	{
		if(gameMode != GameSystem.GameMode.Career && gameMode != GameSystem.GameMode.ReplayAttack)
			return false;

		if(track.filename.StartsWith("tutorial_"))
			return true;

		return false;
	}

	/// <summary>
	/// Mission mode also qualifies here. Any track that requires backflips counts, and otherwise
	/// only the four named tutorial tracks do.
	/// </summary>
	public static bool IsTrackWithBikeControlTutorial(GameSystem.GameMode gameMode, TrackDescriptor track)
	{
		if(gameMode != GameSystem.GameMode.Career && 
			gameMode != GameSystem.GameMode.ReplayAttack &&
			gameMode != GameSystem.GameMode.Mission)
			return false;

		if(track.numBackflipsRequired > 0)
			return true;

		return track.filename == "tutorial_1" || track.filename == "tutorial_2" || track.filename == "tutorial_3" || track.filename == "tutorial_4";
	}

	public static bool IsTrackWithRestartTutorial(GameSystem.GameMode gameMode, TrackDescriptor track)
	{
		if(gameMode != GameSystem.GameMode.Career && gameMode != GameSystem.GameMode.ReplayAttack)
			return false;

		// Always show on the tutorials
		if(track.filename.StartsWith("tutorial_"))
			return true;

		// This boss track always shows the hint, whatever the profile count.
		if(track.filename == "boss6")
			return true;

		// Show up to 5 times
		return !MonoSingleton<PrivateProfile>.instance.HasSeenNumberOfTimes(restartTutorialKey, 5);
	}

	/// <summary>
	/// Scale is read before SetParent. Because worldPositionStays is false, the local scale is
	/// kept, so initialScale equals the prefab's value. Unscaled time keeps the bubble animating
	/// even when Time.timeScale is 0.
	/// </summary>
	public static TutorialBubble Create(Transform parent)
	{
		GameObject original = GameResources.Load<GameObject>("TutorialBubble");
		GameObject gameObject = Object.Instantiate(original);
		TutorialBubble tutorialBubble = gameObject.GetComponent<TutorialBubble>();
		tutorialBubble.initialScale = tutorialBubble.transform.localScale;
		tutorialBubble.transform.SetParent(parent, false);
		tutorialBubble.animator.updateMode = AnimatorUpdateMode.UnscaledTime;

		return tutorialBubble;
	}

	/// <summary>
	/// SetTextKey here activates the horizontal label. Localize still writes pedalText because the
	/// pedal root is active.
	/// </summary>
	public TutorialBubble InitPedalTutorial(Transform transformToFollow)
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		TrackDescriptor trackDescriptor = gameSystem.currentTrackDescriptor;

		pedalRoot.SetActive(true);
		horizontalRoot.SetActive(false);
		restartRoot.SetActive(false);

		type = Type.Pedal;
		textParameter = gameSystem.currentTrackDescriptor.numBackflipsRequired.ToString();
		SetTextKey(horizontalText, "TUTORIALBUBBLE_PEDAL");

		FollowTransform(transformToFollow);
		Localize();

		return this;
	}

	/// <summary>
	/// Both the vertical and diagonal variants are stored so the upButton and downButton properties
	/// can switch layouts later. A backflip requirement takes priority over the filename checks. If
	/// nothing matches, all roots stay hidden and type keeps its previous value.
	/// </summary>
	public TutorialBubble InitBikeControlTutorial(
		Transform downButtonVertical, 
		Transform downButtonDiagonal, 
		Transform upButtonVertical, 
		Transform upButtonDiagonal, 
		Transform backflipButton,
		Animator downButtonVerticalHighlight,
		Animator downButtonDiagonalHighlight,
		Animator upButtonVerticalHighlight,
		Animator upButtonDiagonalHighlight)
	{
		this.downButtonVertical = downButtonVertical;
		this.downButtonDiagonal = downButtonDiagonal;
		this.upButtonVertical = upButtonVertical;
		this.upButtonDiagonal = upButtonDiagonal;
		this.downButtonVerticalHighlight = downButtonVerticalHighlight;
		this.downButtonDiagonalHighlight = downButtonDiagonalHighlight;
		this.upButtonVerticalHighlight = upButtonVerticalHighlight;
		this.upButtonDiagonalHighlight = upButtonDiagonalHighlight;

		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		TrackDescriptor trackDescriptor = gameSystem.currentTrackDescriptor;
		Config config = Config.instance;

		pedalRoot.SetActive(false);
		horizontalRoot.SetActive(false);
		restartRoot.SetActive(false);

		if(trackDescriptor.numBackflipsRequired > 0)
		{
			if(MonoSingleton<GameProgress>.instance.hasUnlockedBackflips)
			{
				type = Type.BackflipMission;
				textParameter = gameSystem.currentTrackDescriptor.numBackflipsRequired.ToString();
				SetTextKey(horizontalText, "TUTORIALBUBBLE_BACKFLIPMISSION");
			}
			else
			{
				type = Type.Backflip;
				SetTextKey(horizontalText, "TUTORIALBUBBLE_BACKFLIP");
			}
			FollowTransform(backflipButton);
			horizontalRoot.SetActive(true);
			backflipButton.gameObject.SetActive(true);
		}
		else if(trackDescriptor.filename == "tutorial_1" || trackDescriptor.filename == "tutorial_4")
		{
			type = Type.Down;
			if(trackDescriptor.filename == "tutorial_1")
				SetTextKey(horizontalText, "TUTORIALBUBBLE_DOWNHILL");
			else if(trackDescriptor.filename == "tutorial_4")
				SetTextKey(horizontalText, "TUTORIALBUBBLE_WHOOPS");

			// One FlipX call after the field's initial 1 leaves flipX at -1, mirroring the bubble
			// for these buttons. A second call would toggle it back.
			FlipX();
			FollowTransform(downButton);
			horizontalRoot.SetActive(true);
		}
		else if(trackDescriptor.filename == "tutorial_2")
		{
			type = Type.Up;
			SetTextKey(horizontalText, "TUTORIALBUBBLE_JUMP");

			FlipX();
			FollowTransform(upButton);
			horizontalRoot.SetActive(true);
		}
		else if(trackDescriptor.filename == "tutorial_3")
		{
			type = Type.DownAir;
			SetTextKey(horizontalText, "TUTORIALBUBBLE_AIR_DOWN");

			FlipX ();
			FollowTransform(downButton);
			horizontalRoot.SetActive(true);
		}

		UpdateButtonLocations();
		Localize();

		return this;
	}

	/// <summary>
	/// The ShowText(false) call is a no-op on a fresh bubble because isShowingText already starts
	/// false. Restart keeps flipControls at 1, since UpdateButtonLocations skips that step for this
	/// type.
	/// </summary>
	public TutorialBubble InitRestartButton(Transform restartButton, Transform[] restartButtonChildren, float lowAlpha, float highAlpha)
	{
		type = Type.Restart;
		SetTextKey(restartText, "TUTORIALBUBBLE_RESTART");
		FollowTransform(restartButton);
		ShowText(false);

		pedalRoot.SetActive(false);
		horizontalRoot.SetActive(false);
		restartRoot.SetActive(true);

		UpdateButtonLocations();
		Localize();

		// The animator may be null if the button has none; Update checks for that before using it.
		restartAnimator = restartButton.GetComponent<Animator>();
		this.restartButtonChildren = restartButtonChildren;
		restartLowAlpha = lowAlpha;
		restartHighAlpha = highAlpha;

		return this;
	}

	/// <summary>
	/// Only the horizontal and restart labels are toggled. The key is only stored, so Localize must
	/// run afterwards for the text to change.
	/// </summary>
	void SetTextKey(TurboLabel label, string key)
	{
		textKey = key;
		horizontalText.gameObject.SetActive(horizontalText == label);
		restartText.gameObject.SetActive(restartText == label);
	}

	/// <summary>
	/// Re-translates the stored key in the new language.
	/// </summary>
	void ChangedLanguage(LanguageCode code)
	{
		Localize();
	}

	/// <summary>
	/// Gating uses activeSelf. pedalText is written whenever pedalRoot is active, while the other
	/// two labels depend on their own GameObjects.
	/// </summary>
	void Localize()
	{
		string text = textParameter == null ? Language.GetTranslatedText(textKey) : Language.GetTranslatedText(textKey, textParameter);
		if(pedalRoot.gameObject.activeSelf)
			pedalText.text = text;
		if(horizontalText.gameObject.activeSelf)
			horizontalText.text = text;
		if(restartText.gameObject.activeSelf)
			restartText.text = text;
	}

	/// <summary>
	/// Returns this so the call can be chained after an Init method.
	/// </summary>
	public TutorialBubble SetScale(float scale)
	{
		hudScale = scale;
		UpdateScale();
		return this;
	}

	/// <summary>
	/// This member hides Behaviour.enabled and only toggles the panel and labels, so Update keeps
	/// running. The Pedal branch reads panel.enabled to decide whether to force the text on while
	/// paused.
	/// </summary>
	public bool enabled
	{
		set
		{
			panel.enabled = value;
			horizontalText.enabled = value;
			restartText.enabled = value;
			pedalText.enabled = value; 
		}
	}

	/// <summary>
	/// Snaps the bubble at once; afterwards Update keeps it following only while the text is
	/// showing.
	/// </summary>
	void FollowTransform(Transform transformToFollow)
	{
		this.transformToFollow = transformToFollow;
		transform.position = transformToFollow.position;
	}

	void FlipX()
	{
		flipX = -flipX;
		UpdateScale();
	}

	/// <summary>
	/// flipControls becomes -1 when the pedal is on the right. For Up, Down and DownAir, the
	/// highlight matching the current layout is enabled and the target is refreshed; other types
	/// simply re-snap to their current target.
	/// </summary>
	public void UpdateButtonLocations()
	{
		Config config = Config.instance;
		if(type != Type.Restart)
			flipControls = config.pedalOnRight ? -1 : 1;
		UpdateScale();

		switch(type)
		{
			case Type.Up:
			{
				upButtonVerticalHighlight.gameObject.SetActive(!config.diagonalControls);
				upButtonDiagonalHighlight.gameObject.SetActive(config.diagonalControls);
				transformToFollow = upButton;
				break;
			}
			case Type.Down:
			case Type.DownAir:
			{
				downButtonVerticalHighlight.gameObject.SetActive(!config.diagonalControls);
				downButtonDiagonalHighlight.gameObject.SetActive(config.diagonalControls);
				transformToFollow = downButton;
				break;
			}
		}

		FollowTransform(transformToFollow);
	}

	/// <summary>
	/// Example: after FlipX, flipX is -1. With the pedal on the left, flipControls is 1, so safeX
	/// is -1 and the bubble's x scale is -initialScale.x times hudScale. Each label's x becomes
	/// -|x|, so the two signs cancel and the text reads normally. Using Abs keeps repeated calls
	/// from stacking flips.
	/// </summary>
	void UpdateScale()
	{
		float safeX = flipX * flipControls;
		transform.localScale = Vector3.Scale(initialScale, new Vector3(safeX, 1, 1)) * hudScale;
		Vector3 ts1 = horizontalText.transform.localScale;
		Vector3 ts2 = restartText.transform.localScale;
		Vector3 ts3 = pedalText.transform.localScale;
		ts1.x = Mathf.Abs(ts1.x) * safeX;
		ts2.x = Mathf.Abs(ts2.x) * safeX;
		ts3.x = Mathf.Abs(ts3.x) * safeX;
		horizontalText.transform.localScale = ts1;
		restartText.transform.localScale = ts2;
		pedalText.transform.localScale = ts3;
	}

	/// <summary>
	/// The guard sets the Animator bool only when the state actually changes, not every frame.
	/// </summary>
	void ShowText(bool show)
	{
		if(isShowingText == show)
			return;

		isShowingText = show;
		animator.SetBool("Active", show);
	}

	void FlashButtonRed(bool isRed)
	{
		animator.SetBool("Highlight Button", isRed);
	}

	/// <summary>
	/// Each type has its own visibility and flash rules. Afterwards the position follows the target
	/// only while text is visible.
	/// </summary>
	void Update()
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		LogicSystem logic = MonoSingleton<LogicSystem>.instance;
		switch(type)
		{
			case Type.Pedal:
			{
				// Before the start, the text shows while the clock is stopped. It is forced on
				// while paused with the panel enabled, or while the crashed ragdoll is idle. The
				// key swaps only while shown, for example on a pause mid-race, when the clock is
				// running and wasRaceClockRunning is false, it switches to RESUME.
				bool isClockRunning = logic.isRaceClockRunning;
				PlayerBike bike = gameSystem.playerBike;
				bool showText = !isClockRunning && !logic.hasCrossedFinishLine;
				// Always show it while paused.
				if(gameSystem.isPaused && panel.enabled)
					showText = true;
				if(bike.isCrashing && bike.isRagdollIdle)
					showText = true;
				if(showText && wasRaceClockRunning != isClockRunning)
				{
					wasRaceClockRunning = isClockRunning;
					SetTextKey(horizontalText, isClockRunning ? "TUTORIALBUBBLE_RESUME" : "TUTORIALBUBBLE_PEDAL");
					Localize();
				}
				ShowText(showText);
				break;
			}
			case Type.Down:
			{
				bool showText = !logic.hasCrossedFinishLine && !gameSystem.playerBike.isCrashing;
				ShowText(showText);
				if(downButtonHighlight.isInitialized)
					downButtonHighlight.SetBool("visible", showText);                
				// Red while the race is unfinished, down is not held, and the bike is inside a
				// down-to-whoops-end zone.
				FlashButtonRed(!logic.hasCrossedFinishLine && !gameSystem.controls.state.down && isPlayerInDownZone);
				break;
			}
			case Type.Up:
			{
				bool showText = logic.isRaceClockRunning && !logic.hasCrossedFinishLine && !gameSystem.playerBike.isCrashing;
				ShowText(showText);
				if(upButtonHighlight.isInitialized)
					upButtonHighlight.SetBool("visible", showText);
				PlayerBike bike = gameSystem.playerBike;
				TrackItems.TutorialTriggerItem activeTrigger = gameSystem.activeTutorialTrigger;
				bool isRed = false;
				if(activeTrigger != null && activeTrigger is TrackItems.TutorialTriggerUp)
				{
					// With distance equal to the trigger x minus the bike x, the button turns red
					// when -5 < distance < 1. For a trigger at 100, a bike at 103 gives -3, which
					// is red; a bike at 98 gives 2, which is not.
					float maxDistance = 1;
					float minDistance = 5;
					float distance = activeTrigger.trigger.transform.localPosition.x - bike.bikePosition.x;

					if(-minDistance < distance && distance < maxDistance)
						isRed = true;
				}
				FlashButtonRed(isRed);
				break;
			}
			case Type.DownAir:
			{
				bool showText = !logic.hasCrossedFinishLine && !gameSystem.playerBike.isCrashing;
				ShowText(showText);
				if(downButtonHighlight.isInitialized)
					downButtonHighlight.SetBool("visible", showText);
				PlayerBike bike = gameSystem.playerBike;
				TrackItems.TutorialTriggerItem activeTrigger = gameSystem.activeTutorialTrigger;
				bool isRed = false;
				if(activeTrigger != null && activeTrigger is TrackItems.TutorialTriggerDownLanding)
				{
					// Red from 20 units before to 30 units past the landing trigger while down is
					// not held.
					float maxDistance = 20;
					float minDistance = 30;
					float distance = activeTrigger.trigger.transform.localPosition.x - bike.bikePosition.x;
					if(-minDistance < distance && distance < maxDistance && !gameSystem.controls.state.down)
						isRed = true;
				}
				FlashButtonRed(isRed);
				break;
			}
			case Type.Backflip:
			{
				ShowText(!logic.hasCrossedFinishLine && !gameSystem.playerBike.isCrashing);
				PlayerBike playerBike = gameSystem.playerBike;
				bool isRed = false;

				// Same window logic, measured against the first backflip trigger, while left is
				// not held. If no such trigger exists, the position is 0.
				float maxDistance = 10;
				float minDistance = 30;
				float backflipTriggerX = GetTutorialPositionX<TrackItems.TutorialTriggerBackflip>();
				float distance = backflipTriggerX - playerBike.bikePosition.x;
				if(-minDistance < distance && distance < maxDistance && !gameSystem.controls.state.left)
					isRed = true;

				FlashButtonRed(isRed);
				break;
			}
			case Type.BackflipMission:
			{    
				// This type shows its text only while the clock is stopped and never flashes the
				// button.
				ShowText(!logic.isRaceClockRunning && !gameSystem.playerBike.isCrashing);
				break;
			}
			case Type.Restart:
			{
				// Only the first replay bike is compared. The hint stays hidden after the finish,
				// while the clock is stopped, or when there is no replay bike.
				if(logic.hasCrossedFinishLine || !logic.isRaceClockRunning || gameSystem.replayBikes.Count < 1)
				{
					ShowText(false);
					break;
				}

				PlayerBike playerBike = gameSystem.playerBike;
				ReplayBike replayBike = gameSystem.replayBikes[0];

				// The two distances form a hysteresis. With the replay bike at 200, the hint
				// appears once the player is below 140 or crashing, and it hides again only when
				// the player is above 190 and not crashing.
				if(isShowingText)
				{
					float passingDistance = 10;
					if(playerBike.bikePosition.x + passingDistance > replayBike.bikePosition.x && !playerBike.isCrashing)
					{
						ShowText(false);
						// Turn off white flashing
						if(restartAnimator != null && restartAnimator.isInitialized)
						{
							restartAnimator.SetBool("crashed", false);
							foreach(Transform child in restartButtonChildren)
								TweenAlpha.Begin(child.gameObject, 1, restartLowAlpha);
						}
					}
					break;
				}
				else
				{
					float failDistance = 60;
					if(playerBike.bikePosition.x + failDistance < replayBike.bikePosition.x || playerBike.isCrashing)
					{
						ShowText(true);
						// Flash white faster
						if(restartAnimator != null && restartAnimator.isInitialized)
						{
							restartAnimator.SetBool("crashed", true);
							foreach(Transform child in restartButtonChildren)
								TweenAlpha.Begin(child.gameObject, 1, restartHighAlpha);
						}
					}
				}
				break;
			}
		}

		if(isShowingText && transformToFollow != null)
		{
			transform.position = transformToFollow.position;
		}
	}

	/// <summary>
	/// Returns the first trigger of type T in list order, or 0 when there is none.
	/// </summary>
	float GetTutorialPositionX<T>() where T : TrackItems.TutorialTriggerItem
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;

		for(int i = 0; i < gameSystem.tutorialTriggers.Count; i++)
		{
			TrackItems.TutorialTriggerItem tutorial = gameSystem.tutorialTriggers[i];
			if(tutorial is T)
			{
				return tutorial.trigger.transform.localPosition.x;
			}
		}
		return 0;
	}

	/// <summary>
	/// For a down trigger at 50 and a whoops end at 120, a bike at 46 is inside the zone, a bike at
	/// 40 ends the search with false, and a bike at 130 moves on to later down triggers. The last
	/// list entry is never treated as a start.
	/// </summary>
	bool isPlayerInDownZone
	{
		get
		{
			float distanceAfterPassed = 5;

			GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
			PlayerBike playerBike = gameSystem.playerBike;
			for(int i = 0; i < gameSystem.tutorialTriggers.Count - 1; i++)
			{
				TrackItems.TutorialTriggerItem tutorial = gameSystem.tutorialTriggers[i];
				if(!(tutorial is TrackItems.TutorialTriggerDown))
					continue;

				float startPosition = tutorial.trigger.transform.localPosition.x;
				if(playerBike.bikePosition.x < startPosition - distanceAfterPassed)
					return false;
				for(int j = i + 1; j < gameSystem.tutorialTriggers.Count; j++)
				{
					TrackItems.TutorialTriggerItem tutorial2 = gameSystem.tutorialTriggers[j];
					if(tutorial2 is TrackItems.TutorialTriggerDownWhoopsEnd)
					{
						float endPosition = tutorial2.trigger.transform.localPosition.x;
						if(playerBike.bikePosition.x < endPosition)
							return true;
						break;
					}
				}            
			}

			return false;
		}
	}

	/// <summary>
	/// Profile key that IsTrackWithRestartTutorial queries; nothing in this class records a
	/// showing.
	/// </summary>
	public const string restartTutorialKey = "restart_tutorial";

	/// <summary>
	/// Starts false and is read only by the Pedal branch to detect changes of clock state.
	/// </summary>
	bool wasRaceClockRunning;
}
