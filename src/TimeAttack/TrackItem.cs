/*
 * A scrollable time-attack track entry that shows a track's background, name, best time and an
 * optional boss button, and starts play, stats, leaderboard, boss and share actions when tapped.
 * Per-track data and rank caches live in TrackInfo, while network listeners and updaters live on
 * the item. Update polls each of these every frame, so the callbacks they carry fire from there.
 * Premium tracks are loaded or downloaded through DownloadPremiumTrackAndDo before any action that
 * needs their descriptor.
 */
namespace TimeAttack
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Drasania.Net;
	using UnityEngine;
	
	public class TrackItem : ClickTarget
	{
		/// <summary>
		/// Caches here are keyed by board id string, so any item holding the same TrackInfo reuses
		/// fetched ranks and friend boards instead of refetching.
		/// </summary>
		public class TrackInfo
		{
			public Dictionary<string, Drasania.Net.CachedBoardRanks> cachedBoardRankss = new Dictionary<string, Drasania.Net.CachedBoardRanks>();
			public TrackDescriptor trackDesc;
			public Dictionary<string, Drasania.Net.LeaderboardManager.CachedLeaderboard> cachedFriendleaderboards = new Dictionary<string, Drasania.Net.LeaderboardManager.CachedLeaderboard>();
			public Rewards.RewardSet rewards;
			public bool isShowingStats;
			public int trackNumber;
			public int backgroundIndex;
			public int premiumWeek;
			public bool useRockets;
			public GameSystem.GameMode gameMode;

			/// <summary>
			/// A premiumWeek of zero or below marks a regular track; any positive week marks a
			/// premium track whose descriptor may still need loading or downloading.
			/// </summary>
			public bool isPremiumTack
			{
				get
				{
					return this.premiumWeek > 0;
				}
			}
		}

		[SerializeField]
		private Animator trackStatsAnimator;

		[SerializeField]
		private Animator globalStatsAnimator;
		
		[SerializeField]
		private TurboLabel globalStatsLabel;
		
		[SerializeField]
		private Animator friendsStatsAnimator;
		
		[SerializeField]
		private TurboLabel friendsStatsLabel;
		
		[SerializeField]
		private UITexture background;

		[SerializeField]
		private TurboLabel trackNameLabel;

		[SerializeField]
		private TurboLabel trackTimeLabel;
		
		[SerializeField]
		private TurboLabel trackNumberLabel;	
		
		[SerializeField]
		private GameObject bossButton;		
		
		private FileCacheListener fileCacheListener;
		/// <summary>
		/// Set only while a friend leaderboard fetch is pending; DisplaySocialRank clears it, which
		/// stops Update from polling it.
		/// </summary>
		private Drasania.Net.Pollable friendLeaderboardUpdater;
		private AuthenticatedClient authenticatedClient;
		private ReplayDownloader replayDownloader;
		public UITexture bossTexture;
		
		/// <summary>
		/// One listener per board id, created by InitWorldRank; Update polls a board only when this
		/// dictionary has its entry.
		/// </summary>
		public Dictionary<string, Drasania.Net.FileCacheListener> cachedBoardRanksListeners = new Dictionary<string, FileCacheListener>();

		private Dictionary<string, Drasania.Net.CachedBetterHighscore> cachedBetterHighscores = new Dictionary<string, Drasania.Net.CachedBetterHighscore>();
		
		private BossItem bossItem = null;

		public TrackInfo trackInfo { get; private set; }

		/// <summary>
		/// useRockets is stored before InitFromTrackDescriptor runs because the score lookup reads
		/// the rocket or normal board from it. bossItem is reset so a reused item does not keep a
		/// boss from its previous track.
		/// </summary>
		public void Init(TrackInfo trackInfo, bool useRockets)
		{
			this.trackInfo = trackInfo;
			this.trackInfo.useRockets = useRockets;
			this.bossItem = null;
			this.trackStatsAnimator.SetBool("Show Stats", trackInfo.isShowingStats);
			this.trackStatsAnimator.Play("Default");
			this.trackNumberLabel.text = trackInfo.trackNumber.ToString();
			this.trackTimeLabel.text = string.Empty;
			this.InitFromTrackDescriptor(useRockets);
		}

		/// <summary>
		/// Nulling the client makes the next GetScore create a fresh authenticated client when the
		/// player is signed in.
		/// </summary>
		public void InitFromTrackDescriptor(bool useRockets)
		{
			// clear the authenticated client so that the track score is fetched again
			this.authenticatedClient = null;

			// A premium track with no descriptor is first read from disk. If the read throws, the
			// stored descriptor is deleted. If none is loaded, a download of missing tracks is
			// started and the item falls back to the week label below.
			if (this.trackInfo.isPremiumTack && trackInfo.trackDesc == null)
			{
				// load track descriptor from disk
				var premiumTracks = PremiumTracksManager.instance;
				try
				{
					this.trackInfo.trackDesc = premiumTracks.LoadTrackDescriptor(this.trackInfo.premiumWeek);
				}
				catch (Exception loadException)
				{
					Debug.LogException(loadException);
					premiumTracks.DeleteTrackDescriptor(this.trackInfo.premiumWeek); // delete bad track data
				}

				// if it's missing, download it
				if (this.trackInfo.trackDesc == null)
				{
					premiumTracks.DownloadMissingTracks();
				}
			}

			if (this.trackInfo.trackDesc == null)
			{
				this.background.mainTexture = null;
				this.trackNameLabel.text = Language.GetTranslatedText("MENU_TIMEATTACK_TRACKWEEK", this.trackInfo.premiumWeek);
			}
			else
			{
				string texturePath = this.GetBackgroundTexturePath(this.trackInfo.trackDesc.environment, this.trackInfo.backgroundIndex);
				var texture = GameResources.LoadTexture(texturePath);
				this.background.mainTexture = texture;
				
				this.trackNameLabel.text = this.trackInfo.trackDesc.name;
				// The score may arrive asynchronously; the label stays empty (set in Init) until
				// the callback runs, and "N/A" is passed as the text for a missing score.
				this.GetScore(useRockets, score =>
				{
					this.trackTimeLabel.text = RaceTimeUtil.FormatScore(score, "N/A");
				});
				
				// For a boss track, completed bosses are scanned. A match on the track's own id
				// sets bossItem and keeps scanning. A match on the id returned by
				// GetProBossIdFromBossId wins: it switches the texture, sets bossItem and stops.
				if (BossEncyclopedia.IsBossId(this.trackInfo.trackDesc.filename))
				{
					string proBossId = this.trackInfo.trackDesc.filename;
					string standardBossId = BossEncyclopedia.GetProBossIdFromBossId(proBossId);
					
					//UI
					
					Texture bossTexture = BossEncyclopedia.GetBossTextureById(proBossId);
					
					foreach(BossItem boss in MonoSingleton<GameProgress>.instance.completedBosses)
					{
						if(boss.id == proBossId)
						{
							bossItem = boss;
						}
						
						if(boss.id == standardBossId)
						{
							bossTexture = BossEncyclopedia.GetBossTextureById(standardBossId);
							bossItem = boss;
							break;
						}
					}
					
					this.bossTexture.mainTexture = bossTexture;
					this.bossButton.SetActive(true);
					this.trackNumberLabel.gameObject.SetActive(false);
				}
				else
				{
					this.bossTexture.mainTexture = null;
					this.bossButton.SetActive(false);
					this.trackNumberLabel.gameObject.SetActive(true);
				}
			}
		}
		
		/// <summary>
		/// Refreshes the time label for the newly selected board and collapses the stats panel, so
		/// ranks fetched for the other board are not left showing.
		/// </summary>
		public void UpdateUseRockets(bool useRockets)
		{
			this.trackInfo.useRockets = useRockets;
			if (this.trackInfo.trackDesc != null)
			{
				this.GetScore(useRockets, score =>
				{
					this.trackTimeLabel.text = RaceTimeUtil.FormatScore(score, "N/A");
				});
			}
			
			this.trackInfo.isShowingStats = false;
			this.trackStatsAnimator.SetBool("Show Stats", false);
		}

		/// <summary>
		/// Environments not in the switch keep an empty name and a count of 1. For example,
		/// "desert" with index 4 gives 1 + 4 % 3 = 2, so "Menus/timeattack_desert2". An unknown
		/// environment always gives "Menus/timeattack_1".
		/// </summary>
		private string GetBackgroundTexturePath(string environment, int backgroundIndex)
		{
			string backgroundName = string.Empty;
			var count = 1;

			switch (environment)
			{
				case "redwoodforest":
					backgroundName = "forest";
					count = 3;
					break;

				case "junkyard":
					backgroundName = "junkyard";
					count = 3;
					break;

				case "stadium":
					backgroundName = "stadium";
					count = 3;
					break;

				case "desert":
					backgroundName = "desert";
					count = 3;
					break;
				
				case "favela":
					backgroundName = "favela";
					count = 3;
					break;	
			}

			int number = 1 + (backgroundIndex % count);
			return "Menus/timeattack_" + backgroundName + number;
		}

		/// <summary>
		/// The friends panel is hidden when not signed in. Otherwise the cached friend board is
		/// reused unless it is missing or not up to date against the 120 age passed to
		/// TimeUtil.IsUpToDate, in which case a new fetch is stored and shows a loading state.
		/// </summary>
		private void InitSocialRank(bool useRockets)
		{
			var turboNet = MonoSingleton<TurboNet>.instance;
			this.friendsStatsAnimator.gameObject.SetActive(true);
			if (turboNet.IsAuthenticated())
			{
				var boardId = useRockets ? trackInfo.trackDesc.boardId.rocketId : trackInfo.trackDesc.boardId;
				int leaderboardCacheAge = 120;
				
				if(!trackInfo.cachedFriendleaderboards.ContainsKey(boardId.id) || !TimeUtil.IsUpToDate(DateTime.UtcNow, trackInfo.cachedFriendleaderboards[boardId.id].lastFetched, (float)leaderboardCacheAge))
				{
					this.friendsStatsAnimator.SetBool("Loading", true);
					
					trackInfo.cachedFriendleaderboards[boardId.id] = turboNet.leaderboardManager.FetchFriendLeaderboard(boardId.id, true);
					// Kept so Update polls the fetch; onUpdate and onFail both end in
					// DisplaySocialRank, which clears it again.
					this.friendLeaderboardUpdater = trackInfo.cachedFriendleaderboards[boardId.id];
					
					trackInfo.cachedFriendleaderboards[boardId.id].onUpdate = (Leaderboard gitLeaderboard) =>
					{
						this.DisplaySocialRank(gitLeaderboard);
					};
					
					trackInfo.cachedFriendleaderboards[boardId.id].onFail = (ResponseStatus status) =>
					{
						this.DisplaySocialRank(null);
					};
				}
				else
				{
					this.DisplaySocialRank(trackInfo.cachedFriendleaderboards[boardId.id].Get());
				}
			}
			else
			{
				this.friendsStatsAnimator.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// When no up-to-date ranks are cached, the player's score is fetched first. Ranks are
		/// requested only if signed in or the score is positive. Otherwise the world rank is shown
		/// straight away, which shows the not-available text unless ranks are already cached for
		/// this board.
		/// </summary>
		private void InitWorldRank(bool useRockets)
		{
			var boardId = useRockets ? trackInfo.trackDesc.boardId.rocketId : trackInfo.trackDesc.boardId;
			if(!trackInfo.cachedBoardRankss.ContainsKey(boardId.id) || !trackInfo.cachedBoardRankss[boardId.id].isUpToDate)
			{
				this.globalStatsAnimator.SetBool("Loading", true);
				GetScore(useRockets, score =>
				{					
					var authenticated = MonoSingleton<TurboNet>.instance.IsAuthenticated();
					if (authenticated || (score != null && score.Value > 0)) 
					{
						// A null score is sent as a null highscore array rather than an array
						// holding null.
						long?[] highscore = score.HasValue ? new long?[]{score} : null;
						var boardIds = new string[]{ boardId.id };
						trackInfo.cachedBoardRankss[boardId.id] = new CachedBoardRanks(TimeAttackMenu.cacheDirectory, authenticated, boardIds, highscore);
						// Success, ConnectionFailed and Failure all redraw the rank, so the
						// loading state ends even when the request fails; any other status is
						// ignored.
						cachedBoardRanksListeners[boardId.id] = new FileCacheListener((fileStatus, status, errorMessage) =>
						{
							switch (status)
							{
								case FileCacheStatus.Success:
								case FileCacheStatus.ConnectionFailed:
								case FileCacheStatus.Failure:
									this.DisplayWorldRank(useRockets);
									break;
								
								default:
									
									break;
							}
						});
						// The refresh and first poll run here immediately; Update keeps refreshing
						// and polling the same pair on later frames.
						trackInfo.cachedBoardRankss[boardId.id].Refresh(cachedBoardRanksListeners[boardId.id]);
						cachedBoardRanksListeners[boardId.id].Poll();
					} 
					else 
					{
						this.DisplayWorldRank(useRockets);
					}
				});
			}	
			else
			{
				Debug.Log("Has Cashed");
				this.DisplayWorldRank(useRockets);
			}
		}

		/// <summary>
		/// Clearing the updater stops Update polling the finished fetch. The friends panel is shown
		/// only when the player has a rank; a null leaderboard hides it.
		/// </summary>
		private void DisplaySocialRank(Leaderboard leaderboard)
		{
			this.friendsStatsAnimator.SetBool("Loading", false);

			this.friendLeaderboardUpdater = null;

			long? rank = null;

			var numPlayers = 0;
			
			if (leaderboard != null)
			{
				numPlayers = leaderboard.Count;
				rank = leaderboard.getBestRank(PublicProfile.GetMe().userId);
			}

			this.friendsStatsAnimator.gameObject.SetActive(rank.HasValue);
			if (rank != null)
			{
				this.friendsStatsLabel.text = this.GetRankTextTotal(rank.Value, numPlayers);
			}
		}

		/// <summary>
		/// The cached rank is treated as zero-based, so a stored rank of 0 is shown as rank 1. With
		/// no cached list or no rank, the label shows the not-available and not-played texts.
		/// </summary>
		private void DisplayWorldRank(bool useRockets)
		{
			this.globalStatsAnimator.SetBool("Loading", false);

			long? rank = null;
			string percentString = null;
			BoardId boardId = useRockets ? trackInfo.trackDesc.boardId.rocketId : trackInfo.trackDesc.boardId;
			if (trackInfo.cachedBoardRankss.ContainsKey(boardId.id))
			{
				var boardRankList = trackInfo.cachedBoardRankss[boardId.id].Get();

				if (boardRankList != null)
				{
					var boardRank = boardRankList.GetRankByBoardId(boardId.id);
					rank = boardRank.rank;
					percentString = boardRank.GetPercentString();
				}
			}

			if (rank != null)
			{
				this.globalStatsLabel.text = this.GetRankTextPercent(percentString, rank.Value + 1);
			}
			else
			{
				this.globalStatsLabel.text = this.GetRankText(Language.GetTranslatedText("GENERAL_NOT_AVAILABLE"), Language.GetTranslatedText("MENU_TIMEATTACK_NOT_PLAYED"));
			}
		}

		/// <summary>
		/// The authenticated client is created lazily and only when signed in, so a null client may
		/// be passed on; Update polls the client once it exists.
		/// </summary>
		private void GetScore(bool useRockets, Action<long?> onComplete)
		{
			var boardId = useRockets ? trackInfo.trackDesc.boardId.rocketId : trackInfo.trackDesc.boardId;
			var trackName = trackInfo.trackDesc.name;
			var turboNet = MonoSingleton<TurboNet>.instance;

			if (this.authenticatedClient == null && turboNet.IsAuthenticated())
			{
				this.authenticatedClient = turboNet.InstantiateAuthenticatedClient();
			}

			turboNet.GetScoreAsyncIfNeeded(boardId.id, trackName, authenticatedClient, onComplete);
		}

		private string GetRankTextPercent(string percent, long rank)
		{
			return GetRankText(Language.GetTranslatedText("MENU_TIMEATTACK_TOP_PERCENT", percent), Language.GetTranslatedText("MENU_TIMEATTACK_RANKING", rank));
		}
		
		private string GetRankTextTotal(long rank, long numPlayers)
		{
			return GetRankText(Language.GetTranslatedText("MENU_TIMEATTACK_RANKING", rank), Language.GetTranslatedText("MENU_TIMEATTACK_NUM_PLAYERS", numPlayers));
		}

		/// <summary>
		/// The second line is prefixed with a size tag so it renders differently from the first.
		/// </summary>
		private string GetRankText(string line1, string line2)
		{
			return line1 + "\n<size=-100>" + line2;
		}

		/// <summary>
		/// Nothing is polled until a track descriptor is present, since the board id comes from it.
		/// </summary>
		private void Update()
		{
			if (this.trackInfo == null || this.trackInfo.trackDesc == null)
			{
				return;
			}
			var boardId = this.trackInfo.useRockets ? this.trackInfo.trackDesc.boardId.rocketId : this.trackInfo.trackDesc.boardId;

			if (this.friendLeaderboardUpdater != null)
			{
				this.friendLeaderboardUpdater.Poll();
			}
			
			if(trackInfo.cachedBoardRankss.ContainsKey(boardId.id) && cachedBoardRanksListeners.ContainsKey(boardId.id))
			{
				// Update polls only boards that have both cached ranks and a listener on this
				// item, since the cached ranks may have been added by another item.
				trackInfo.cachedBoardRankss[boardId.id].Refresh(cachedBoardRanksListeners[boardId.id]);
				cachedBoardRanksListeners[boardId.id].Poll();
			}
			
			if(this.authenticatedClient != null)
			{
				authenticatedClient.Poll();
			}
			
			//Poll Downloader
			if(this.replayDownloader != null)
			{
				this.replayDownloader.Poll();
			}
			
			if(this.fileCacheListener != null)
			{
				this.fileCacheListener.Poll();
			}
		}

		/// <summary>
		/// Tells the failure callback of DownloadPremiumTrackAndDo whether the download or the
		/// descriptor load failed, so each can show its own error text.
		/// </summary>
		enum DownloadPremiumTrackFailure
		{
			DownloadFailed,
			LoadTrackDescriptorFailed,
		}

		/// <summary>
		/// Premium tracks are downloaded first and then start the opponent-replay flow, with each
		/// failure kind mapped to its own alert text; regular tracks are checked by TrackChecker
		/// before starting against the player's own replay.
		/// </summary>
		void DownloadAndPlay()
		{
			if (this.trackInfo.isPremiumTack)
			{
				this.DownloadPremiumTrackAndDo(
					() => {
						this.DownloadPremiumTrackReplayAndStartTrack();
					}, 
					(failure, errorMessage) =>
					{
						switch (failure)
						{
						case DownloadPremiumTrackFailure.DownloadFailed:
							Alert.ShowError(Language.GetTranslatedText("MENU_TIMEATTACK_TRACKDOWNLOADFAILED"), errorMessage);
							break;
							
						case DownloadPremiumTrackFailure.LoadTrackDescriptorFailed:
							Alert.ShowError(Language.GetTranslatedText("MENU_TIMEATTACK_STARTTRACKERROR"), errorMessage);
							break;
						}
					});
			}
			else
			{
				TrackChecker.CheckTrack(this.trackInfo.trackDesc,
				    () => {					    
					    this.DownloadReplayAndStartTrack();	
				    }
				);
			}
		}
		
		/// <summary>
		/// Memoizes one CachedBetterHighscore per board id for the lifetime of this item, creating
		/// it on the first request.
		/// </summary>
		public CachedBetterHighscore GetCachedBetterHighscore(string boardId)
		{
			CachedBetterHighscore cachedBetterScore;
			if (this.cachedBetterHighscores.TryGetValue(boardId, out cachedBetterScore))
			{
				return cachedBetterScore;
			}
			
			cachedBetterScore = new CachedBetterHighscore(boardId);
			this.cachedBetterHighscores.Add(boardId, cachedBetterScore);
				return cachedBetterScore;
		}

		/// <summary>
		/// Premium tracks always use the normal board, not the rocket board.
		/// </summary>
		private void DownloadPremiumTrackReplayAndStartTrack()
		{
			var track = this.trackInfo.trackDesc;
			var gameMode = GameSystem.GameMode.ReplayAttack;
			var boardId = track.boardId;

			// Cancelling the popup drops the listener, so Update stops polling it.
			ActivityPopup.Show(
				Language.GetTranslatedText("POPUP_ACTIVITY_FINDINGOPPONENTS"), 
				() => {
					this.fileCacheListener = null;
				});
			
			var myScore = MonoSingleton<TurboNet>.instance.GetLocalScores().GetScore(boardId.id);			
			var myTickScore = myScore == null ? (long?) null : myScore.score;
			
			// The player's local score, or null if there is none, is set as the reference score on
			// the shared per-board cache before the refresh runs.
			var cachedBetterScore = this.GetCachedBetterHighscore(boardId.id);
			cachedBetterScore.referenceScore = myTickScore;
			
			this.fileCacheListener = new FileCacheListener(
				(fileStatus, status, errorMessage) => {		
				
				this.fileCacheListener = null;
				ActivityPopup.Hide();
				
				var replay = cachedBetterScore.Get();
				
				this.replayDownloader = new ReplayDownloader();
				
				var settings = new GameSystemSettings();
				settings.isPlayingMultiplePeople = true;
				
				bool isPlayingAgainstMyself = false;
				// The player races their own ghost when no better replay is cached, or when their
				// score is below the replay's, e.g. 5000 against 6000.
				if (replay == null)
				{
					isPlayingAgainstMyself = true;
				} 
				else if (myTickScore != null)
				{				
					if (myTickScore != null && myTickScore < replay.score)
					{
						isPlayingAgainstMyself = true;
					}
				}
				
				// Failure and ConnectionFailed count as an offline start and enable both of the
				// downloader's fallback alerts.
				bool didStartOfflineReplay = status == Drasania.Net.FileCacheStatus.Failure || status == Drasania.Net.FileCacheStatus.ConnectionFailed;
				replayDownloader.isAlertPlayAgainstMyselfEnabled = didStartOfflineReplay;
				replayDownloader.isAlertPlayWithoutOpponentEnabled = didStartOfflineReplay;
				
				bool start = true;
				Profile profile;
				if (isPlayingAgainstMyself)
				{
					settings.isPlayingAgainstMyself = true;
					var me = PublicProfile.GetMe();
					profile = me.ToProfile();
				}
				else
				{
					// A replay opponent is shown at level 0 and gets a placeholder name when its
					// profile has none.
					profile = new Profile(replay);					
					profile.level = 0;
					
					if (string.IsNullOrEmpty(profile.name))
					{
						profile.name = "<Missing Nickname>";
					}
				}
				
				string replayPath = Paths.GetCachedReplayPath(gameMode, boardId.id, profile.userId);
				replayDownloader.DownloadAndPlayReplay(track, boardId.id, profile, settings, gameMode, start, replayPath);
			});
			
			cachedBetterScore.RefreshNow(this.fileCacheListener);
		}

		/// <summary>
		/// Picks the rocket or normal board and races the player's own stored replay on it. A
		/// replay is usable only when found with a positive score, a blob path and an existing
		/// file.
		/// </summary>
		private void DownloadReplayAndStartTrack()
		{
			var boardId = this.trackInfo.useRockets ? this.trackInfo.trackDesc.boardId.rocketId : this.trackInfo.trackDesc.boardId;
			
			var settings = new GameSystemSettings();
			settings.isWatchingReplay = false;
			settings.isPlayingAgainstMyself = true;
			
			var gameMode = GameSystem.GameMode.ReplayAttack;
			var profile = PublicProfile.GetMe().ToProfile();
			var replayScore = MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(boardId.id);
			
			if (replayScore == null || replayScore.score <= 0 || replayScore.blobFilePath == null || File.Exists(replayScore.blobFilePath) == false)
			{
				// With rockets on and no usable rocket replay, the normal board's replay is tried
				// as the ghost before giving up.
				if(trackInfo.useRockets)
				{
					boardId = trackInfo.trackDesc.boardId;
					replayScore = MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(boardId.id);
					if (replayScore != null && replayScore.score > 0 && replayScore.blobFilePath != null && File.Exists(replayScore.blobFilePath) == true)
					{										
						GameSystem.StartLevel(
							gameMode,
							this.trackInfo.trackDesc,
							settings,
							new OpponentDetails(profile, replayScore.blobFilePath));
						
						return;	
					}
				}
				
				// With no usable replay, the track is checked and then started either against its
				// regular career opponent in the track's own game mode, or in ReplayAttack with an
				// empty opponent list.
				TrackChecker.CheckTrack(this.trackInfo.trackDesc,
					() => {
						if (this.trackInfo.trackDesc.regularCareerOpponent != null)
						{
						    GameSystem.StartLevel(
						    	this.trackInfo.gameMode,
						        this.trackInfo.trackDesc,
						        this.trackInfo.trackDesc.regularCareerOpponent,
						        new GameSystemSettings());
						}
						else
						{
							GameSystem.StartLevel(
								GameSystem.GameMode.ReplayAttack,
						    	this.trackInfo.trackDesc,
							    settings,
							    new OpponentDetails[0]);
						}
						
					});
			}
			else
			{
				GameSystem.StartLevel(
					gameMode,
					this.trackInfo.trackDesc,
					settings,
					new OpponentDetails[]{
						new OpponentDetails(profile, replayScore.blobFilePath)
					});
			}
		}

		private void OnClickStats()
		{
			if (this.trackInfo.isPremiumTack)
			{
				this.DownloadPremiumTrackAndDo(
					() => {
						this.ToggleStats();
					}, 
					(failure, errorMessage) =>
					{
						Alert.ShowError(Language.GetTranslatedText("MENU_TIMEATTACK_TRACKDOWNLOADFAILED"), errorMessage);
					});
			}
			else
			{
				this.ToggleStats();
			}
		}

		/// <summary>
		/// Ranks are fetched only when the panel opens; closing it just plays the animation.
		/// </summary>
		private void ToggleStats()
		{
			this.trackInfo.isShowingStats = !this.trackInfo.isShowingStats;
			this.trackStatsAnimator.SetBool("Show Stats", trackInfo.isShowingStats);

			if (this.trackInfo.isShowingStats)
			{
				this.InitWorldRank(this.trackInfo.useRockets);
				this.InitSocialRank(this.trackInfo.useRockets);
			}
		}

		private void OnClickPlay()
		{
			// The track's rewards are handed to the active main menu item before play starts.
			MainMenuItemList.activeMainMenuItem.rewards = this.trackInfo.rewards;
			this.DownloadAndPlay();
		}
		
		/// <summary>
		/// Does nothing unless InitFromTrackDescriptor matched a completed boss. The replaying boss
		/// id is set before the level starts in Career mode.
		/// </summary>
		private void OnClickBoss()
		{
			if (bossItem != null)
			{
				TrackChecker.CheckTrack(bossItem.trackDesc,
					() => {
						
						BossEncyclopedia.replayingBossId = bossItem.id;
								
						GameSystem.StartLevel(
							GameSystem.GameMode.Career,
				        	bossItem.trackDesc,
				        	bossItem.opponent,
				        	new GameSystemSettings());
						
					});
			}
		}

		private void OnClickLeaderboard()
		{
			if (this.trackInfo.isPremiumTack)
			{
				this.DownloadPremiumTrackAndDo(
					() => {
						this.OpenLeaderboard();
					}, 
					(failure, errorMessage) =>
					{
						Alert.ShowError(Language.GetTranslatedText("MENU_TIMEATTACK_TRACKDOWNLOADFAILED"), errorMessage);
					});
			}
			else
			{
				this.OpenLeaderboard();
			}
		}

		private void OpenLeaderboard()
		{
			PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
			
			var level = popupSystem.CreatePopup<LeaderboardPopup>();
			level.Init(this.trackInfo.trackDesc, this.trackInfo.useRockets, true);

			MonoSingleton<PopupSystem>.instance.Push(level);
		}

		/// <summary>
		/// If GetScore calls back before returning, gotScore is already true and no spinner is
		/// shown. Otherwise the spinner is shown below and hidden by the callback.
		/// </summary>
		private void OnClickShare()
		{
			var gotScore = false;
			var didShowSpinner = false;
			var useRockets = this.trackInfo.useRockets;
			this.GetScore(useRockets, score =>
			{
				if (didShowSpinner)
				{
					ActivityPopup.Hide();
				}
				gotScore = true;
				
				bool didShare = false;
				if (score != null)
				{
					long ranking = -1;
					var boardId = useRockets ? trackInfo.trackDesc.boardId.rocketId : trackInfo.trackDesc.boardId;
					if(trackInfo.cachedBoardRankss.ContainsKey(boardId.id))
					{
						var rankList = trackInfo.cachedBoardRankss[boardId.id].Get();
						if (rankList != null)
						{
							var rank = rankList.GetRankByBoardId(boardId.id);
							// The cached rank is treated as zero-based and -1 means unknown, so
							// sharing needs a cached rank list for this board.
							ranking = rank.rank.HasValue ? rank.rank.Value + 1 : -1;
						}
					}
					
					if (ranking > 0)
					{
						var rankString = Language.GetTranslatedText("MENU_TIMEATTACK_RANKING", ranking);
						var trackName = this.trackInfo.trackDesc.name;
						var scoreString = RaceTimeUtil.FormatScore(score, "N/A");
						var shareString = Language.GetTranslatedText("MENU_TIMEATTACK_SHARE_SOCIAL_MESSAGE", rankString, trackName, scoreString);
						NativeShare.Share(shareString, Language.GetTranslatedText("MENU_TIMEATTACK_SHARE_SOCIAL_TITLE"));
						MonoSingleton<Analytics>.instance.SendShareTimeAttackScore(this.trackInfo.trackDesc);
						AdjustSDK.shareHighscore.Track();
						
						didShare = true;
					}
				}
				
				// A missing score or missing rank shows a message specific to rocket or normal
				// mode instead of sharing.
				if (!didShare)
				{
					if (useRockets)
					{
						Alert.Show(Language.GetTranslatedText("MENU_TIMEATTACK_SHARE_SOCIAL_NO_ROCKET_SCORE"), Alert.Type.Ok);
					}
					else
					{
						Alert.Show(Language.GetTranslatedText("MENU_TIMEATTACK_SHARE_SOCIAL_NO_SCORE"), Alert.Type.Ok);
					}
				}
			});
			
			if (!gotScore)
			{
				didShowSpinner = true;
				ActivityPopup.Show(Language.GetTranslatedText("GENERAL_LOADING"));
			}
		}

		/// <summary>
		/// When the track is not yet downloaded, the download runs behind a cancellable popup; on
		/// success the descriptor is cleared and this method runs again, so it is reloaded from the
		/// new download.
		/// </summary>
		private void DownloadPremiumTrackAndDo(Action onSuccess, Action<DownloadPremiumTrackFailure, string> onFailure)
		{
			if (this.trackInfo.isPremiumTack == false)
			{
				onSuccess.Invoke();
			}

			var premiumTracks = PremiumTracksManager.instance;
			if (premiumTracks.HasDownloadedTrack(this.trackInfo.premiumWeek) == false)
			{
				premiumTracks.DownloadTrack(
					this.trackInfo.premiumWeek, 
					() =>
					{
						ActivityPopup.Hide();
						this.trackInfo.trackDesc = null;
						this.DownloadPremiumTrackAndDo(onSuccess, onFailure);
					},
					(error) =>
					{
						ActivityPopup.Hide();
						onFailure.Invoke(DownloadPremiumTrackFailure.DownloadFailed, error);
					});

				ActivityPopup.Show(
					Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGTRACK"), 
					() => premiumTracks.StopDownloadTrack());
			}
			else
			{
				if (this.trackInfo.trackDesc == null)
				{
					try
					{
						this.trackInfo.trackDesc = premiumTracks.LoadTrackDescriptor(this.trackInfo.premiumWeek);
					}
					catch (Exception loadException)
					{
						// delete bad track data
						premiumTracks.DeleteTrackDescriptor(this.trackInfo.premiumWeek);
						// If the exception has no message, its string form is passed instead.
						onFailure.Invoke(DownloadPremiumTrackFailure.LoadTrackDescriptorFailed, loadException.Message ?? loadException + "");
						return;
					}
				}

				// A load that returns null without throwing is also reported as a descriptor
				// failure, naming the track number.
				if (this.trackInfo.trackDesc == null)
				{
					onFailure.Invoke(
						DownloadPremiumTrackFailure.LoadTrackDescriptorFailed, 
						"Track " + this.trackInfo.trackNumber + " has no track descriptor file.");
				}
				else
				{
					// now that it is downloaded, we can jump to the DLC track
					onSuccess.Invoke();
				}
			}
		}
	}
}
