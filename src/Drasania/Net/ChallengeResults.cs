namespace Drasania.Net
{
	/// <summary>
	/// Both players' results of a challenge (pvp/getchallengeresults).
	/// </summary>
	public class ChallengeResults
	{
		public string challengeId;
		public long? playerScore;
		public long? playerSecondaryScore;
		public long? opponentScore;
		public long? opponentSecondaryScore;
		public string opponentTaunt;
		public bool won;
	}
}
