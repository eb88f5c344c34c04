/*
 * Lists every achievement in a recycling scroll list and keeps the scroll offset across visits.
 * Init copies the achievements from the AchievementSystem singleton into allItems, gives the
 * scroll view a callback that binds pooled row objects to entries, then restores the saved
 * ScrollPosition from GamePrefs. Leaving or stashing the menu writes that position back, and
 * restoring a stash runs Init again. Each row is a ScrollItem that shows one achievement's state
 * and opens an info alert when clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class AchievementsMenu : Menu
{
	[SerializeField]
	private InfiniteScroll infiniteScroll;

	private bool isInitialized;

	private List<AchievementSystem.Achievement> allItems = new List<AchievementSystem.Achievement>();

	public static string cacheDirectory
	{
		get
		{
			// Directory.CreateDirectory does nothing if the folder already exists, so each read of
			// this property returns a path that is ready to use.
			string text = Path.Combine(Paths.AppTemporaryDataPath, "Achievements");
			Directory.CreateDirectory(text);
			return text;
		}
	}

	public void Init()
	{
		InitAchievements();
		infiniteScroll.Clear();
		infiniteScroll.totalNumberOfItems = allItems.Count;
		// Fills the pooled rows from the given offset and returns how many it filled, which can be
		// fewer than asked near the end of the list. For example, with 10 achievements, offset 8
		// and numberOfItems 5, only indices 8 and 9 are bound and 2 is returned. A negative offset
		// is clamped to 0.
		infiniteScroll.populateItems = delegate(int offset, int numberOfItems, List<GameObject> itemList)
		{
			int filled = 0;
			int itemIndex = Mathf.Max(offset, 0);
			while (filled < numberOfItems && itemIndex < allItems.Count)
			{
				itemList[filled].SetActive(true);
				AchievementSystem.Achievement achievement = allItems[itemIndex];
				Achievements.ScrollItem componentInChildren = itemList[filled].GetComponentInChildren<Achievements.ScrollItem>();
				componentInChildren.Init(achievement);
				filled++;
				itemIndex++;
			}
			return filled;
		};
		infiniteScroll.Init();
		// A missing saved position starts at the top. A saved position whose firstIndex is
		// negative is replaced by a jump to the first item.
		InfiniteScroll.ScrollPosition? scrollPosition = LoadScrollPosition();
		if (!scrollPosition.HasValue)
		{
			infiniteScroll.JumpToTop();
		}
		else
		{
			infiniteScroll.scrollPosition = scrollPosition.Value;
			if (infiniteScroll.scrollPosition.firstIndex < 0)
			{
				infiniteScroll.JumpToItem(0);
			}
		}
		isInitialized = true;
	}

	protected override void Start()
	{
		base.Start();
		// Init may already have run through StashRestore or an outside call before Start, so the
		// flag stops the list from being rebuilt twice.
		if (!isInitialized)
		{
			Init();
		}
	}

	private void InitAchievements()
	{
		Dictionary<string, AchievementSystem.Achievement>.ValueCollection values = MonoSingleton<AchievementSystem>.instance.allAchievements.Values;
		allItems.Clear();
		allItems.AddRange(values);
	}

	public override void OnExit()
	{
		SaveScrollPosition();
	}

	public override void StashSave()
	{
		SaveScrollPosition();
	}

	public override void StashRestore()
	{
		Init();
	}

	private InfiniteScroll.ScrollPosition? LoadScrollPosition()
	{
		return GamePrefs.achievementsScrollPosition;
	}

	private void SaveScrollPosition()
	{
		GamePrefs.achievementsScrollPosition = infiniteScroll.scrollPosition;
		GamePrefs.Save();
	}
}
namespace Achievements
{
	public class ScrollItem : ClickTarget
	{
		[SerializeField]
		private TurboLabel title;

		[SerializeField]
		private TurboLabel description;

		[SerializeField]
		private GameObject completedRoot;

		[SerializeField]
		private GameObject incompleteRoot;

		[SerializeField]
		private GameObject infoButton;

		private AchievementSystem.Achievement achievement;

		public void Init(AchievementSystem.Achievement achievement)
		{
			this.achievement = achievement;
			title.text = achievement.title;
			bool isUnlocked = achievement.isUnlocked;
			Requirement requirement = achievement.requirement;
			if (!isUnlocked && achievement.hasProgressBar)
			{
				// Locked achievements that have a progress bar get a coloured "(current/required)"
				// suffix, and a null currentValue is shown as 0.
				description.text = string.Format("{0} <#FFB900FF>({1}/{2})</color>", achievement.shortDescription, requirement.currentValue ?? ((object)0), requirement.requiredValue);
			}
			else
			{
				description.text = achievement.shortDescription;
			}
			completedRoot.SetActive(isUnlocked);
			incompleteRoot.SetActive(!isUnlocked);
			infoButton.SetActive(true);
		}

		private void OnClickInfo()
		{
			// An empty publish id gives a plain alert. Otherwise the alert has a Details action,
			// and only that action opens the matching FAQ entry.
			string publishId = achievement.helpshiftPublishId.Get();
			if (!string.IsNullOrEmpty(publishId))
			{
				Alert.Show(achievement.title, achievement.longDescription, Alert.Type.OkDetails, delegate(MessagePopup popup, string action)
				{
					if (action == "Details")
					{
						MonoSingleton<HelpshiftInterface>.instance.ShowSingleFAQ(publishId);
					}
				});
			}
			else
			{
				Alert.Show(achievement.title, achievement.longDescription);
			}
		}
	}
}
