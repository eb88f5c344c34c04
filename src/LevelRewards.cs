using UnityEngine;

/// <summary>
/// What reaching each level pays. A level pays one kind only: every fifth level gold bars, the
/// other odd levels rockets, the even ones cash. Level 1 and levels past the maximum pay nothing.
/// </summary>
public static class LevelRewards
{
	public struct LevelReward
	{
		public int cash;
		public int goldBars;
		public int rockets;

		/// <summary>
		/// Cash including the premium bonus of half the cash again, rounded.
		/// </summary>
		public int totalCash
		{
			get { return cash + (Premium.hasPremium ? Mathf.RoundToInt(cash * 0.5f) : 0); }
		}
	}

	public static LevelReward Get(long level)
	{
		LevelReward reward = new LevelReward();
		if (level <= 1 || level > Progression.maxLevel)
		{
			return reward;
		}

		int l = (int)level;
		if (l % 5 == 0)
		{
			// Level 5 gives 5 bars, level 40 gives 40.
			reward.goldBars = l;
		}
		else if (l % 2 == 1)
		{
			// 3 rockets up to level 9, one more per ten levels after that.
			reward.rockets = 3 + l / 10;
		}
		else
		{
			// Level 2 gives 500 cash, level 38 gives 9500.
			reward.cash = 250 * l;
		}
		return reward;
	}
}
