/*
 * Keeps leaderboard caches and a player's pending high scores in step with the server. Fetch calls
 * return a CachedLeaderboard that shows the cached board (with the local score added if asked) and
 * asks the server for a fresh copy; replies are merged by CacheLeaderboard into the dictionary
 * shared by both board types. AddScore saves a score locally and queues a ScoreTask. ProcessScore
 * checks it against the friend board before UploadScore sends it. Poll must be called regularly:
 * it drives the upload client, spaces out requests and retries tasks that are still pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	public class LeaderboardManager : Pollable
	{
		/// <summary>
		/// Each value's integer form indexes the per-board list in leaderboards, so WORLD is slot 0
		/// and FRIEND is slot 1.
		/// </summary>
		public enum LeaderboardType
		{
			WORLD,
			FRIEND
		}

		#region Members

		/// <summary>
		/// Created lazily by uploadScoreClient once TurboNet reports an authenticated session; Poll
		/// drives it only after that.
		/// </summary>
		AuthenticatedClient m_uploadScoreClient;

		// Require a few parameters to instantiate authenticated versions
		readonly string game;
		readonly string platform;
		readonly string version;
		readonly string protocolVersion;
		readonly User user;

		FacebookFriendManager m_facebookFriendManager;
		TwitterFriendManager m_twitterFriendManager;
		DummyFriendManager m_gameCenterFriendManager;
		DummyFriendManager m_googlePlayFriendManager;
		FollowManager m_followManager;

		LocalScores m_localScores;

		/// <summary>
		/// Wraps one saved score through its two stages: processed (checked against the friend
		/// board) and uploaded.
		/// </summary>
		public class ScoreTask
		{
			public ScoreTask (LocalScores.Score score) {
				this.score = score;
			}

			public LocalScores.Score score { get; private set; }

			/// <summary>
			/// Reads and writes the flag on the wrapped LocalScores.Score, so the upload state
			/// lives on the stored score rather than on this task.
			/// </summary>
			public bool uploaded {
				get {
					return score.uploaded;
				}
				set {
					score.uploaded = value;
				}
			}

			public bool processed { get; set; }

			/// <summary>
			/// Stamped when a check or upload request is sent; Poll uses it to wait
			/// secondsUntilRetry before sending the request again.
			/// </summary>
			public DateTime latestRetry { get; set; }

			#region Comparers

			private class SortByLatestRetryAscComparer : IComparer<ScoreTask>
			{
				public int Compare(ScoreTask x, ScoreTask y)
				{
					if (x.latestRetry > y.latestRetry) {
						return 1;
					} else if (x.latestRetry < y.latestRetry) {
						return -1;
					} else {
						return 0;
					}
				}
			}

			/// <summary>
			/// Returns a new comparer on each call; it orders tasks from the oldest latestRetry to
			/// the newest.
			/// </summary>
			public static IComparer<ScoreTask> SortByLatestRetryAsc()
			{
				return new SortByLatestRetryAscComparer();
			}

			#endregion
		}

		/// <summary>
		/// Both queues keep finished tasks until Poll dequeues and drops them; processQueue holds
		/// tasks awaiting the friend-board check, uploadQueue those awaiting SetHighscore.
		/// </summary>
		Queue<ScoreTask> processQueue = new Queue<ScoreTask>();
		Queue<ScoreTask> uploadQueue = new Queue<ScoreTask>();

		/// <summary>
		/// Keyed by boardId; each list has one entry per LeaderboardType, indexed by the enum
		/// value.
		/// </summary>
		IDictionary<string, IList<Leaderboard>> leaderboards = new Dictionary<string, IList<Leaderboard>> ();

		#endregion

		static readonly float secondsBetweenRequests = 0.5f;
		static readonly float secondsUntilRetry = 30f;

		public LeaderboardManager (string game, string gameVersion, string platform, string protocolVersion, User user, LocalScores localScores = null)
		{
			// Set a year back so the first Poll is not held back by the request spacing.
			timeOfLastRequest = DateTime.UtcNow.AddYears (-1);
			lastUploadedScoreTime = DateTime.MinValue;
			this.game = game;
			this.version = gameVersion;
			this.platform = platform;
			this.protocolVersion = protocolVersion;
			this.user = user;
			// Assigned last because the localScores setter checks isAuthenticated, which reads
			// user.
			this.localScores = localScores != null ? localScores : new LocalScores ();
		}

		#region Last requested time

		public DateTime timeOfLastRequest { private get; set; }

		public DateTime lastUploadedScoreTime { get; private set; }

		public string lastUploadedBoardId { get; private set; }

		#endregion

		#region Privates

		/// <summary>
		/// Creates the client only once and hands it the friend managers set so far; it stays null
		/// until TurboNet is authenticated.
		/// </summary>
		AuthenticatedClient uploadScoreClient { get {
			if (m_uploadScoreClient == null && TurboNet.instance.IsAuthenticated()) {
				m_uploadScoreClient = TurboNet.instance.InstantiateAuthenticatedClient ();
				m_uploadScoreClient.facebookFriendManager = m_facebookFriendManager;
				m_uploadScoreClient.twitterFriendManager = m_twitterFriendManager;
				m_uploadScoreClient.gameCenterFriendManager = m_gameCenterFriendManager;
				m_uploadScoreClient.googlePlayFriendManager = m_googlePlayFriendManager;
				m_uploadScoreClient.followManager = m_followManager;
			}
			return m_uploadScoreClient;
		}}

		bool isAuthenticated { get { return TurboNet.instance.IsAuthenticated() && user != null; }}

		#endregion

		#region Friends

		public FacebookFriendManager facebookFriendManager {
			set {
				m_facebookFriendManager = value;

				// The field is set first, so a client created by this getter already picks up the
				// new manager; the explicit assignment covers a client that already exists.
				if (uploadScoreClient != null) {
					uploadScoreClient.facebookFriendManager = value;
				}
			}
		}

		public TwitterFriendManager twitterFriendManager {
			set {
				m_twitterFriendManager = value;

				if (uploadScoreClient != null) {
					uploadScoreClient.twitterFriendManager = value;
				}
			}
		}

		public DummyFriendManager gameCenterFriendManager {
			set {
				m_gameCenterFriendManager = value;

				if (uploadScoreClient != null) {
					uploadScoreClient.gameCenterFriendManager = value;
				}
			}
		}

		public DummyFriendManager googlePlayFriendManager {
			set {
				m_googlePlayFriendManager = value;

				if (uploadScoreClient != null) {
					uploadScoreClient.googlePlayFriendManager = value;
				}
			}
		}

		public FollowManager followManager {
			set {
				m_followManager = value;

				if (uploadScoreClient != null) {
					uploadScoreClient.followManager = value;
				}
			}
		}

		#endregion

		#region Local scores

		public LocalScores localScores {
			get { return m_localScores; }
			// Replacing the store drops every queued task and cached board. Unuploaded scores are
			// requeued only if authentication holds at this moment; a score skipped here is not
			// picked up when login happens later.
			set {
				m_localScores = value;

				processQueue.Clear ();
				uploadQueue.Clear ();
				leaderboards.Clear ();

				foreach (LocalScores.Score score in m_localScores) {
					if (!score.uploaded && isAuthenticated) {
						ScoreTask scoreTask = new ScoreTask (score);
						processQueue.Enqueue(scoreTask);
					}
				}
			}
		}

		#endregion

		#region Leaderboard caches

		Client InstantiateClient() {
			if (isAuthenticated) {
				return new AuthenticatedClient(game, version, platform, protocolVersion, user) {
					facebookFriendManager = m_facebookFriendManager,
					twitterFriendManager = m_twitterFriendManager,
					gameCenterFriendManager = m_gameCenterFriendManager,
					googlePlayFriendManager = m_googlePlayFriendManager,
					followManager = m_followManager
				};
			} else {
				return new Client(game, version, platform, protocolVersion);
			}
		}

		/// <summary>
		/// Picks its client and starts the request from the base constructor, before the derived
		/// constructor body has run.
		/// </summary>
		public abstract class CachedLeaderboard : Cached<Leaderboard> {
			protected Client client;
			protected LeaderboardManager leaderboardManager;

			protected abstract void GetLeaderboard(Leaderboard leaderboard, string cursor);

			protected CachedLeaderboard (Leaderboard leaderboard, LeaderboardManager leaderboardManager, string cursor) : base (leaderboard) {
				this.leaderboardManager = leaderboardManager;
				this.client = leaderboardManager.InstantiateClient ();

				GetLeaderboard (leaderboard, cursor);
			}

			public DateTime lastFetched {
				get {
					var leaderboard = Get ();
					return leaderboard == null ? DateTime.MinValue : leaderboard.lastFetched;
				}
			}

			public override void Poll () {
				// Drives the request only until it has succeeded or failed.
				if (client != null && !updated && !failed) {
					client.Poll ();
				}
			}
		}

		public class CachedFriendLeaderboard : CachedLeaderboard {
			/// <summary>
			/// Set from insertMyLocalScore only after the base constructor has already sent the
			/// request; the reply callbacks read it whenever they run.
			/// </summary>
			bool insertLocalScore = true;

			public CachedFriendLeaderboard (Leaderboard leaderboard, LeaderboardManager leaderboardManager, bool insertMyLocalScore) : base (leaderboard, leaderboardManager, null) {
				this.insertLocalScore = insertMyLocalScore;
			}

			protected void UpdateCachedLeaderboard(Leaderboard leaderboard) {
				if (insertLocalScore) {
					// The reply is merged into the shared cache first, and the stored board (which
					// may be a newer cached copy) is what gets the local score and is reported.
					leaderboard = leaderboardManager.InsertLocalScore(leaderboardManager.CacheLeaderboard(leaderboard, LeaderboardType.FRIEND));
				} else {
					leaderboard = leaderboardManager.CacheLeaderboard(leaderboard, LeaderboardType.FRIEND);
				}
				UpdateFinished(leaderboard);
			}

			protected override void GetLeaderboard (Leaderboard leaderboard, string cursor) {
				// Friend boards need an authenticated client; otherwise the cache fails at once
				// with no request sent.
				if (client is AuthenticatedClient) {
					AuthenticatedClient authenticatedClient = client as AuthenticatedClient;

					authenticatedClient.GetFollowingLeaderboard(
						leaderboard.boardId,
						UpdateCachedLeaderboard,
						UpdateFailed);
				} else {
					UpdateFailed (ResponseStatus.FAILED, "Client is not authenticated.");
				}
			}
		}

		public class CachedWorldLeaderboard : CachedLeaderboard {
			bool insertLocalScore;

			public CachedWorldLeaderboard (Leaderboard leaderboard, LeaderboardManager leaderboardManager, string cursor, bool insertLocalScore) : base (leaderboard, leaderboardManager, cursor) {
				this.insertLocalScore = insertLocalScore;
			}

			protected void UpdateCachedLeaderboard(Leaderboard leaderboard) {
				GetLeaderboardFinished (leaderboardManager.CacheLeaderboard (leaderboard, LeaderboardType.WORLD));
			}

			protected void GetLeaderboardFinished(Leaderboard leaderboard) {
				if (insertLocalScore) {
					leaderboard = leaderboardManager.InsertLocalScore (leaderboard);
				} else {
					// Setting the flag tells FetchNextLeaderboard that later pages need no local
					// score insertion.
					leaderboard.didInsertLocalScore = true;
					leaderboard = leaderboardManager.RemoveLocalScore (leaderboard);
				}
				UpdateFinished(leaderboard);
			}

			protected override void GetLeaderboard (Leaderboard leaderboard, string cursor) {
				// Only the first page, with no cursor, goes through the shared cache; cursor pages
				// skip CacheLeaderboard and go straight to GetLeaderboardFinished.
				if (cursor == null) {
					client.GetLeaderboard(
						leaderboard.boardId,
						UpdateCachedLeaderboard,
						UpdateFailed,
						null);
				} else {
					client.GetLeaderboard(
						leaderboard.boardId,
						GetLeaderboardFinished,
						UpdateFailed,
						cursor
					);
				}
			}
		}

		/// <summary>
		/// Hands back the cached friend board, or an empty one for an unknown id, at once, then
		/// refreshes it through the new object.
		/// </summary>
		public CachedLeaderboard FetchFriendLeaderboard(string boardId, bool insertMyLocalScore = true) {
			var cachedLeaderboard = GetCachedLeaderboard (boardId, LeaderboardType.FRIEND);
			
			if (insertMyLocalScore) {
				return new CachedFriendLeaderboard (InsertLocalScore (cachedLeaderboard), this, insertMyLocalScore);
			} else {
				return new CachedFriendLeaderboard (cachedLeaderboard, this, insertMyLocalScore);
			}
		}

		public CachedLeaderboard FetchWorldLeaderboard(string boardId, bool insertMyLocalScore = true) {
			var cachedLeaderboard = GetCachedLeaderboard (boardId, LeaderboardType.WORLD);
			if (insertMyLocalScore) {
				return new CachedWorldLeaderboard (InsertLocalScore (cachedLeaderboard), this, null, insertMyLocalScore);
			} else {
				return new CachedWorldLeaderboard (cachedLeaderboard, this, null, insertMyLocalScore);
			}
		}

		public CachedLeaderboard FetchNextLeaderboard(Leaderboard leaderboard) {
			// Passes the previous page's cursor; the local score is inserted only if no earlier
			// page already holds it or had insertion turned off.
			return new CachedWorldLeaderboard (leaderboard, this, leaderboard.cursor, !leaderboard.didInsertLocalScore);
		}

		/// <summary>
		/// Returns the stored board, which is not always the one passed in.
		/// </summary>
		Leaderboard CacheLeaderboard(Leaderboard newLeaderboard, LeaderboardType type) {
			string boardId = newLeaderboard.boardId;
			var leaderboard = leaderboards.ContainsKey (boardId) ? leaderboards [boardId] [(int)type] : null;

			// was not previously cached or has been cached but is now outdated or cached in future
			if (leaderboard == null || leaderboard.lastFetched < newLeaderboard.lastFetched || leaderboard.lastFetched > DateTime.UtcNow) {
				IList<Leaderboard> friendWorldLeaderboards = null;
				
				if (!leaderboards.ContainsKey (boardId)) {
					friendWorldLeaderboards = new List<Leaderboard> ();
					// Fills every type slot with an empty Leaderboard so indexing by the other
					// type also works.
					int typeCount = Enum.GetValues(typeof(LeaderboardType)).Length;
					for (int i = 0; i < typeCount; i++) {
						friendWorldLeaderboards.Add (new Leaderboard (newLeaderboard.boardId));
					}
				} else {
					friendWorldLeaderboards = leaderboards [boardId];
				}
				friendWorldLeaderboards [(int)type] = newLeaderboard;
				leaderboards [boardId] = friendWorldLeaderboards;
			}
			return leaderboards [boardId] [(int)type];
		}

		public Leaderboard InsertLocalScore(Leaderboard leaderboard) {
			// inject local score
			string boardId = leaderboard.boardId;
			var localScore = localScores.FindScore(boardId);
			if (localScore != null) {
				// A first page always gets the local score. A later page gets it only when the
				// score compares below that page's last sorted entry; an empty later page gets
				// nothing.
				if (leaderboard.cursor == null) {
					leaderboard.AddScore (user, localScore);
					leaderboard.didInsertLocalScore = true;
				} else {
					IList<Highscore> highscores = leaderboard.GetSortedList ();
					if (highscores.Count > 0 && localScore.CompareTo (highscores [highscores.Count - 1]) < 0) {
						leaderboard.AddScore (user, localScore);
						leaderboard.didInsertLocalScore = true;
					}
				}
			}
			return leaderboard;
		}

		Leaderboard RemoveLocalScore(Leaderboard leaderboard) {
			if (isAuthenticated) {
				// Removes by user id, so it takes out whichever entry the server returned for this
				// user as well.
				leaderboard.RemoveScore (user.userId);
			}
			return leaderboard;
		}

		public void ClearCachedLeaderboards() {
			leaderboards.Clear ();
		}

		public Leaderboard GetCachedLeaderboard(string boardId, LeaderboardType type) {
			// An unknown id yields a new, empty board that is not stored in the cache.
			var leaderboard = leaderboards.ContainsKey(boardId) ? leaderboards [boardId] [(int)type] : new Leaderboard(boardId);
			return leaderboard;
		}

		#endregion

		#region Add score

		public LeaderboardManager.ScoreTask AddScore(
				IList<string> boardIds,
				IList<string> boardNames,
				RankedBoards rankedBoard,
				string blobFilePath,
				long score,
				long? secondaryScore = null,
				IList<string> playedUserIds = null,
				Dictionary<string, string> properties = null) {

			// A null result from the store means nothing is queued and null is returned.
			var newScore = localScores.AddScore (boardIds, boardNames, rankedBoard, blobFilePath, score, secondaryScore, playedUserIds, properties);
			LeaderboardManager.ScoreTask scoreTask = null;
			if (newScore != null) {
				scoreTask = new ScoreTask (newScore);
				processQueue.Enqueue(scoreTask);

				// The first check is sent at once; Poll only retries it later.
				ProcessScore (scoreTask);
			}

			return scoreTask;
		}

		void ProcessScore(ScoreTask scoreTask) {

			if (uploadScoreClient == null) {
				Debug.LogWarning ("Can't process score when not logged in");
				return;
			}

			// Stamping both times makes Poll wait before its next request and before retrying this
			// task.
			scoreTask.latestRetry = timeOfLastRequest = DateTime.UtcNow;
			var myScore = scoreTask.score;

			// Only the first board id is checked. The error callback does nothing, so the task
			// stays unprocessed and Poll resends the check after secondsUntilRetry.
			uploadScoreClient.GetFollowingLeaderboard (
				myScore.boardIds [0],
				delegate(Leaderboard leaderboard) {
					CacheLeaderboard (leaderboard, LeaderboardType.FRIEND);

					if (!scoreTask.uploaded) {

						IList<Highscore> highscores = leaderboard.GetSortedList ();
						List<string> lowerRankedUserIds = new List<string> ();
						bool foundMyScore = false;
						bool foundLowerRankedPlayer = true;
						bool wasHighestScore = true;
						// Walks the sorted list from its last index down to 0. Entries are
						// collected into lowerRankedUserIds until one compares no greater than
						// myScore.
						for (int i = highscores.Count - 1; i >= 0; i--) {
							Highscore current = highscores [i];
							if (myScore.CompareTo (current) >= 0) {
								foundLowerRankedPlayer = false;
							}
						
							if (!foundMyScore && current.userId == user.userId) {
								foundMyScore = true;
								// Entries gathered before the player's own entry are dropped, so
								// only those seen after it are kept.
								lowerRankedUserIds.Clear ();
								// If the new score does not beat the player's server entry, that
								// entry is saved locally, the score counts as uploaded and no
								// upload is queued.
								if (myScore.CompareTo (current) >= 0) {
									wasHighestScore = false;
									myScore.uploaded = true;
									localScores.AddScore (myScore.boardIds, myScore.boardNames, myScore.rankedBoards, current);
									break;
								}
							} else if (foundLowerRankedPlayer) {
								lowerRankedUserIds.Add (current.userId);
							}
						}

						// Marking processed makes Poll drop the task from processQueue; a score
						// that still wins moves on to uploadQueue with the passed user ids.
						scoreTask.processed = true;
						if (wasHighestScore) {
							myScore.passedUserIds = lowerRankedUserIds;
							uploadQueue.Enqueue (scoreTask);
							UploadScore (scoreTask);
							InsertLocalScore (leaderboard);
						}
					}
				},
				delegate(ResponseStatus status, string errorMessage) {
				}
			);
		}

		void UploadScore(LeaderboardManager.ScoreTask scoreTask) {

			if (uploadScoreClient == null) {
				Debug.LogWarning ("Can't upload score when not logged in");
				return;
			}

			scoreTask.latestRetry = timeOfLastRequest = DateTime.UtcNow;
			var myScore = scoreTask.score;

			var blobData = myScore.GetBlobData();
			// A score that names a blob file whose data cannot be read is dropped from storage and
			// marked uploaded, so it is never retried.
			if (blobData == null && !string.IsNullOrEmpty (myScore.blobFilePath)) {
				Debug.LogError ("Blobdata is null, cannot upload score");
				scoreTask.uploaded = true;
				localScores.RemoveScore (myScore);
				return;
			}

			// Failure does nothing, leaving the task pending for Poll to resend after
			// secondsUntilRetry.
			uploadScoreClient.SetHighscore (myScore.boardIds, myScore.boardNames, myScore.rankedBoards, myScore.score, myScore.secondaryScore, myScore.passedUserIds, myScore.playedUserIds, myScore.properties, blobData, myScore.uuid,
				delegate() {
					scoreTask.uploaded = true;
					lastUploadedScoreTime = DateTime.UtcNow;
					lastUploadedBoardId = myScore.boardIds[0];
					Debug.Log ("Uploaded new score: " + myScore.score + " on " + ArrayUtil.ToString(myScore.boardIds, null));
				},
				delegate(ResponseStatus status, string errorMessage) {},
				delegate() {
					// The third callback also removes the score from local storage and refetches
					// the friend board, merging the reply into the cache with the local score
					// added.
					scoreTask.uploaded = true;
					localScores.RemoveScore(myScore);
					// reload leaderboards so we see our new position
					uploadScoreClient.GetFollowingLeaderboard(myScore.boardIds [0],
						delegate(Leaderboard newLeaderboard) {
							InsertLocalScore (CacheLeaderboard (newLeaderboard, LeaderboardType.FRIEND));
						},
						delegate (ResponseStatus status, string errorMessage) {}
					);
				}
			);
		}

		#endregion

		#region Poll

		public void Poll() {
			if (m_uploadScoreClient != null) {
				// The upload client is polled whatever the spacing, so replies to requests already
				// sent keep arriving.
				m_uploadScoreClient.Poll();
			}

			DateTime now = DateTime.UtcNow;
			// No queue work while TimeUtil.IsUpToDate holds for timeOfLastRequest and
			// secondsBetweenRequests.
			if (TimeUtil.IsUpToDate(now, timeOfLastRequest, secondsBetweenRequests)) {
				return;
			}
			ScoreTask scoreTask = null;

			// Dequeues and drops finished tasks until it reaches one still pending, so each queue
			// advances at most one task per call.
			while (processQueue.Count > 0) {
				scoreTask = processQueue.Dequeue();

				if (scoreTask == null || (!scoreTask.processed && !scoreTask.uploaded)) {
					break;
				}
			}

			if (scoreTask != null) {
				if (!scoreTask.processed && !scoreTask.uploaded) {
					if (!TimeUtil.IsUpToDate(now, scoreTask.latestRetry, secondsUntilRetry)) {
						ProcessScore (scoreTask);
					}
					// A pending task goes back to the end of the queue whether or not it was
					// resent, giving the tasks a turn each. If the loop drained only finished
					// tasks, scoreTask holds a finished one and nothing is re-enqueued.
					processQueue.Enqueue(scoreTask);
				}
			}

			scoreTask = null;

			while (uploadQueue.Count > 0) {
				scoreTask = uploadQueue.Dequeue();

				if (scoreTask == null || !scoreTask.uploaded) {
					break;
				}
			}

			if (scoreTask != null) {
				if (!scoreTask.uploaded) {
					// A task whose latestRetry is still within secondsUntilRetry is skipped for
					// now but kept.
					if (!TimeUtil.IsUpToDate(now, scoreTask.latestRetry, secondsUntilRetry)) {
						UploadScore (scoreTask);
					}
					uploadQueue.Enqueue(scoreTask);
				}
			}
		}

		/// <summary>
		/// Counts only tasks still pending, since finished ones stay queued until Poll removes
		/// them.
		/// </summary>
		public int processQueueSize {
			get {
				int count = 0;
				foreach (var score in processQueue) {
					if (!score.processed && !score.uploaded) {
						count++;
					}
				}
				return count;
			}
		}

		/// <summary>
		/// Likewise counts only tasks not yet marked uploaded.
		/// </summary>
		public int uploadQueueSize {
			get {
				int count = 0;
				foreach (var score in uploadQueue) {
					if (!score.uploaded) {
						count++;
					}
				}
				return count;
			}
		}

		#endregion
	}
}
