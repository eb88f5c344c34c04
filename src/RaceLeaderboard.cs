/*
 * Periodically fetches the friend leaderboard for one board id, but only while authenticated.
 * After a success it waits RefreshSeconds (600), and after a failure it waits the caller's
 * failureRetrySeconds. refreshIntervalSeconds also serves as a busy flag and is zero while a fetch
 * awaits its callbacks. Poll forwards to the cached request, and GetLeaderboard reads its result.
 */
using System;
using Drasania.Net;

#pragma warning disable 618
public class RaceLeaderboard : Pollable
{
	public bool didLastRefreshFail { get; private set; }

	public const float RefreshSeconds = 600;

	public Cached<Leaderboard>.CachedItemUpdatedDelegate onUpdate;
	public Cached<Leaderboard>.UpdateFailedDelegate onFail;
	private LeaderboardManager.CachedLeaderboard cachedLeaderboard = null;

	private DateTime lastRefreshTime = DateTime.MinValue;
	private float refreshIntervalSeconds;

	private string boardId = null;

	public RaceLeaderboard(string boardId)
	{
		SetBoardId(boardId);
	}

	/// <summary>
	/// Setting the same id keeps current data; a new id drops the cached board and resets the
	/// refresh time to the earliest value so the next check fetches.
	/// </summary>
	public void SetBoardId(string boardId)
	{
		if (this.boardId == boardId)
		{
			return;
		}

		this.boardId = boardId;

		lastRefreshTime = DateTime.MinValue;
		refreshIntervalSeconds = RefreshSeconds;

		cachedLeaderboard = null;
	}

	public void RefreshLeaderboardIfNeeded(float failureRetrySeconds)
	{
		if (!MonoSingleton<TurboNet>.instance.IsAuthenticated())
		{
			return;
		}

		// Zero means a fetch is still pending, so no second request starts.
		if (refreshIntervalSeconds == 0)
		{
			return;
		}

		DateTime currentTime = DateTime.UtcNow;
		if (TimeUtil.IsUpToDate(currentTime, lastRefreshTime, refreshIntervalSeconds))
		{
			return;
		}

		RefreshLeaderboardIfNeeded_Internal(failureRetrySeconds);
	}

	private void RefreshLeaderboardIfNeeded_Internal(float failureRetrySeconds)
	{
		UnityEngine.Debug.Log("Fetching leaderboard boardId=" + boardId);
		var manager = MonoSingleton<TurboNet>.instance.leaderboardManager;

		cachedLeaderboard = manager.FetchFriendLeaderboard(boardId, true);

		cachedLeaderboard.onUpdate = (board) =>
		{
			UnityEngine.Debug.Log("Updated leaderboard boardId=" + boardId);
			lastRefreshTime = DateTime.UtcNow;
			refreshIntervalSeconds = RefreshSeconds;

			if (onUpdate != null)
			{
				onUpdate(board);
			}
		};

		cachedLeaderboard.onFail = (status) =>
		{
			UnityEngine.Debug.Log("Failed to update leaderboard boardId=" + boardId);
			lastRefreshTime = DateTime.UtcNow;
			refreshIntervalSeconds = failureRetrySeconds;
			didLastRefreshFail = true;

			if (onFail != null)
			{
				onFail(status);
			}
		};

		// Set after the callbacks are attached; either callback restores a nonzero interval and
		// stamps the refresh time.
		refreshIntervalSeconds = 0;
		didLastRefreshFail = false;
	}

	public Leaderboard GetLeaderboard()
	{
		if (cachedLeaderboard == null)
		{
			return null;
		}

		return cachedLeaderboard.Get();
	}

	#region Pollable implementation
	public void Poll()
	{
		if (cachedLeaderboard != null)
		{
			cachedLeaderboard.Poll();
		}
	}
	#endregion
}
