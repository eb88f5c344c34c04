using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	/// <summary>
	/// Up to betterCount scores just better and worseCount scores just worse than referenceScore
	/// on a jam board (getmultiplehighscores), cached in the jam folder:
	/// {"betterScores":[{userId, username, score, ...}], "worseScores":[...]}, each list ordered
	/// from the reference outwards.
	/// </summary>
	public class CachedMultipleHighscores : FileCached<MultipleHighscores>
	{
		public CachedMultipleHighscores(JamManager jamManager, string boardId, int betterCount, int worseCount, long? referenceScore)
			: base(FileCacheType.JSON, Path.Combine(JamManager.CacheDirectory, "multiple_" + Paths.RemoveInvalidCharacters(boardId) + ".json"), false, true, "getmultiplehighscores")
		{
			staleAfterSeconds = 5 * 60;
			retryAfterSeconds = 10;
			requestParameters["boardId"] = boardId;
			requestParameters["betterCount"] = betterCount;
			requestParameters["worseCount"] = worseCount;
			requestParameters["referenceScore"] = referenceScore;
		}

		protected override MultipleHighscores CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			return new MultipleHighscores() {
				betterScores = ReadScores(responseData, "betterScores"),
				worseScores = ReadScores(responseData, "worseScores"),
			};
		}

		static List<MultipleHighscores.Score> ReadScores(IDictionary<string, object> responseData, string key)
		{
			var scores = new List<MultipleHighscores.Score>();
			var list = responseData.GetValue<IList<object>>(key, null);
			if (list != null)
			{
				foreach (var score in list)
				{
					scores.Add(new MultipleHighscores.Score((Dictionary<string, object>)score));
				}
			}
			return scores;
		}
	}
}
