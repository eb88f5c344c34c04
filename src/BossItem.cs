/*
 * Models a boss entry in the career menu. The constructor loads the Boss asset named by picture,
 * sets the opponent's name key and the translated title from that asset, and links the opponent to
 * the track descriptor as its regular career opponent. progress creates a BossProgress in the
 * shared GameProgress dictionary the first time it is read. On a win, OnFinishedTrack completes
 * the item, which runs achievements, analytics and a save. On a loss, it applies any lose rewards
 * and records them in appliedRewards.
 */
using System.Linq;
using UnityEngine;
using Rewards;
using VirtualItems;

public class BossItem : MainMenuItem
{
	private RewardSet loseRewards;

	public TrackDescriptor trackDesc
	{
		get;
		private set;
	}

	public CareerOpponent opponent
	{
		get;
		private set;
	}

	public Boss boss
	{
		get;
		private set;
	}

	public bool isProBoss
	{
		get;
		private set;
	}

	public string completedVariable
	{
		get
		{
			// For example, id "boss1" gives "boss1_completed".
			return id + "_completed";
		}
	}

	public GameProgress.BossProgress progress
	{
		get
		{
			var bosses = MonoSingleton<GameProgress>.instance.progress.bosses;
			// The first read inserts an empty entry under this id, so this getter changes the
			// shared progress. Later reads return that same object.
			if (!bosses.ContainsKey(id))
			{
				bosses[id] = new GameProgress.BossProgress();
			}
			return bosses[id];
		}
	}

	public VirtualBikeItem unlockedBike
	{
		get
		{
			VirtualItemList instance = MonoSingleton<VirtualItemList>.instance;
			// The lookup first tries regular bikes whose requirements include this boss id.
			VirtualBikeItem virtualBikeItem = instance.GetItemsWithRequirement<VirtualBikeItem>(id).FirstOrDefault();
			if (virtualBikeItem == null)
			{
				// First() throws InvalidOperationException if no pro bike requires this id either,
				// so one of the two lookups must match.
				virtualBikeItem = instance.GetItemsWithRequirement<VirtualProBikeItem>(id).First().bikeItem;
			}
			return virtualBikeItem;
		}
	}

	public BossItem(string id, string picture, TrackDescriptor trackDescriptor, CareerOpponent opponent, RewardSet bossWinRewards, RewardSet loseRewards = null, bool isProBoss = false, params string[] requirements)
		: base(id)
	{
		boss = GameResources.Load<Boss>(picture);
		// The opponent's name key and the menu title both come from the loaded boss asset's name.
		opponent.nameKey = boss.name;
		title = Language.GetTranslatedText(boss.name);
		this.trackDesc = trackDescriptor;
		this.opponent = opponent;
		this.trackDesc.regularCareerOpponent = opponent;
		rewards = bossWinRewards;
		this.loseRewards = loseRewards;
		this.isProBoss = isProBoss;
		requirementIds = requirements;
	}

	public override MainMenuCard InstantiateCard()
	{
		BossCard original = Resources.Load<BossCard>("MainMenuCards/BossCard");
		BossCard bossCard = Object.Instantiate(original);
		bossCard.Setup(this);
		return bossCard;
	}

	public void OnFinishedTrack(bool won)
	{
		if (won)
		{
			Complete();
			// Per-boss tracking events exist only for ids boss1 to boss4; other ids send none
			// here.
			switch (id)
			{
			case "boss1":
				AdjustSDK.completedBoss1.Track();
				break;
			case "boss2":
				AdjustSDK.completedBoss2.Track();
				break;
			case "boss3":
				AdjustSDK.completedBoss3.Track();
				break;
			case "boss4":
				AdjustSDK.completedBoss4.Track();
				break;
			}
		}
		else if (loseRewards != null)
		{
			// Each lose reward is granted with the description "Lost " plus the boss name and is
			// recorded. When loseRewards is null, a loss does nothing.
			foreach (Reward reward in loseRewards.rewardList)
			{
				reward.OnReward("Lost " + boss.name, false);
				appliedRewards.Add(reward);
			}
		}
	}

	public override void Complete()
	{
		base.Complete();
		GameAchievements.BossTrackFinished(this);
		// boss6 sends the regular-career completion event, and pro_boss6 sends the pro-career one.
		if (id == "boss6")
		{
			MonoSingleton<Analytics>.instance.SendCompletedRegularCareer();
		}
		else if (id == "pro_boss6")
		{
			MonoSingleton<Analytics>.instance.SendCompletedProCareer();
		}
		// The save runs after base completion and achievements, and before the per-track analytics
		// event.
		MonoSingleton<TurboVariables>.instance.SaveIfDirty();
		MonoSingleton<Analytics>.instance.SendCareerTrackCompleted(trackDesc);
	}
}
