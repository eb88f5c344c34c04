/*
 * A BetterHighscore is built from one parsed reply object by FromDictionary and compared field by
 * field by Equals. Its values are set only inside the assembly, so outside code reads them as the
 * reply gave them.
 */
using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// One online score on a board that beats a reference score (the closest better one), with
	/// who set it, so its replay can be raced.
	/// </summary>
	public class BetterHighscore : CachedItem<BetterHighscore>
	{
		public string boardId { get; internal set; }
		public string userId { get; internal set; }
		public string facebookId { get; internal set; }
		public string twitterId { get; internal set; }
		public string twitterHandle { get; internal set; }
		public string name { get; internal set; }
		public string username { get; internal set; }
		public long score { get; internal set; }
		public long? secondaryScore { get; internal set; }
		public bool isFriend { get; internal set; }

		public BetterHighscore() : base()
		{
		}

		/// <summary>
		/// userId and score are required; every other key may be absent and then falls back to null
		/// or, for isFriend, false.
		/// </summary>
		public static BetterHighscore FromDictionary(IDictionary<string, object> dict)
		{
			return new BetterHighscore() {
				boardId = dict.GetValue<string>("boardId", null),
				userId = dict.GetRequiredValue<string>("userId"),
				facebookId = dict.GetValue<string>("facebookId", null),
				twitterId = dict.GetValue<string>("twitterId", null),
				twitterHandle = dict.GetValue<string>("twitterHandle", null),
				name = dict.GetValue<string>("name", null),
				username = dict.GetValue<string>("username", null),
				score = dict.GetRequiredValue<long>("score"),
				secondaryScore = dict.GetValue<long>("secondaryScore"),
				isFriend = dict.GetValue("isFriend", false),
			};
		}

		/// <summary>
		/// All ten values must match, including the optional ones, where two nulls count as equal;
		/// a changed name or friend flag makes otherwise identical scores unequal.
		/// </summary>
		public override bool Equals(BetterHighscore other)
		{
			return other != null
				&& boardId == other.boardId
				&& userId == other.userId
				&& facebookId == other.facebookId
				&& twitterId == other.twitterId
				&& twitterHandle == other.twitterHandle
				&& name == other.name
				&& username == other.username
				&& score == other.score
				&& secondaryScore == other.secondaryScore
				&& isFriend == other.isFriend;
		}
	}
}
