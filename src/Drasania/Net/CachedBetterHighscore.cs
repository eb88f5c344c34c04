using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	/// <summary>
	/// The closest online score that beats referenceScore on a board (getbetterhighscore), or the
	/// board's best when referenceScore is null. The item is null when nobody is better.
	/// </summary>
	public class CachedBetterHighscore : FileCached<BetterHighscore>
	{
		public CachedBetterHighscore(string boardId)
			: base(FileCacheType.JSON, Path.Combine(CacheDirectory, "better_" + Paths.RemoveInvalidCharacters(boardId) + ".json"), false, false, "getbetterhighscore")
		{
			staleAfterSeconds = 10 * 60;
			retryAfterSeconds = 10;
			requestParameters["boardId"] = boardId;
			requestParameters["referenceScore"] = null;
		}

		static string CacheDirectory
		{
			get { return Path.Combine(Paths.AppTemporaryDataPath, "Highscores"); }
		}

		/// <summary>
		/// Sent with the next request; set it before RefreshNow.
		/// </summary>
		public long? referenceScore
		{
			get { return (long?)requestParameters["referenceScore"]; }
			set { requestParameters["referenceScore"] = value; }
		}

		protected override BetterHighscore CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			var highscore = responseData.GetValue<IDictionary<string, object>>("highscore", null);
			return highscore == null ? null : BetterHighscore.FromDictionary(highscore);
		}
	}
}
