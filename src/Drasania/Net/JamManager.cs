/*
 * Manages the client side of a jam round. The current round is read from a disk cache. Per-board
 * score helpers are created on first request and then reused. Scores and attempt counts are sent
 * through the TurboNet singleton. Poll drives the work: it polls the division, starts a throttled
 * attempts upload when one is due, polls that request, and watches the round number so that a new
 * round clears the old round's cached files. JamRound holds the round data, its time-based phase
 * and countdown text, and the per-level best scores that are summed for the round board.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Drasania.Net {
	public class JamManager : Pollable {
		public JamDivision jamDivision { get; private set; }

		public JamManager(string game, string platform, string protocolVersion, User user) : base() {
			jamDivision = new JamDivision(this);
			cachedJamRound = new CachedJamRound(CacheDirectory, !DebugSettings.instance.useRawUserFiles);
			cachedMultipleHighscores = new System.Collections.Generic.Dictionary<string, CachedMultipleHighscores>();
			cachedBetterHighscores = new System.Collections.Generic.Dictionary<string, CachedBetterHighscore>();
			cachedBoardRanks = new System.Collections.Generic.Dictionary<string, CachedBoardRanks>();
			cachedBoardLeaders = new System.Collections.Generic.Dictionary<string, CachedBoardLeaders>();

			// Seeding the number from the cache lets Poll notice a round change even across
			// restarts. If it stayed null, the first fetched round would be accepted without
			// clearing the previous round's files.
			if (cachedJamRound.HasItem()) {
				currentRoundNumber = cachedJamRound.Get().roundNumber;
			}
		}

		public JamRound jamRound {
			get {
				return cachedJamRound.Get();
			}
		}

		/// <summary>
		/// Each of these getters creates its directory on every access, so callers always get a
		/// path that exists. CreateDirectory does nothing when the directory is already there.
		/// </summary>
		public static string CacheDirectory {
			get {
				string cacheDir = Path.Combine(Paths.AppTemporaryDataPath, "Jam");
				Directory.CreateDirectory(cacheDir);
				return cacheDir;
			}
		}

		public static string PersistentDirectory {
			get {
				string savedir = Path.Combine(Paths.DocumentsPath, "Jam");
				Directory.CreateDirectory(savedir);
				return savedir;
			}
		}

		public static string TrackDirectory {
			get {
				string trackDir = Path.Combine(CacheDirectory, "Tracks");
				Directory.CreateDirectory(trackDir);
				return trackDir;
			}
		}

		public static string ReplayDirectory {
			get {
				string trackDir = Path.Combine(CacheDirectory, "Replays");
				Directory.CreateDirectory(trackDir);
				return trackDir;
			}
		}

		public void LoadJamDivision() {
			this.jamDivision.Load();
		}

		/// <summary>
		/// The cache is keyed only by boardId. betterCount, worseCount and referenceScore are used
		/// only when the entry is first created. A later call with different values gets the first
		/// instance back.
		/// </summary>
		public CachedMultipleHighscores GetCachedMultipleHighscore(string boardId, int betterCount, int worseCount, long? referenceScore) {
			CachedMultipleHighscores cachedHighscore;
			if (this.cachedMultipleHighscores.TryGetValue(boardId, out cachedHighscore))
				return cachedHighscore;

			cachedHighscore = new CachedMultipleHighscores(this, boardId, betterCount, worseCount, referenceScore);
			this.cachedMultipleHighscores.Add(boardId, cachedHighscore);
			return cachedHighscore;
		}

		public CachedBetterHighscore GetCachedBetterHighscore(string boardId) {
			CachedBetterHighscore cachedBetterHighscore;
			if (this.cachedBetterHighscores.TryGetValue(boardId, out cachedBetterHighscore))
				return cachedBetterHighscore;

			cachedBetterHighscore = new CachedBetterHighscore(boardId);
			this.cachedBetterHighscores.Add(boardId, cachedBetterHighscore);
			return cachedBetterHighscore;
		}

		public CachedBoardRanks GetCachedBoardRanks(string boardId) {
			CachedBoardRanks cachedBoardRanks;
			if (this.cachedBoardRanks.TryGetValue(boardId, out cachedBoardRanks))
				return cachedBoardRanks;

			cachedBoardRanks = new CachedBoardRanks(this, new string[]{boardId}, null);
			this.cachedBoardRanks.Add(boardId, cachedBoardRanks);
			return cachedBoardRanks;
		}

		public CachedBoardLeaders GetCachedBoardLeaders(string boardId) {
			CachedBoardLeaders cachedBoardLeaders;
			if (this.cachedBoardLeaders.TryGetValue(boardId, out cachedBoardLeaders))
				return cachedBoardLeaders;

			cachedBoardLeaders = new CachedBoardLeaders(this, new string[]{boardId});
			this.cachedBoardLeaders.Add(boardId, cachedBoardLeaders);
			return cachedBoardLeaders;
		}

		/// <summary>
		/// Returns null when either id is null or empty. Otherwise it builds a file name of the
		/// form replay_&lt;board&gt;_&lt;user&gt;.msm2 inside the Replays folder, using the
		/// sanitized ids.
		/// </summary>
		public static string GetCachedReplayPath(string boardId, string userId) {
			if (string.IsNullOrEmpty(boardId) || string.IsNullOrEmpty(userId))
				return null;

			var safeBoardId = Paths.RemoveInvalidCharacters(boardId);
			var safeUserId = Paths.RemoveInvalidCharacters(userId);

			return Path.Combine(ReplayDirectory, "replay_" + safeBoardId + "_" + safeUserId + ".msm2");
		}

		/// <summary>
		/// Lists are taken before anything is deleted. Any exception stops the remaining deletions
		/// and is only logged, not rethrown. Poll calls this with both flags false, which keeps the
		/// round file and the current round's track files.
		/// </summary>
		public void ClearCachedData(bool includeRound, bool includeCurrentTracks) {
			try {
				var cacheDir = CacheDirectory;
				var trackDir = TrackDirectory;

				var cachedFiles = Directory.GetFiles(cacheDir);
				var cachedDirs = Directory.GetDirectories(cacheDir);
				var trackFiles = Directory.GetFiles(trackDir);

				// The round is read before its own file may be deleted, so with includeRound the
				// current levels still decide which tracks survive.
				var round = this.cachedJamRound.Get();
				var roundFilepath = this.cachedJamRound.filepath;
				string[] trackPaths = null;
				if (round != null && round.levels != null) {
					var levels = round.levels;
					trackPaths = new string[levels.Length];
					for (int i = 0; i < levels.Length; ++i) {
						trackPaths[i] = levels[i].trackPath;
					}
				}

				for (int i = 0; i < cachedFiles.Length; ++i) {
					if (includeRound || cachedFiles[i] != roundFilepath) {
						File.Delete(cachedFiles[i]);
					}
				}

				// Every subdirectory except Tracks is removed recursively, including Replays.
				// ReplayDirectory recreates it on its next access.
				for (int i = 0; i < cachedDirs.Length; ++i) {
					if (cachedDirs[i] == trackDir)
						continue;
					Directory.Delete(cachedDirs[i], true);
				}

				for (int i = 0; i < trackFiles.Length; ++i) {
					if (includeCurrentTracks) {
						File.Delete(trackFiles[i]);
					} else {
						// Matching is an exact string compare between Directory.GetFiles results
						// and Level.trackPath. Both are built from TrackDirectory. With no round
						// or no levels, every track file is deleted.
						if (trackPaths == null || !trackPaths.Contains(trackFiles[i])) {
							File.Delete(trackFiles[i]);
						}
					}
				}
			} catch (Exception e) {
				Debug.LogError(e);
			}
		}

		public void SetAttemptsDirty() {
			this.attemptsDirty = true;
		}

		/// <summary>
		/// The guards run in a fixed order: only one upload may be in flight, something must be
		/// marked dirty, the throttle window must have passed, and a round must exist.
		/// </summary>
		private void SendAttemptsIfDirty() {
			if (attemptsClient != null)
				return;

			if (!attemptsDirty)
				return;

			if (TimeUtil.IsUpToDate(DateTime.UtcNow, lastAttemptsUpload, secondsBetweenAttemptsUploads))
				return;

			var round = this.jamRound;
			if (round == null)
				return;

			// The timestamp is set before sending, so a failed request still waits out the
			// throttle before the next try.
			lastAttemptsUpload = DateTime.UtcNow;

			// The snapshot is indexed in level order. The callback adds exactly these sent counts
			// to the uploaded totals, not whatever accumulated while the request was pending.
			var attemptsSinceLastUpdate = new long[round.levels.Length];
			long defeatedPlayersSinceLastUpdate = 0;	// Always zero atm.
			for (int i = 0; i < round.levels.Length; ++i) {
				var trackDesc = round.levels[i].CreateTrackDescriptor();
				attemptsSinceLastUpdate[i] = MonoSingleton<PrivateProfile>.instance.jamAttempts.GetNotUploadedAttempts(trackDesc);
			}

			attemptsClient = MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
			attemptsClient.SendRequest("jam/updateroundstats", new System.Collections.Generic.Dictionary<string, object>() {
				{"roundId", round.id},
				{"attemptsSinceLastUpdate", attemptsSinceLastUpdate},
				{"defeatedPlayersSinceLastUpdate", defeatedPlayersSinceLastUpdate},
			}, (response, success, status) => {
				// Clearing the client lets the next eligible Poll start a new upload. On failure
				// attemptsDirty stays set, so the upload is retried later with fresh counts.
				attemptsClient = null;

				if (success) {
					var profile = MonoSingleton<PrivateProfile>.instance;
					bool save = false;
					for (int i = 0; i < round.levels.Length; ++i) {
						var trackDesc = round.levels[i].CreateTrackDescriptor();
						var doneAttempts = attemptsSinceLastUpdate[i];
						if (doneAttempts <= 0)
							continue;

						profile.jamAttempts.IncreaseUploadedAttempts(trackDesc, doneAttempts);
						save = true;
					}
					// The profile is saved only when at least one level had a positive count.
					if (save)
						profile.Save(true);

					this.attemptsDirty = false;
				}
			});
		}

		/// <summary>
		/// Throws when no round is cached. The returned client is not polled by JamManager, so the
		/// caller must poll it for the callbacks to fire.
		/// </summary>
		public Pollable RegisterEmail(
			string email,
			string sms,
			string detectedCountry,
			string userCountry,
			bool subscribeToSponsor,
			Action onSuccess = null,
			Action<string> onFailed = null
			) {
			var round = this.jamRound;
			if (round == null) {
				throw new Exception("Unable to register email, no jamround available");
			}

			var client = MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
			client.SendRequest("jam/registeremail", new System.Collections.Generic.Dictionary<string, object>() {
				{"email", email},
				{"sms", sms},
				{"detectedCountry", detectedCountry},
				{"userCountry", userCountry},
				{"roundId", round.id},
				{"subscribeToSponsor", subscribeToSponsor},
			}, (responseData, success, status) => {
				if (success) {
					if (onSuccess != null)
						onSuccess();
				} else {
					if (onFailed != null)
						onFailed(responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
				}
			});
			return client;
		}

		/// <summary>
		/// Throws when no round is cached or no level has this board id. The score goes to the
		/// level's board lists derived from the local player's nation and region.
		/// </summary>
		public void SendHighscore(TrackDescriptor trackDesc, string blobPath, long score) {
			var round = this.jamRound;
			if (round == null) {
				throw new Exception("Unable to send highscore, no jamround available");
			}

			var level = round.GetLevelByBoardId(trackDesc.boardId.id);
			if (level == null) {
				throw new Exception(string.Format("Unable to send highscore, no jam level corresponds to boardId '{0}'", trackDesc.boardId));
			}

			var rankedBoards = (RankedBoards)true;

			var localProfile = PublicProfile.GetMe();
			var nation = localProfile.nation;
			var region = localProfile.region;

			var extraAddScoreData = new System.Collections.Generic.Dictionary<string, string>();
			TurboNet.SetNationProperties(extraAddScoreData, nation, region);

			var boardIdList = level.boardId.GetBoardIdList(nation, region);
			var boardNameList = level.boardId.GetBoardNameList(level.name, nation, region);
			MonoSingleton<TurboNet>.instance.AddScore(boardIdList, boardNameList, rankedBoards, blobPath, score, null, null, extraAddScoreData);

			// The round board gets a score only when GetCombinedScore is positive, which requires
			// every level to have a positive score. Both submissions are then persisted by the
			// single SaveScores call.
			var roundScore = round.GetCombinedScore();
			if (roundScore > 0) {
				var roundBoardIdList = round.boardId.GetBoardIdList(nation, region);
				var roundBoardNameList = round.boardId.GetBoardNameList(round.name, nation, region);
				MonoSingleton<TurboNet>.instance.AddScore(roundBoardIdList, roundBoardNameList, rankedBoards, null, roundScore, null, null, extraAddScoreData);
			}

			MonoSingleton<TurboNet>.instance.SaveScores();
		}

		/// <summary>
		/// The attempts client is polled after SendAttemptsIfDirty, so a request created in this
		/// call is already polled in the same call.
		/// </summary>
		public void Poll() {
			jamDivision.Poll();
			SendAttemptsIfDirty();

			if (attemptsClient != null) {
				attemptsClient.Poll();
			}

			var round = this.jamRound;
			if (round != null) {
				if (!this.currentRoundNumber.HasValue) {
					this.currentRoundNumber = round.roundNumber;
				} else {
					var currentRoundNumber = this.currentRoundNumber;
					// A changed round number is remembered and the old round's cached files are
					// cleared. The per-board in-memory dictionaries are kept.
					if (currentRoundNumber != round.roundNumber || !currentRoundNumber.HasValue) {
						this.currentRoundNumber = round.roundNumber;
						ClearCachedData(false, false);
					}
				}
			}
		}

		public CachedJamRound cachedJamRound;
		Client attemptsClient;
		DateTime lastAttemptsUpload = DateTime.MinValue;
		System.Collections.Generic.Dictionary<string, CachedMultipleHighscores> cachedMultipleHighscores;
		System.Collections.Generic.Dictionary<string, CachedBetterHighscore> cachedBetterHighscores;
		System.Collections.Generic.Dictionary<string, CachedBoardRanks> cachedBoardRanks;
		System.Collections.Generic.Dictionary<string, CachedBoardLeaders> cachedBoardLeaders;
		long? currentRoundNumber;
		bool attemptsDirty;

		const float secondsBetweenAttemptsUploads = 10f;
	}

	public class JamRound : CachedItem<JamRound> {
		public enum Phase {
			WAITING_TO_OPEN = 0,
			OPEN = 1,
			CLOSED = 2,
		}

		public string id;
		public string name;
		public long roundNumber;
		public string previousRoundId;
		public DateTime openTime;
		public DateTime closeTime;
		public Level[] levels;
		public BoardId boardId;
		public long attempts;
		public long userAttempts;
		public long players;
		public long starStreak;
		public string eventId;

		/// <summary>
		/// Closed from the exact closeTime onward, by server time when available. This matches the
		/// CLOSED boundary in GetPhaseFromCurrentTime.
		/// </summary>
		public bool isClosed {
			get {
				return TimeUtil.serverTimeIfAvailable >= this.closeTime;
			}
		}

		/// <summary>
		/// Returns 0 if closeTime precedes openTime. Otherwise it returns the rounded total days,
		/// at least 1. For example, 30 hours gives 1.25, which rounds to 1, and 6 hours gives 0.25,
		/// which rounds to 0 and is raised to 1.
		/// </summary>
		public int daysInRound {
			get {
				if (closeTime < openTime)
					return 0;
				return Mathf.Max(Mathf.RoundToInt((float)(closeTime - openTime).TotalDays), 1);
			}
		}

		/// <summary>
		/// Targets 18:00 local time on the local close day, moved to the next day if the round
		/// closes later than that. A close at 20:30 gives 18:00 the next day; a close at 09:00
		/// gives 18:00 the same day.
		/// </summary>
		public DateTime nextJamRoundNotificationTime {
			get {
				var closeLocalTime = closeTime.ToLocalTime();
				var dt = new DateTime(
					closeLocalTime.Year,
					closeLocalTime.Month,
					closeLocalTime.Day,
					18,
					0,
					0,
					DateTimeKind.Local);
				if (closeLocalTime > dt)
					dt = dt.AddDays(1);
				return dt;
			}
		}

		public JamRound() : base() {
		}

		/// <summary>
		/// Returns the first level whose board id matches, or null. levels must not be null.
		/// </summary>
		public Level GetLevelByBoardId(string boardId) {
			return this.levels.FirstOrDefault(level => level.boardId.id == boardId);
		}

		public class Level : IEquatable<Level> {
			public string id;
			public string name;
			public string designer;
			public BoardId boardId;
			public string gameMode;
			public int laps;
			public long attempts;

			string m_environment;
			public string environment {
				get {
					return this.m_environment;
				}
				set {
					// A null or empty environment is stored as redwoodforest, so the getter never
					// returns empty.
					this.m_environment = string.IsNullOrEmpty(value) ? "redwoodforest" : value;
				}
			}
			public long userAttempts;
			internal long score;
			internal long? secondaryScore;

			public JamRound jamRound;

			public int index;

			/// <summary>
			/// The path is TrackDirectory plus the sanitized board id, with no extension.
			/// ClearCachedData compares against this exact string to keep current tracks.
			/// </summary>
			public string trackPath {
				get {
					var safeBoardId = Paths.RemoveInvalidCharacters(this.boardId.id);
					return Path.Combine(JamManager.TrackDirectory, safeBoardId);
				}
			}

			public bool hasTrackFile {
				get {
					return File.Exists(this.trackPath);
				}
			}

			public TrackDescriptor CreateTrackDescriptor() {
				return new TrackDescriptor(this, this.trackPath, this.laps, this.name, this.boardId, this.environment) {
					allowRockets = false,
				};
			}

			/// <summary>
			/// Lower is better here. The local score replaces the stored one when the stored one is
			/// not positive or the local one is smaller. For example, stored 5000 and local 4800
			/// gives 4800, and stored 0 and local 6000 gives 6000.
			/// </summary>
			public long GetScore() {
				var score = MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(this.boardId.id);
				if (score != null) {
					if (this.score <= 0 || score.score < this.score) {
						return score.score;
					}
				}
				return this.score;
			}

			public string GetScoreText() {
				return RaceTimeUtil.FormatScore(GetScore());
			}

			/// <summary>
			/// environment and jamRound take no part in the comparison. other must not be null.
			/// </summary>
			public bool Equals(Level other) {
				return this.id == other.id &&
					this.name == other.name &&
					this.designer == other.designer &&
					this.boardId.id == other.boardId.id &&
					this.gameMode == other.gameMode &&
					this.laps == other.laps &&
					this.attempts == other.attempts &&
					this.userAttempts == other.userAttempts &&
					this.score == other.score &&
					this.secondaryScore == other.secondaryScore &&
					this.index == other.index;
			}
		}

		int minutesLeftInRound = -1;
		string jamTimeText = string.Empty;

		public string GetNextRoundText() {
			var time = TimeUtil.serverTimeIfAvailable;
			if (time < this.openTime) {
				return Language.GetTranslatedText("MENU_JAM_NEXTROUND");
			} else if (time < this.closeTime) {
				return Language.GetTranslatedText("MENU_JAM_NEXTROUND");
			} else {
				return Language.GetTranslatedText("MENU_JAM_WAITING");
			}
		}

		/// <summary>
		/// Before opening it counts down to openTime, and while open it counts down to closeTime;
		/// after close it returns empty. Minutes round up. For example, 1500 minutes splits into 1
		/// day, 1 hour and 0 minutes and shows days plus hours. At most two units are shown, and a
		/// zero second unit is dropped.
		/// </summary>
		public string GetNextJamTime() {
			DateTime waitUntilTime;
			var time = TimeUtil.serverTimeIfAvailable;
			if (time < this.openTime) {
				waitUntilTime = this.openTime;
			} else if (time < this.closeTime) {
				waitUntilTime = this.closeTime;
			} else {
				return string.Empty;
			}

			var span = waitUntilTime - time;
			var minutes = Mathf.CeilToInt((float)span.TotalMinutes);
			// The text is rebuilt only when this rounded minute value differs from the stored
			// minutesLeftInRound; otherwise the previous jamTimeText is returned.
			if (minutes != this.minutesLeftInRound) {
				var days = minutes / (24 * 60);
				minutes -= days * 24 * 60;
				var hours = minutes / 60;
				minutes -= hours * 60;
				minutes = minutes % 60;

				var daysText = Language.GetTranslatedText("MENU_JAM_DAYS", days);
				var hoursText = Language.GetTranslatedText("MENU_JAM_HOURS", hours);
				var minutesText = Language.GetTranslatedText("MENU_JAM_MINUTES", minutes);
				if (days > 0) {
					if (hours > 0) {
						this.jamTimeText = string.Format("{0} {1}", daysText, hoursText);
					} else {
						this.jamTimeText = string.Format("{0}", daysText);
					}
				} else if (hours > 0) {
					if (minutes > 0) {
						this.jamTimeText = string.Format("{0} {1}", hoursText, minutesText);
					} else {
						this.jamTimeText = string.Format("{0}", hoursText);
					}
				} else {
					this.jamTimeText = string.Format("{0}", minutesText);
				}

				this.minutesLeftInRound = minutes;
			}

			return this.jamTimeText;
		}

		/// <summary>
		/// Sums each level's GetScore but returns 0 as soon as any level lacks a positive score.
		/// For example, 30000 and 45000 give 75000, while 30000 and 0 give 0.
		/// </summary>
		public long GetCombinedScore() {
			var combinedScore = 0L;
			for (int i = 0; i < this.levels.Length; ++i) {
				var s = this.levels[i].GetScore();
				if (s <= 0)
					return 0;

				combinedScore += s;
			}
			return combinedScore;
		}

		/// <summary>
		/// At exactly openTime the phase is OPEN, and at exactly closeTime it is CLOSED.
		/// </summary>
		public Phase GetPhaseFromCurrentTime() {
			var time = TimeUtil.serverTimeIfAvailable;
			if (time < this.openTime) {
				return Phase.WAITING_TO_OPEN;
			} else if (time < this.closeTime) {
				return Phase.OPEN;
			} else {
				return Phase.CLOSED;
			}
		}

		/// <summary>
		/// closeTime and eventId are not compared. Levels are compared by content through
		/// IsContentEqual.
		/// </summary>
		public override bool Equals(JamRound other) {
			var e = this.id == other.id &&
				this.name == other.name &&
				this.roundNumber == other.roundNumber &&
				this.previousRoundId == other.previousRoundId &&
				this.openTime == other.openTime &&
				this.boardId.id == other.boardId.id &&
				this.attempts == other.attempts &&
				this.userAttempts == other.userAttempts &&
				this.players == other.players &&
				this.starStreak == other.starStreak;
			e &= this.levels.IsContentEqual(other.levels);
			return e;
		}
	}
}
