/*
 * Highscore entries and how they are fetched from the server. GetHighscores sends a gethighscores
 * request and returns whatever is already cached for the requested boards. When a successful
 * response is handled, each entry is parsed, stored in the shared cache and passed to onSuccess.
 * Entries compare by score, then by secondary score.
 */
using System;
using System.Collections.Generic;

namespace Drasania.Net { 
	public class Highscore : IComparable<Highscore> {
		public string name;
		public string username;
		public bool isFriend;
		
		/// <summary>
		/// Used only when parsing responses, which set boardId, the scores and attempts and leave
		/// the id and name fields null.
		/// </summary>
		private Highscore() {
		}
		
		public Highscore(
			string userId,
			string facebookId,
			string twitterId,
			string twitterHandle,
			string name,
			string username,
			long score,
			long? secondaryScore = null) {
			this.userId = userId;
			this.facebookId = facebookId;
			this.twitterId = twitterId;
			this.twitterHandle = twitterHandle;
			this.name = name;
			this.username = username;
			this.score = score;
			this.secondaryScore = secondaryScore;
		}
		
		public string boardId { get; private set; }
		public string userId { get; private set; }
		public string facebookId { get; private set; }
		public string twitterId { get; private set; }
		public string twitterHandle { get; private set; }
		public long score { get; private set; }
		public long? secondaryScore { get; private set; }
		public long attempts { get; private set; }
		
		/// <summary>
		/// Orders ascending by score; ties fall back to secondaryScore, with a missing value
		/// counting as 0. For example, 100 with none equals 100 with 0 and sorts below 100 with 5.
		/// </summary>
		public int CompareTo(Highscore otherHighscore) {
			int result = score.CompareTo(otherHighscore.score);
			if (result == 0) {
				result = (secondaryScore ?? 0).CompareTo(otherHighscore.secondaryScore ?? 0);
			}
			return result;
		}
		
		/// <summary>
		/// Shared by all callers and keyed by user and board id, so each board keeps only its
		/// latest highscore per user.
		/// </summary>
		static Dictionary<string, Highscore> cachedHighscores = new Dictionary<string, Highscore>();
		
		/// <summary>
		/// With no user id, the board id alone is the key. Otherwise user and board are joined by a
		/// NUL character, which keeps user a with board bc apart from user ab with board c.
		/// </summary>
		private static string CacheKey(string boardId, string userId) {
			return userId == null ? boardId : userId + "\0" + boardId;
		}
		
		public static List<Highscore> GetHighscores(AuthenticatedClient client, List<string> boardIds, Action<List<Highscore>> onSuccess) {
			return GetHighscores(client, boardIds, onSuccess, null);
		}
		
		public static List<Highscore> GetHighscores(AuthenticatedClient client, List<string> boardIds, Action<List<Highscore>> onSuccess, Action<ResponseStatus, string> onFailed) {
			return GetHighscores(client, boardIds, null, onSuccess, onFailed);
		}
		
		public static List<Highscore> GetHighscores(AuthenticatedClient client, List<string> boardIds, string userId, Action<List<Highscore>> onSuccess, Action<ResponseStatus, string> onFailed) {
			IDictionary<string, object> requestDict = new Dictionary<string, object>();
			requestDict["boardIds"] = boardIds;
			requestDict["userId"] = userId;
			
			client.SendRequest("gethighscores", requestDict, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status) {
				if (!success) {
					if (onFailed != null) {
						onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
					}
				} else {
					List<object> highscoreObjectList = responseData.GetRequiredValue<List<object>>("highscores");
					List<Highscore> highscoreList = new List<Highscore>();
					foreach (object highscoreObject in highscoreObjectList) {
						Dictionary<string, object> highscoreDict = (Dictionary<string, object>)highscoreObject;
						Highscore highscore = new Highscore() {
							boardId = highscoreDict.GetRequiredValue<string>("boardId"),
							score = highscoreDict.GetValue<long>("score", 0L),
							secondaryScore = highscoreDict.GetValue<long?>("secondaryScore", null),
							attempts = highscoreDict.GetValue<long>("attempts", 0L)
						};
						// The key uses the requested userId, not a value from the response.
						cachedHighscores[CacheKey(highscore.boardId, userId)] = highscore;
						highscoreList.Add(highscore);
					}
					// onSuccess has no null check, so it must be supplied whenever a request can
					// succeed.
					onSuccess(highscoreList);
				}
			});
			
			// Reads only the cache, so it reflects responses already handled when this line runs.
			// Boards with no cached entry are simply left out.
			List<Highscore> returnHighscoreList = new List<Highscore>();
			foreach (string boardId in boardIds) {
				if (cachedHighscores.ContainsKey(CacheKey(boardId, userId))) {
					returnHighscoreList.Add(cachedHighscores[CacheKey(boardId, userId)]);
				}
			}
			return returnHighscoreList;
		}
	}
}
