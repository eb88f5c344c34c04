/*
 * Adds experience to the local profile, including any premium bonus, then pays cash, gold bars and
 * rockets for every level gained. Amounts are read at reward time, so max level and premium status
 * at that moment decide the total.
 */
using UnityEngine;

namespace Rewards
{
	public class ExperienceReward : Reward
	{
		private int m_baseAmount;
		/// <summary>
		/// At max level this reads as zero, which also makes the premium bonus zero.
		/// </summary>
		public	int baseAmount							{ get { return PublicProfile.GetMe().progression.isMaxLevel ? 0 : m_baseAmount; } private set { m_baseAmount = value; } }
		/// <summary>
		/// Premium adds half the base, rounded by Mathf.RoundToInt, which rounds halves to even. A
		/// base of 25 gives 12.5, which becomes 12.
		/// </summary>
		public	int premiumBonus						{ get { return Premium.hasPremium ? Mathf.RoundToInt(baseAmount * 0.5f) : 0; } }
		public	Progression.ProgressionResult result;

		public ExperienceReward(int amount)
		{
			baseAmount = amount;
		}

		public void OnReward(string logText = "", bool saveNow = true)
		{
			PublicProfile profile = PublicProfile.GetMe();
			result = profile.progression.AddExperience(baseAmount + premiumBonus, true);
			// With oldLevel 4 and levelsGained 2, this pays the level rewards for levels 5 and 6.
			for (int i = 1; i <= result.levelsGained; ++i)
			{
				long levelReached = result.oldLevel + i;
				string levelRewardLogText = "Reached level " + levelReached;
				LevelRewards.LevelReward levelReward = LevelRewards.Get(levelReached);
				Wallet wallet = MonoSingleton<Wallet>.instance;
				wallet.GiveCurrencies(levelRewardLogText, new Money(levelReward.totalCash, levelReward.goldBars), saveNow);
				wallet.GiveItem(levelRewardLogText, MonoSingleton<VirtualItemList>.instance.rockets.id, levelReward.rockets, saveNow);

				MonoSingleton<Analytics>.instance.TrackCurrencyGivenSwrve(levelReward.totalCash, levelReward.goldBars);
			}
			if (saveNow)
			{
				profile.Save(true);
			}
		}
	}
}
