/*
 * Represents a career division in the menu and hands out its rewards. A division that is already
 * complete is marked complete in GameProgress during construction. Play starts the current track
 * against the current opponent through TrackChecker. When a track ends, OnFinishedTrack chooses a
 * reward set, grants and records it, and on a win also sends analytics, advances the division and
 * completes the item once every track is done.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewards;

public class DivisionItem : MainMenuItem
{
	/// <summary>
	/// Holds win-reward overrides keyed by track index, filled by SetTrackWinReward. An override
	/// takes precedence over rewardsPerTrackWin.
	/// </summary>
	private Dictionary<int, RewardSet> trackWinReward;

	/// <summary>
	/// The constructor always overwrites both initializers, so a null trackLoseRewards argument
	/// means a loss grants nothing.
	/// </summary>
	private RewardSet rewardsPerTrackWin = new RewardSet(string.Empty);

	private RewardSet rewardsPerTrackLose = new RewardSet(string.Empty);

	public Division division
	{
		get;
		protected set;
	}

	public DivisionItem(string id, Division division, RewardSet divisionWinRewards, RewardSet trackWinRewards, RewardSet trackLoseRewards = null, params string[] requirements)
		: base(id)
	{
		this.division = division;
		requirementIds = requirements;
		title = division.title;
		this.rewards = divisionWinRewards;
		this.rewardsPerTrackWin = trackWinRewards;
		this.rewardsPerTrackLose = trackLoseRewards;
		if (division.isCompleted)
		{
			MonoSingleton<GameProgress>.instance.CompleteItem(this, true);
		}
		trackWinReward = new Dictionary<int, RewardSet>();
	}

	public void SetTrackWinReward(int index, RewardSet trackWinRewards)
	{
		// Dictionary.Add throws ArgumentException if the same index is registered twice.
		trackWinReward.Add(index, trackWinRewards);
	}

	public void Play()
	{
		TrackChecker.CheckTrack(division.currentTrack, delegate
		{
			OnPlay();
			GameSystem.StartLevel(GameSystem.GameMode.Career, division.currentTrack, division.currentOpponent, new GameSystemSettings());
		});
	}

	public void OnFinishedTrack(bool won)
	{
		int currentTrackIndex = division.currentTrackIndex;
		// A win rewards the current track index and a loss the next one, capped at the last track.
		// For example, with 5 tracks and the current index at 2, a loss uses 3. With the current
		// index at 4, it stays 4.
		int trackIndex = Mathf.Min(division.tracks.Count - 1, currentTrackIndex + (won ? 0 : 1));
		RewardSet value;
		if (won)
		{
			// TryGetValue leaves value null when there is no override, and the ?? then falls back
			// to the default win set.
			trackWinReward.TryGetValue(trackIndex, out value);
			value = (value ?? rewardsPerTrackWin);
		}
		else
		{
			value = rewardsPerTrackLose;
		}
		if (value != null)
		{
			// The set's description is a format string whose {0} becomes the track filename. It is
			// prefixed with " - " and expanded by GetFullRewardDescription.
			string description = " - " + string.Format(value.description, division.tracks[trackIndex].filename);
			foreach (Reward reward in value.rewardList)
			{
				reward.OnReward(GetFullRewardDescription(description), false);
				appliedRewards.Add(reward);
			}
		}
		if (won)
		{
			MonoSingleton<Analytics>.instance.SendCareerTrackCompleted(division.currentTrack);
			// The halfway event fires when the track's index equals the count divided by two in
			// integer math, so 7 tracks gives 3. This check runs before CompleteCurrentTrack.
			if (division.currentTrack.trackIndex == division.tracks.Count / 2)
			{
				switch (division.id)
				{
				case "division0":
					AdjustSDK.completedHalfTutorial.Track();
					break;
				case "division1":
					AdjustSDK.completedHalfDivision1.Track();
					break;
				case "division2":
					AdjustSDK.completedHalfDivision2.Track();
					break;
				case "division3":
					AdjustSDK.completedHalfDivision3.Track();
					break;
				case "division4":
					AdjustSDK.completedHalfDivision4.Track();
					break;
				}
			}
			division.CompleteCurrentTrack(false);
			if (division.isCompleted)
			{
				// The notification manager is used only when an instance already exists.
				if (MonoSingleton<LocalNotificationManager>.hasInstance)
				{
					MonoSingleton<LocalNotificationManager>.instance.OnBossUnlocked();
				}
				Complete();
				GameAchievements.CareerDivisionFinished(this);
				if (division == Divisions.tutorial)
				{
					AdjustSDK.completedTutorial.Track();
				}
			}
			// Track-count achievements update on every win, not just on division completion. Pro
			// divisions update the pro count, and the tutorial updates neither count.
			if (division.isProDivision)
			{
				GameAchievements.UpdateCompletedProTracks();
			}
			else if (division != Divisions.tutorial)
			{
				GameAchievements.UpdateCompletedRegularTracks();
			}
		}
	}

	public override MainMenuCard InstantiateCard()
	{
		DivisionCard original = Resources.Load<DivisionCard>("MainMenuCards/DivisionCard");
		DivisionCard divisionCard = Object.Instantiate(original);
		divisionCard.Setup(this);
		return divisionCard;
	}
}
