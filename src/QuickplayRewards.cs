using UnityEngine;
using Rewards;

/// <summary>
/// What winning a quickplay race pays: the cash and XP of a track win in the player's division,
/// scaled by the opponent's difficulty (half for Easy, three quarters for Medium, all for Hard).
/// </summary>
public static class QuickplayRewards
{
	// Indexed by division index: tutorial, divisions 1-6, pro divisions 1-6.
	private static readonly int[] cashPerDivision = { 30, 50, 70, 120, 200, 390, 930, 1000, 1000, 1000, 1000, 1000, 1000 };
	private static readonly int[] experiencePerDivision = { 200, 380, 600, 900, 1100, 1300, 1450, 1550, 1650, 1750, 1850, 1900, 2000 };

	public static RewardSet Get(int divisionIndex, QuickplayItem.Difficulty difficulty)
	{
		int index = Mathf.Clamp(divisionIndex, 0, cashPerDivision.Length - 1);
		float factor = difficulty == QuickplayItem.Difficulty.Easy ? 0.5f : (difficulty == QuickplayItem.Difficulty.Medium ? 0.75f : 1f);

		return new RewardSet("Won quickplay " + difficulty)
			.AddReward(new MoneyReward(0, Mathf.RoundToInt(cashPerDivision[index] * factor)), ApplyCondition.FirstWin)
			.AddReward(new ExperienceReward(Mathf.RoundToInt(experiencePerDivision[index] * factor)), ApplyCondition.FirstWin);
	}
}
