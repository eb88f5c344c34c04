using UnityEngine;

/// <summary>
/// The help offered on career tracks a player is stuck on: after some minutes of racing on a
/// track a guide line (the fastest ghost's path) and then a head start (the ghosts wait a few
/// seconds) are unlocked; the player turns them on with the handicap button, after a rewarded
/// video where the A/B settings ask for one. Winning the track clears it.
/// </summary>
public class GameHandicap : MonoBehaviour
{
	public GameObject button;
	public GameObject enabledIndicator;
	public GameObject guideLineIcon;
	public GameObject headStartIcon;

	float secondsOnTrack;
	string trackKey;

	/// <summary>
	/// True while a finger is on the handicap button, so that touch does not start the race.
	/// </summary>
	public bool isHovering { get; private set; }

	public bool isHandicapEnabled { get; private set; }

	float minutesOnTrack { get { return secondsOnTrack / 60f; } }

	public bool isGuideLineUnlocked
	{
		get { return DebugSettings.instance.unlockGuideLine || minutesOnTrack >= GameABTests.stuckMinutesBeforeHintLine; }
	}

	public bool isHeadStartUnlocked
	{
		get { return DebugSettings.instance.unlockHeadStart || minutesOnTrack >= GameABTests.stuckMinutesBeforeHeadStart; }
	}

	/// <summary>
	/// Seconds the ghosts are held back.
	/// </summary>
	public float headStartTime
	{
		get
		{
			if (DebugSettings.instance.headStartSeconds > 0)
				return DebugSettings.instance.headStartSeconds;
			return isHandicapEnabled && isHeadStartUnlocked ? GameABTests.headStartSeconds : 0f;
		}
	}

	public void Init()
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		TrackDescriptor track = gameSystem.currentTrackDescriptor;
		trackKey = "handicap_time_" + (track != null ? track.filename : string.Empty);
		secondsOnTrack = PlayerPrefs.GetFloat(trackKey, 0f);
		isHandicapEnabled = false;
		isHovering = false;
	}

	/// <summary>
	/// Shows the button when something is unlocked and saves the time spent on the track.
	/// </summary>
	public void RefreshState(bool show = true)
	{
		Save();
		bool isUnlocked = isGuideLineUnlocked || isHeadStartUnlocked;
		button.SetActive(show && isUnlocked);
		enabledIndicator.SetActive(isHandicapEnabled);
		guideLineIcon.SetActive(isGuideLineUnlocked);
		headStartIcon.SetActive(isHeadStartUnlocked);
	}

	public void ResetHandicap()
	{
		secondsOnTrack = 0f;
		isHandicapEnabled = false;
		if (trackKey != null)
			PlayerPrefs.DeleteKey(trackKey);
		RefreshState(false);
	}

	void Save()
	{
		if (trackKey != null)
			PlayerPrefs.SetFloat(trackKey, secondsOnTrack);
	}

	void OnPress(bool isPressed)
	{
		isHovering = isPressed;
	}

	void OnClick()
	{
		if (isHandicapEnabled)
		{
			SetEnabled(false);
			return;
		}

		bool requiresAd = isHeadStartUnlocked ? GameABTests.headStartRequiresAd : GameABTests.hintLineRequiresAd;
		if (requiresAd)
		{
			MonoSingleton<AdManager>.instance.ShowRewardedVideo("handicap", success =>
			{
				if (success)
					SetEnabled(true);
			});
		}
		else
		{
			SetEnabled(true);
		}
	}

	void SetEnabled(bool value)
	{
		isHandicapEnabled = value;
		enabledIndicator.SetActive(value);
		if (MonoSingleton<GameSystem>.hasInstance)
			MonoSingleton<GameSystem>.instance.UpdateHandicap();
	}

	void Update()
	{
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.weakInstance;
		GameSystem gameSystem = MonoSingleton<GameSystem>.weakInstance;
		if (logicSystem == null || gameSystem == null || gameSystem.isPaused)
			return;

		if (logicSystem.isRaceClockRunning && !logicSystem.hasCrossedFinishLine)
			secondsOnTrack += Time.deltaTime;
	}

	void OnDestroy()
	{
		Save();
	}
}
