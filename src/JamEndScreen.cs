/*
 * Shows a jam race result as rank counters for friends, region, division, country and world. Init
 * resolves the board ids, shows cached ranks as starting values and calls FetchUpdatedRankings.
 * That method submits the new time and downloads fresh ranks only when the time beats the cached
 * score; the download and the friend leaderboard fetch advance by polling in Update. Once ranks
 * are final and OnScrollEnter has run, Update chains the counters and then calls the completion
 * callback. Failures hide the values and show a retry button.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class JamEndScreen : MonoBehaviour, IEndscreen
{
	public JamResultFriends jamResultFriends;
	public JamResultLocal jamResultLocal;
	public JamResultDivision jamResultDivision;
	public JamResultCountry jamResultCountry;
	public JamResultGlobal jamResultGlobal;
	public UIGrid jamResultGrid;
	public GameObject retryButtonRoot;

	private string worldBoardId;
	private string nationBoardId;
	private string regionalId;

	/// <summary>
	/// Animation waits for two things: the ranks must be ready and the screen must have been
	/// entered. Update clears this flag so the chain starts only once.
	/// </summary>
	private bool canStartAnimation = false;
	private bool hasEntered = false;
	private FileCacheListener fileCacheListener;
    private AvatarManager avatarManager;

	private List<Profile> friendsAhead;
	private BoardId boardId;
	private EndScreenMenu.Score playerTime;
	private LeaderboardManager.CachedLeaderboard cachedFriendLeaderboard;
	private Action onScreenComplete;
	private bool updateLeaderboards = true;

	public void Init(EndScreenMenu.Score score)
	{
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		JamDivision jamDivision = turboNet.jamManager.jamDivision;

		var jamRound = turboNet.jamManager.jamRound;
		var level = jamRound.GetLevelByBoardId(MonoSingleton<GameSystem>.instance.currentTrackDescriptor.boardId.id);

		var me = PublicProfile.GetMe();

		this.boardId = level.boardId;
		this.playerTime = score;

		var cachedBoardRanks = MonoSingleton<TurboNet>.instance.jamManager.GetCachedBoardRanks(this.boardId.id);

		avatarManager = new AvatarManager();

		retryButtonRoot.SetActive(false);

		// n0 adds digit grouping, so rank 12345 shows as #12,345 where commas group digits.
		jamResultFriends.format = "#{0:n0}";
		jamResultLocal.format = "#{0:n0}";
		jamResultCountry.format = "#{0:n0}";
		jamResultGlobal.format = "#{0:n0}";

		worldBoardId = this.boardId.id;
		nationBoardId = this.boardId.GetNationalId(me.nation);
		regionalId = this.boardId.GetRegionalId(me.nation, me.region);

		var cachedBoardRanksList = cachedBoardRanks.Get();
		var cachedFriendLeaderboard = turboNet.leaderboardManager.GetCachedLeaderboard(this.boardId.id, LeaderboardManager.LeaderboardType.FRIEND);
		cachedFriendLeaderboard = turboNet.leaderboardManager.InsertLocalScore(cachedFriendLeaderboard);

		if (cachedBoardRanksList != null)
		{
			SetRanks(cachedBoardRanksList, cachedFriendLeaderboard, false);
		}

		// setup division banner
		jamResultDivision.divisionLabel.text = jamDivision.division.ToString();

		SetAvatar(PublicProfile.GetMe(), jamResultFriends.playerAvatar);

		canStartAnimation = false;
		FetchUpdatedRankings();
	}

	public void OnScrollEnter(Action onScreenComplete = null)
	{
		this.onScreenComplete = onScreenComplete;
		hasEntered = true;
	}

	public void FetchUpdatedRankings()
	{
		var cachedBoardRanks = MonoSingleton<TurboNet>.instance.jamManager.GetCachedBoardRanks(this.boardId.id);
		var cachedBoardRanksList = cachedBoardRanks.Get();
		if (cachedBoardRanksList != null)
		{
			// An upload happens only when there is no cached score or the new time is lower;
			// otherwise the cached ranks are animated as they are. Without a cache, the previous
			// updateLeaderboards value stays.
			float? oldPlayerTime = RaceTimeUtil.ScoreToTime(cachedBoardRanksList.GetRankByBoardId(boardId.id).score);
			updateLeaderboards = !oldPlayerTime.HasValue || playerTime.time < oldPlayerTime;
		}

		if (updateLeaderboards)
		{
			// A missing time is sent as score -1, and the same score goes to the world, national
			// and regional boards in the order of ids.
			long timeScore = playerTime.time.HasValue ? RaceTimeUtil.TimeToScore(playerTime.time).Value : -1;

			long[] scores = new long[] { timeScore, timeScore, timeScore };
			string[] ids = new[] { worldBoardId, nationBoardId, regionalId };

			// This listener is polled from Update. Success clears the listener and hands on the
			// fresh ranks, Retrying waits, and failures show the retry state after 0.5 s.
			fileCacheListener = new FileCacheListener((fileStatus, status, errorMessage) =>
			{
				switch (status)
				{
					case FileCacheStatus.Success:
						fileCacheListener = null;
						OnBoardRanksDownloaded(cachedBoardRanks.Get());
						break;
					case FileCacheStatus.Retrying:
						break;
					case FileCacheStatus.Failure:
					case FileCacheStatus.ConnectionFailed:
						Invoke("UpdateRanksFailed", 0.5f);
						break;
				}
			});

			// The lambda reads this variable when it runs, so Success gets ranks from this new
			// instance built with the scores to submit.
			cachedBoardRanks = new CachedBoardRanks(MonoSingleton<TurboNet>.instance.jamManager, ids, scores);
			cachedBoardRanks.RefreshNow(fileCacheListener);
		}

		// With an upload pending, UpdateFriendRanks raises the flag later.
		canStartAnimation = !updateLeaderboards;
	}

	public void RetryUpdateRanks()
	{
		jamResultFriends.activityIndicator.gameObject.SetActive(true);
		jamResultLocal.activityIndicator.gameObject.SetActive(true);
		jamResultDivision.activityIndicator.gameObject.SetActive(true);
		jamResultCountry.activityIndicator.gameObject.SetActive(true);
		jamResultGlobal.activityIndicator.gameObject.SetActive(true);

		retryButtonRoot.SetActive(false);
		FetchUpdatedRankings();
	}

	private void OnBoardRanksDownloaded(BoardRankList boardRankList)
	{
		// Fresh ranks are applied only once the friend leaderboard arrives, so all counters get
		// their targets together.
		cachedFriendLeaderboard = MonoSingleton<TurboNet>.instance.leaderboardManager.FetchFriendLeaderboard(boardId.id, true);
		cachedFriendLeaderboard.onUpdate = friendLeaderBoard => UpdateFriendRanks(boardRankList, friendLeaderBoard);
		cachedFriendLeaderboard.onFail = status => Invoke("UpdateRanksFailed", 0.5f);
	}

	private void UpdateRanksFailed()
	{
		jamResultFriends.valueLabel.gameObject.SetActive(false);
		jamResultLocal.valueLabel.gameObject.SetActive(false);
		jamResultDivision.valueLabel.gameObject.SetActive(false);
		jamResultCountry.valueLabel.gameObject.SetActive(false);
		jamResultGlobal.valueLabel.gameObject.SetActive(false);

		jamResultFriends.activityIndicator.gameObject.SetActive(false);
		jamResultLocal.activityIndicator.gameObject.SetActive(false);
		jamResultDivision.activityIndicator.gameObject.SetActive(false);
		jamResultCountry.activityIndicator.gameObject.SetActive(false);
		jamResultGlobal.activityIndicator.gameObject.SetActive(false);

		retryButtonRoot.SetActive(true);
	}

	private void UpdateFriendRanks(BoardRankList boardRankList, Leaderboard friendLeaderboard)
	{
		if (boardRankList != null)
			SetRanks(boardRankList, friendLeaderboard, true);
		canStartAnimation = true;
		// Clearing the field stops Update from polling it.
		cachedFriendLeaderboard = null;
	}

	private void SetRanks(BoardRankList boardRankList, Leaderboard friendLeaderBoard, bool areRanksUpdated)
	{
		var worldRank = boardRankList.GetRankByBoardId(worldBoardId);
		var nationRank = boardRankList.GetRankByBoardId(nationBoardId);
		var regionalRank = boardRankList.GetRankByBoardId(regionalId);
		int socialRank = -1;

		// Fresh data sets each toValue. A fromValue still at 0 or less falls back to the board's
		// score count; e.g. with no cached world rank and 5000 scores, the global counter falls
		// from #5000.
		if (areRanksUpdated)
		{
			socialRank = GetSocialRank(friendLeaderBoard, false);
			SetFriendAvatars(friendLeaderBoard, socialRank);

			jamResultFriends.toValue = socialRank;
			jamResultGlobal.toValue = GetRank(worldRank);
			jamResultCountry.toValue = GetRank(nationRank);
			jamResultLocal.toValue = GetRank(regionalRank);
			if (jamResultFriends.fromValue <= 0)
				jamResultFriends.fromValue = socialRank;
			if (worldRank.numberOfScores.HasValue && jamResultGlobal.fromValue <= 0)
				jamResultGlobal.fromValue = worldRank.numberOfScores.Value;
			if (nationRank.numberOfScores.HasValue && jamResultCountry.fromValue <= 0)
				jamResultCountry.fromValue = nationRank.numberOfScores.Value;
			if (regionalRank.numberOfScores.HasValue && jamResultLocal.fromValue <= 0)
				jamResultLocal.fromValue = regionalRank.numberOfScores.Value;
		}
		else
		{
			// Cached data also fixes the friends ahead before the new time, which later decides
			// who was passed.
			socialRank = GetSocialRank(friendLeaderBoard, true);
			friendsAhead = FindFriendsAhead(friendLeaderBoard, socialRank);
			SetFriendAvatars(friendLeaderBoard, socialRank);

			jamResultFriends.fromValue = socialRank;
			jamResultGlobal.fromValue = GetRank(worldRank);
			jamResultCountry.fromValue = GetRank(nationRank);
			jamResultLocal.fromValue = GetRank(regionalRank);
		}

		jamResultFriends.UpdateInitialState();
		jamResultGlobal.UpdateInitialState();
		jamResultCountry.UpdateInitialState();
		jamResultLocal.UpdateInitialState();

		// The regional counter hides without a region and the friends counter hides without
		// followed users; Reposition closes the gaps.
		jamResultLocal.gameObject.SetActive(PublicProfile.GetMe().region != null);
		jamResultFriends.gameObject.SetActive(MonoSingleton<TurboNet>.instance.followings.followedUsers.Count > 0);
		jamResultGrid.Reposition();
	}

	private void SetFriendAvatars(Leaderboard friendLeaderboard, int socialRank)
	{
		// With no passed friends, the last two friends ahead get avatars. With one, friendsAhead
		// at index socialRank minus 2 (when present) is shown, then the passed friend. Otherwise
		// all passed friends are used, of which only the first two are shown. A single avatar goes
		// to the friend2 slot.
		var surpassedFriends = FindPassedFriends(friendLeaderboard, socialRank);
		var avatarFriends = new List<Profile>();
		jamResultFriends.passedFriends = Mathf.Min(surpassedFriends.Count, 2);

		if (friendsAhead == null || (socialRank > 1 && friendsAhead.Count == 0))
		{
			friendsAhead = FindFriendsAhead(friendLeaderboard, socialRank);
		}

		// No surpassed friends
		if (surpassedFriends.Count == 0)
		{
			if (friendsAhead.Count >= 2) avatarFriends.Add(friendsAhead[friendsAhead.Count - 2]);
			if (friendsAhead.Count >= 1) avatarFriends.Add(friendsAhead[friendsAhead.Count - 1]);
		}
		// Just one surpassed friend (the last one before the player)
		else if (surpassedFriends.Count == 1)
		{
			int i = socialRank - 2;
			if (i >= 0 && friendsAhead.Count > i)
				avatarFriends.Add(friendsAhead[i]);
			avatarFriends.Add(surpassedFriends[0]);
		}
		// All surpassed friends
		else
		{
			avatarFriends = surpassedFriends;
		}

		jamResultFriends.friendsAhead = Mathf.Min(avatarFriends.Count, 2);
		// Set Profiles
		if (avatarFriends.Count == 1)
		{
			SetAvatar(avatarFriends[0], jamResultFriends.friend2Avatar);
		}
		else if (avatarFriends.Count >= 2)
		{
			SetAvatar(avatarFriends[0], jamResultFriends.friend1Avatar);
			SetAvatar(avatarFriends[1], jamResultFriends.friend2Avatar);
		}
	}

    void Update()
    {
		if (fileCacheListener != null)
			fileCacheListener.Poll();
		if (cachedFriendLeaderboard != null)
			cachedFriendLeaderboard.Poll();
        if (avatarManager != null)
            avatarManager.Poll();
		if (hasEntered && canStartAnimation)
		{
			canStartAnimation = false;
			AnimateRanks();
		}
    }

	private void SetAvatar(Profile profile, UITexture texture)
	{
		// The default picture goes in first, so a missing or failed avatar leaves a placeholder.
		AvatarManager.SetPicture(AvatarManager.defaultAvatar, texture);

        if (profile != null && !string.IsNullOrEmpty(profile.userId))
        {
			avatarManager.GetAvatar(profile, (Avatar avatar) =>
	        {
	            if (avatar.texture != null)
	            {
	                AvatarManager.SetPicture(avatar.texture, texture);
	            }
	        });
        }
	}

	private long GetRank(BoardRank boardRank)
	{
		// The stored rank is zero-based, so 0 becomes #1; no rank gives -1, which the counters
		// treat as unknown.
		return boardRank.rank.HasValue ? boardRank.rank.Value + 1 : -1;
	}

	private int GetSocialRank(Leaderboard leaderboard, bool useCachedScoreOnly)
	{
		long? score = RaceTimeUtil.TimeToScore(playerTime.time);
		// Without the new score the rank reflects only stored entries; no rank counts as first.
		var rank = leaderboard.getBestRank(PublicProfile.GetMe().userId, useCachedScoreOnly ? null : score);
		return (rank.HasValue ? rank.Value : 1);
	}

	private List<Profile> FindFriendsAhead(Leaderboard leaderboard, int playerRank)
	{
		var profile = MonoSingleton<TurboNet>.instance.followings;
		var res = new List<Profile>();

		if (!profile.isLoaded)
			return res;

		var highscore = leaderboard.GetSortedList();

		// Entries above the player's rank are kept in board order only if they are followed users,
		// so the list can be shorter than playerRank minus 1.
		for (var i = 1; i < playerRank; i++)
		{
			var user = profile.GetUser(highscore[i - 1].userId);
			if (user != null)
				res.Add(user);
		}

		return res;
	}

	private List<Profile> FindPassedFriends(Leaderboard leaderboard, int playerRank)
	{
		var followings = MonoSingleton<TurboNet>.instance.followings;
		var friendsBehind = new List<Profile>();

		if (!followings.isLoaded || playerRank < 0)
			return friendsBehind;

		var highscore = leaderboard.GetSortedList();

		var score = RaceTimeUtil.TimeToScore(playerTime.time);
		PublicProfile player = PublicProfile.GetMe();
		foreach (var entry in highscore)
		{
			// Entries scoring higher than the new time's score, other than the player, count as
			// behind.
			if (score.HasValue && entry.score > score.Value && entry.userId != player.userId)
			{
				var user = followings.GetUser(entry.userId);
				if (user != null)
					friendsBehind.Add(user);
			}
		}

		if (friendsAhead == null)
		{
			return new List<Profile>();
		}

		// Only friends who were ahead before and are behind now count as passed, matched by user
		// id.
		return friendsAhead.FindAll(fa =>
		{
			return friendsBehind.Find(fb => fb.userId == fa.userId) != null;
		});
	}

	void AnimateRanks()
	{
		jamResultFriends.Init();
		// Counters run friends, local, division, country, then global. An inactive counter calls
		// onFinish at once, so hidden counters do not break the chain, and completion fires 1 s
		// after the last one.
		jamResultFriends.onFinish = jamResultLocal.Animate;
		jamResultLocal.onFinish = jamResultDivision.Animate;
		jamResultDivision.onFinish = jamResultCountry.Animate;
		jamResultCountry.onFinish = jamResultGlobal.Animate;
		jamResultGlobal.onFinish = () => Invoke("CompleteScreen", 1f);

		jamResultFriends.Animate();
	}

	void CompleteScreen()
	{
		if (onScreenComplete != null)
		{
			onScreenComplete();
		}
	}
}
