/*
 * Shows a reward set in either a dual or a single coin display, choosing by which of the gold and
 * silver totals are above zero.
 */
using UnityEngine;
using Drasania.Net;

public class CardCoinReward : MonoBehaviour
{
	public SingleCoinReward singleCoinReward;
	public DualCoinRewards dualCoinRewards;

	public void ShowRewards(Rewards.RewardSet rewards)
	{
		if (rewards != null)
		{
			int goldAmount = rewards.totalGoldAmount;
			int silverAmount = rewards.totalCashAmount;

			// Exclusive or, true when exactly one total is positive. Gold 50 with silver 0 uses
			// the single display; both positive uses the dual one; both zero or below hides both
			// and sets no amount.
			bool onlyOneCurrency = (goldAmount > 0) != (silverAmount > 0);
			bool hasBothGoldAndSilver = goldAmount > 0 && silverAmount > 0;

			if (dualCoinRewards != null)
				dualCoinRewards.gameObject.SetActive(hasBothGoldAndSilver);

			if (singleCoinReward != null)
				singleCoinReward.gameObject.SetActive(onlyOneCurrency);

			if (hasBothGoldAndSilver && dualCoinRewards != null)
			{
				dualCoinRewards.SetGoldAmount(goldAmount);
				dualCoinRewards.SetSilverAmount(silverAmount);
			}
			else if (onlyOneCurrency && singleCoinReward != null)
			{
				// Both totals are passed; the one not shown here is zero or below.
				singleCoinReward.SetGoldAmount(goldAmount);
				singleCoinReward.SetSilverAmount(silverAmount);
			}
		}
		else
		{
			// A null set hides both displays.
			if (dualCoinRewards != null)
				dualCoinRewards.gameObject.SetActive(false);

			if (singleCoinReward != null)
				singleCoinReward.gameObject.SetActive(false);
		}
	}
}
