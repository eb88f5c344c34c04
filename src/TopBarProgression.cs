using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Level badge and experience bar of the top bar. AnimateProgression fills the bar from the old to
/// the new experience, level by level; when levels were gained the level-up popup follows.
/// Experience given while an animation runs is queued behind it.
/// </summary>
public class TopBarProgression : MonoBehaviour
{
	/// <summary>
	/// Bar fill per second while animating (a whole level takes one second).
	/// </summary>
	const float fillSpeed = 1f;

	public TurboLabel levelLabel;

	public UIProgressBar progressBar;

	private class PendingAnimation
	{
		public Progression.ProgressionResult result;
		public Action onComplete;
	}

	private readonly Queue<PendingAnimation> queue = new Queue<PendingAnimation>();

	private PendingAnimation current;
	private long shownLevel;
	private float shownProgress;

	public bool isAnimating
	{
		get { return current != null; }
	}

	public void ShowProgression(Progression progression)
	{
		ShowProgression(progression.level, progression.levelUpProgress);
	}

	/// <summary>
	/// Shows a level and progress at once; a running animation ends without showing its popup.
	/// </summary>
	public void ShowProgression(long level, double levelProgress)
	{
		while (current != null)
		{
			Finish(false);
		}
		Show(level, (float)levelProgress);
	}

	/// <summary>
	/// Animates to the result of an AddExperience; onComplete runs when the bar has arrived.
	/// </summary>
	public void AnimateProgression(Progression.ProgressionResult result, Action onComplete)
	{
		if (result == null)
		{
			if (onComplete != null)
			{
				onComplete();
			}
			return;
		}

		queue.Enqueue(new PendingAnimation { result = result, onComplete = onComplete });
		if (current == null)
		{
			StartNext();
		}
	}

	/// <summary>
	/// Animates an experience reward; with applyReward it is granted first (otherwise it must
	/// already carry the result of its AddExperience).
	/// </summary>
	public void EnqueueExperience(Rewards.ExperienceReward reward, bool applyReward)
	{
		if (applyReward)
		{
			reward.OnReward("Experience", true);
		}
		AnimateProgression(reward.result, null);
	}

	/// <summary>
	/// Ends the running and queued animations at once.
	/// </summary>
	public void FastForward()
	{
		while (current != null)
		{
			Finish(true);
		}
	}

	void StartNext()
	{
		current = queue.Count > 0 ? queue.Dequeue() : null;
		if (current == null)
		{
			return;
		}

		Show(current.result.oldLevel, current.result.oldLevelProgress);
		if (!isActiveAndEnabled)
		{
			Finish(true);
		}
	}

	void Update()
	{
		if (current == null)
		{
			return;
		}

		Progression.ProgressionResult result = current.result;
		float step = fillSpeed * Time.unscaledDeltaTime;
		if (shownLevel < result.newLevel)
		{
			float progress = shownProgress + step;
			if (progress >= 1f)
			{
				Show(shownLevel + 1, 0f);
			}
			else
			{
				Show(shownLevel, progress);
			}
		}
		else
		{
			Show(shownLevel, Mathf.MoveTowards(shownProgress, result.newLevelProgress, step));
			if (shownProgress >= result.newLevelProgress)
			{
				Finish(true);
			}
		}
	}

	void Finish(bool showLevelUp)
	{
		PendingAnimation finished = current;
		Show(finished.result.newLevel, finished.result.newLevelProgress);

		if (showLevelUp && finished.result.levelsGained > 0 && !DebugSettings.instance.disableLevelUpPopup)
		{
			LevelUpPopup.Show().Init(finished.result.newLevel);
		}

		StartNext();

		if (finished.onComplete != null)
		{
			finished.onComplete();
		}
	}

	void Show(long level, float levelProgress)
	{
		shownLevel = level;
		shownProgress = Mathf.Clamp01(levelProgress);
		levelLabel.text = level.ToString();
		progressBar.value = shownProgress;
	}
}
