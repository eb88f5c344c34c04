/*
 * Menu item behind the jam card. It is never removed, and it takes its rewards from
 * JamQuestManager's current quest whenever one exists. InstantiateCard loads the card prefab,
 * refreshes the quest rewards and sets the card up with this item. The win rewards given to the
 * constructor are kept apart and granted only by ApplyPermanentRewards.
 */
using Drasania.Net;
using UnityEngine;

public class JamItem : MainMenuItem {
	private Rewards.RewardSet permanentRewards;

	public JamItem (string id, Rewards.RewardSet winRewards, params string[] requirements) : base(id) {
		requirementIds = requirements;
		title = Language.GetTranslatedText("MENU_MAIN_JAMCARD_TITLE");
		this.permanentRewards = winRewards;
	}

	public override bool shouldNeverBeRemoved {
		get { return true; }
	}

	public Quests.JamQuest currentQuest {
		get { return MonoSingleton<JamQuestManager>.instance.currentQuest; }
	}

	public override MainMenuCard InstantiateCard () {
		var template = Resources.Load<JamCard>("MainMenuCards/JamCard");

		JamCard instantiatedJamCard = GameObject.Instantiate<JamCard>(template);
		UpdateQuest();
		instantiatedJamCard.Setup(this);
		instantiatedJamCard.UpdateState();

		return instantiatedJamCard;
	}
	
	public override void Complete () {
		base.Complete();

		var quest = currentQuest;
		if (quest != null) {
			rewards = quest.rewards;
		}
	}

	public void UpdateQuest () {
		var quest = currentQuest;
		if (quest != null) {
			rewards = quest.rewards;
		}

		// Emptied on every quest update, so rewards added by ApplyPermanentRewards do not carry
		// over into the next quest.
		appliedRewards.Clear();
	}

	public void ApplyPermanentRewards () {
		if (permanentRewards != null) {
			foreach (Rewards.Reward reward in permanentRewards.rewardList) {
				reward.OnReward(permanentRewards.description, true);
				appliedRewards.Add(reward);
			}
		}
	}
}
