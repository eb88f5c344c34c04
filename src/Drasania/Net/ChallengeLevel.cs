namespace Drasania.Net
{
	/// <summary>
	/// A track that challenges can be played on (pvp/getlevels).
	/// </summary>
	public class ChallengeLevel
	{
		public string id;
		public string name;
		public string boardId;
		public string environment;
		public long level;
	}
}
