namespace Rewards
{
	/// <summary>
	/// When a reward in a RewardSet is paid.
	/// </summary>
	public enum ApplyCondition
	{
		FirstWin
	}
}
