using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	/// <summary>
	/// The current jam round (jam/getcurrentround), cached in the jam folder. Times are server
	/// milliseconds since 1970 (UTC):
	/// {"id", "name", "roundNumber", "previousRoundId", "openTime", "closeTime", "boardId",
	///  "attempts", "userAttempts", "players", "starStreak", "eventId",
	///  "levels":[{"id", "name", "designer", "boardId", "gameMode", "laps", "environment",
	///             "attempts", "userAttempts", "score", "secondaryScore"}]}.
	/// A reply without an id means there is no round (the item is null).
	/// </summary>
	public class CachedJamRound : FileCached<JamRound>
	{
		public CachedJamRound(string cacheDir, bool encrypted)
			: base(FileCacheType.JSON, Path.Combine(cacheDir, encrypted ? "round.msm2" : "round.json"), encrypted, true, "jam/getcurrentround")
		{
			staleAfterSeconds = 10 * 60;
			retryAfterSeconds = 10;
		}

		protected override JamRound CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			var id = responseData.GetValue<string>("id", null);
			if (id == null)
				return null;

			var round = new JamRound() {
				id = id,
				name = responseData.GetValue<string>("name", null),
				roundNumber = responseData.GetRequiredValue<long>("roundNumber"),
				previousRoundId = responseData.GetValue<string>("previousRoundId", null),
				openTime = TimeUtil.ServerMillisToDateTime(responseData.GetRequiredValue<long>("openTime")),
				closeTime = TimeUtil.ServerMillisToDateTime(responseData.GetRequiredValue<long>("closeTime")),
				boardId = new BoardId(responseData.GetRequiredValue<string>("boardId")),
				attempts = responseData.GetValue<long>("attempts", 0L),
				userAttempts = responseData.GetValue<long>("userAttempts", 0L),
				players = responseData.GetValue<long>("players", 0L),
				starStreak = responseData.GetValue<long>("starStreak", 0L),
				eventId = responseData.GetValue<string>("eventId", null),
			};

			var levels = responseData.GetValue<IList<object>>("levels", new List<object>());
			round.levels = new JamRound.Level[levels.Count];
			for (int i = 0; i < levels.Count; ++i)
			{
				var dict = (IDictionary<string, object>)levels[i];
				round.levels[i] = new JamRound.Level() {
					id = dict.GetValue<string>("id", null),
					name = dict.GetValue<string>("name", null),
					designer = dict.GetValue<string>("designer", null),
					boardId = new BoardId(dict.GetRequiredValue<string>("boardId")),
					gameMode = dict.GetValue<string>("gameMode", null),
					laps = (int)dict.GetValue<long>("laps", 1L),
					environment = dict.GetValue<string>("environment", null),
					attempts = dict.GetValue<long>("attempts", 0L),
					userAttempts = dict.GetValue<long>("userAttempts", 0L),
					score = dict.GetValue<long>("score", 0L),
					secondaryScore = dict.GetValue<long>("secondaryScore"),
					jamRound = round,
					index = i,
				};
			}
			return round;
		}
	}
}
