/*
 * Collects rewards, each tagged with an ApplyCondition, and hands them back either all together or
 * filtered by one condition.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewards
{
	public class RewardSet
	{
		private struct RewardTuple
		{
			public Reward reward;
			public ApplyCondition applyCondition;
		}

		public	string          description                 { get; private set; }
		/// <summary>
		/// Builds a new list on every read, so changing the returned list does not change the set.
		/// The totals below rebuild it each time as well.
		/// </summary>
		public	List<Reward>    rewardList                  { get { return rewards.ConvertAll(t => t.reward); } }
		/// <summary>
		/// Counts only MoneyReward entries, across all conditions, and excludes the premium bonus.
		/// </summary>
		public	int				totalCashAmount				{ get { return rewardList.OfType<MoneyReward>().Sum(r => r.cashAmount); } }
		public	int				totalGoldAmount				{ get { return rewardList.OfType<MoneyReward>().Sum(r => r.goldAmount); } }

		private List<RewardTuple> rewards = new List<RewardTuple>();
		
		public RewardSet(string description = "")
		{
			this.description = description;
		}

		/// <summary>
		/// Returns this set so calls can be chained. The same reward can be added more than once.
		/// </summary>
		public RewardSet AddReward(Reward conditionalReward, ApplyCondition condition = ApplyCondition.FirstWin)
		{
			rewards.Add(
				new RewardTuple{
					reward = conditionalReward,
					applyCondition = condition
				}
			);
			return this;
		}
		
		public List<Reward> GetRewardsWithCondition(ApplyCondition condition)
		{
			return rewards.FindAll(t => t.applyCondition == condition).ConvertAll(t => t.reward);
		}
	}
}
