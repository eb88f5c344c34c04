using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// The ranks of one getrankfromscore reply, one per requested board:
	/// {"ranks":[{"boardId":"track-3","rank":249,"numberOfScores":1000,"score":51234}]}.
	/// </summary>
	public class BoardRankList : CachedItem<BoardRankList>
	{
		public List<BoardRank> ranks = new List<BoardRank>();

		public BoardRankList() : base()
		{
		}

		/// <summary>
		/// Never null: a board missing from the reply (or a null id) gives a rank with no values.
		/// </summary>
		public BoardRank GetRankByBoardId(string boardId)
		{
			var rank = ranks.FirstOrDefault(r => r.boardId == boardId);
			return rank ?? new BoardRank(boardId);
		}

		public static BoardRankList FromDictionary(IDictionary<string, object> dict)
		{
			var list = new BoardRankList();
			var ranks = dict.GetValue<IList<object>>("ranks", null);
			if (ranks != null)
			{
				foreach (var rank in ranks)
				{
					list.ranks.Add(BoardRank.FromDictionary((IDictionary<string, object>)rank));
				}
			}
			return list;
		}

		public override bool Equals(BoardRankList other)
		{
			return other != null && ranks.IsContentEqual(other.ranks);
		}
	}
}
