namespace Drasania.Net
{
	/// <summary>
	/// The reply of pvp/finishchallenge: who won, and the reward to claim with pvp/claimreward.
	/// </summary>
	public class FinishChallengeResult
	{
		public bool won;
		public string rewardId;
	}
}
