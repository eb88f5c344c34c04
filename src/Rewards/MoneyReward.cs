/*
 * Pays fixed gold and cash into the wallet, plus half the cash again for premium players, and
 * reports the same totals to analytics.
 */
using UnityEngine;

namespace Rewards
{
	public class MoneyReward : Reward
	{
		public	int goldAmount	{ get; private set; }
		public	int cashAmount	{ get; private set; }
		public	int premiumCashBonus		{ get { return Premium.hasPremium ? Mathf.RoundToInt(cashAmount * 0.5f) : 0; } }

		public MoneyReward(int goldAmount, int cashAmount)
		{
			this.goldAmount = goldAmount;
			this.cashAmount = cashAmount;
		}

		public void OnReward(string logText = "", bool saveNow = true)
		{
			// When both amounts are zero or negative, nothing is given or tracked.
			if (goldAmount > 0 || cashAmount > 0)
			{
				MonoSingleton<Wallet>.instance.GiveCurrencies(logText, new Money(cashAmount + premiumCashBonus, goldAmount), saveNow);

				MonoSingleton<Analytics>.instance.TrackCurrencyGivenSwrve(cashAmount + premiumCashBonus, goldAmount);
			}
		}
	}
}
