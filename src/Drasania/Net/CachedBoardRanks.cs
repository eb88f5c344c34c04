using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	/// <summary>
	/// The player's ranks on a few boards (getrankfromscore), cached on disk. With scores given the
	/// server ranks those scores; without them (null) it ranks the player's own stored scores.
	/// The file is named after the first board, so every cache of that board's ranks in one
	/// folder shares the latest reply.
	/// </summary>
	public class CachedBoardRanks : FileCached<BoardRankList>
	{
		public CachedBoardRanks(JamManager jamManager, string[] boardIds, long[] scores)
			: this(JamManager.CacheDirectory, true, boardIds, ToNullable(scores))
		{
		}

		public CachedBoardRanks(string cacheDir, bool authenticated, string[] boardIds, long?[] scores)
			: base(FileCacheType.JSON, Path.Combine(cacheDir, "ranks_" + Paths.RemoveInvalidCharacters(boardIds[0]) + ".json"), false, authenticated, "getrankfromscore")
		{
			staleAfterSeconds = 5 * 60;
			retryAfterSeconds = 10;
			requestParameters["boardIds"] = boardIds;
			requestParameters["scores"] = scores;
			requestParameters["preciseRankLimit"] = BoardRank.PreciseRankLimit;
			requestParameters["lightweight"] = false;
		}

		static long?[] ToNullable(long[] scores)
		{
			if (scores == null)
				return null;
			var result = new long?[scores.Length];
			for (int i = 0; i < scores.Length; ++i)
				result[i] = scores[i];
			return result;
		}

		protected override BoardRankList CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			return BoardRankList.FromDictionary(responseData);
		}
	}
}
