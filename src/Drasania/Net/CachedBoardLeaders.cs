/*
 * Fetches the leader of each board in boardIds through getboardleaders, turning the reply's
 * "leaders" list into BetterHighscore entries in list order and caching it as JSON in the jam
 * folder.
 */
using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	/// <summary>
	/// The best score of each of a few jam boards (getboardleaders), cached in the jam folder:
	/// {"leaders":[{boardId, userId, username, score, ...}]}.
	/// </summary>
	public class CachedBoardLeaders : FileCached<CachedBoardLeaders.Leaders>
	{
		public class Leaders : CachedItem<Leaders>
		{
			public List<BetterHighscore> leaders = new List<BetterHighscore>();

			public override bool Equals(Leaders other)
			{
				return other != null && leaders.IsContentEqual(other.leaders);
			}
		}

		public CachedBoardLeaders(JamManager jamManager, string[] boardIds)
			: base(FileCacheType.JSON, Path.Combine(JamManager.CacheDirectory, "leaders_" + Paths.RemoveInvalidCharacters(boardIds[0]) + ".json"), false, true, "getboardleaders")
		{
			staleAfterSeconds = 5 * 60;
			retryAfterSeconds = 10;
			requestParameters["boardIds"] = boardIds;
		}

		protected override Leaders CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			var item = new Leaders();
			var leaders = responseData.GetValue<IList<object>>("leaders", null);
			// A reply without "leaders" still yields an empty item rather than null.
			if (leaders != null)
			{
				foreach (var leader in leaders)
				{
					// Each entry must be a JSON object, or the cast throws.
					item.leaders.Add(BetterHighscore.FromDictionary((IDictionary<string, object>)leader));
				}
			}
			return item;
		}
	}
}
