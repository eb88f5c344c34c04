/*
 * Keeps at most one Highscore per user id for one board. An entry is replaced only when the new
 * score compares strictly better under Highscore's ordering. Enumeration walks a freshly sorted
 * copy, and getBestRank derives 1-based ranks from that same order. A lastFetched of
 * DateTime.MinValue means the board has not been fetched yet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Drasania.Net {
	public class Leaderboard : IEnumerable<Highscore> {

		public Leaderboard(string boardId) {
			this.boardId = boardId;
			this.lastFetched = DateTime.MinValue;
			highscores = new Dictionary<string, Highscore>();
		}

		public string boardId {
			get;
			private set;
		}

		public DateTime lastFetched {
			get;
			set;
		}

		/// <summary>
		/// Builds a new list on every call, sorted by Highscore's own ordering, and shuffled when
		/// the debug setting is on.
		/// </summary>
		public IList<Highscore> GetSortedList() {
			var highscores = new List<Highscore>(this.highscores.Values);
			highscores.Sort();

			if (DebugSettings.instance.shuffleLeaderboards) {
				highscores.Shuffle();
			}
			return highscores;
		}

		public bool HasScore(string userId) {
			return this.highscores.ContainsKey(userId);
		}

		public Highscore GetScore(string userId) {
			return this.highscores.ContainsKey(userId) ? this.highscores[userId] : null;
		}

		public void AddScore(Highscore score) {
			// A new score that compares equal or worse leaves the existing entry, so ties keep the
			// older score.
			if (this.highscores.ContainsKey(score.userId) && score.CompareTo(this.highscores[score.userId]) >= 0) {
				return;
			}
			this.highscores[score.userId] = score;
		}

		/// <summary>
		/// Returns null when the score's board list does not include this board or the score is not
		/// better. A null user is stored under a fixed placeholder key and always overwrites that
		/// entry.
		/// </summary>
		public Highscore AddScore(User user, LocalScores.Score score) {
			if (!score.boardIds.Contains(this.boardId)) {
				Debug.LogError("Wrong boardId");
				return null;
			}

			if (user == null) {
				var defaultScore = new Highscore("not_logged_in_player", null, null, null, Language.GetTranslatedText("GENERAL_PLAYER_DEFAULT_NAME"), null, score.score, score.secondaryScore);
				this.highscores["not_logged_in_player"] = defaultScore;
				return defaultScore;
			}

			if (this.highscores.ContainsKey(user.userId) && score.CompareTo(this.highscores[user.userId]) >= 0) {
				return null;
			}

			var facebookId = user.GetCredentials<FacebookCredentials>() != null ? user.GetCredentials<FacebookCredentials>().facebookId : null;
			var twitterId = user.GetCredentials<TwitterCredentials>() != null ? user.GetCredentials<TwitterCredentials>().twitterId : null;
			var twitterHandle = user.GetCredentials<TwitterCredentials>() != null ? user.GetCredentials<TwitterCredentials>().twitterHandle : null;

			this.highscores[user.userId] = new Highscore(user.userId, facebookId, twitterId, twitterHandle, user.name, user.username, score.score, score.secondaryScore);
			return this.highscores[user.userId];
		}

		public bool RemoveScore(string userId) {
			return this.highscores.Remove(userId);
		}

		public IEnumerator<Highscore> GetEnumerator() {
			return GetSortedList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public int Count {
			get {
				return highscores.Count;
			}
		}

		public bool isFetched {
			get {
				return this.lastFetched != DateTime.MinValue;
			}
		}

		/// <summary>
		/// Walks the sorted order and returns the rank of the user's own entry, or the rank where
		/// localScore would slot in. For example, with scores 100, 200 and 300 and localScore 150,
		/// the walk stops at 200 and returns 2. Returns null if neither is found.
		/// </summary>
		public int? getBestRank(string userId, long? localScore = null) {
			int rank = 1;
			foreach (var score in this) {
				bool gotBetterLocalScore = localScore.HasValue && localScore.Value < score.score;
				if (score.userId == userId || gotBetterLocalScore) {
					return rank;
				}
				rank++;
			}
			return null;
		}

		Dictionary<string, Highscore> highscores;

		public string cursor;
		public bool didInsertLocalScore;
	}
}
