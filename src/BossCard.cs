/*
 * Shows one boss entry in the main menu. Setup binds a BossItem, fills the title and portrait from
 * its Boss asset, and works out the reward text. OnEnable recomputes that text each time the card
 * is shown again, but only once Setup has stored the item. A play click goes through TrackChecker,
 * which is given a callback that saves the scroll position, notifies the item and starts a career
 * level with the boss's track and opponent.
 */
using System;
using System.Linq;
using UnityEngine;
using Rewards;
using VirtualItems;

public class BossCard : MainMenuCard
{
	public UITexture icon;

	public TurboLabel bossName;

	public TurboLabel rewardLabel;

	public GameObject cheatButton;

	public GameObject forwardButton;

	public BossItem bossItem;

	public GameObject background;

	private void Start()
	{
		// Both skip buttons are visible only while the debug setting for skip-card buttons is on.
		cheatButton.SetActive(DebugSettings.instance.enableSkipCardButtons);
		forwardButton.SetActive(DebugSettings.instance.enableSkipCardButtons);
	}

	public override void Setup(MainMenuItem item)
	{
		base.Setup(item);
		// Setup expects a BossItem: with any other item type the cast gives null and the next line
		// throws.
		bossItem = item as BossItem;
		bossName.text = bossItem.title;
		icon.mainTexture = bossItem.boss.card.picture;
		SetRewardLabel();
	}

	private void OnEnable()
	{
		// OnEnable can run before Setup has stored an item, so the null check leaves the label
		// alone until then.
		if (!(bossItem == null))
		{
			SetRewardLabel();
		}
	}

	private void SetRewardLabel()
	{
		// There are three outcomes. A regular boss whose unlocked bike is neither owned nor
		// pro-unlocked names that bike. A pro boss names the pro bike found among its rewards. Any
		// other case clears the label.
		VirtualBikeItem virtualBikeItem = bossItem.unlockedBike;
		if (virtualBikeItem != null && !virtualBikeItem.isOwned && !virtualBikeItem.isProBikeUnlocked && !bossItem.isProBoss)
		{
			rewardLabel.text = Language.GetTranslatedText("MENU_MAIN_BOSSCARD_REWARD", virtualBikeItem.displayName);
			return;
		}
		if (bossItem.isProBoss)
		{
			VirtualProBikeItem virtualProBikeItem = null;
			// OfType keeps only the rewards that grant a virtual item and drops coin or other
			// reward kinds.
			var virtualItemRewards = bossItem.rewards.rewardList.OfType<VirtualItemReward>();
			if (virtualItemRewards.Count() > 0)
			{
				// The lookup yields null if no pro bike reward exists, since any other item reward makes the
				// count check above pass.
				VirtualItemReward virtualItemReward = virtualItemRewards.FirstOrDefault((VirtualItemReward reward) => reward.item is VirtualProBikeItem);
				if (virtualItemReward != null)
				{
					virtualProBikeItem = (virtualItemReward.item as VirtualProBikeItem);
					rewardLabel.text = virtualProBikeItem.displayName;
				}
			}
		}
		else
		{
			rewardLabel.text = string.Empty;
		}
	}

	public void OnClickPlay()
	{
		if (!areInteractionsAllowed)
		{
			return;
		}
		// The start steps are handed to TrackChecker.CheckTrack as a callback rather than run
		// here. The scroll position is saved before the level starts.
		TrackChecker.CheckTrack(bossItem.trackDesc, delegate
		{
			mainMenu.SaveScrollPosition(bossItem);
			bossItem.OnPlay();
			GameSystem.StartLevel(GameSystem.GameMode.Career, bossItem.trackDesc, bossItem.opponent, new GameSystemSettings());
		});
	}

	public void OnClickCheat()
	{
	}

	public void OnClickForward()
	{
	}
}
