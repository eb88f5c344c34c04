using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Leaderboard of one track, or of the combined board of a jam round, with tabs for the world,
/// national, regional and friends boards (leaderboard index 0 to 3). Rows of a track board can be
/// raced or watched (LeaderboardPanel.WatchOrPlay); every row opens the player's profile. Pulling
/// the list down reloads it, scrolling to its end loads the next page.
/// </summary>
public class LeaderboardPopup : LeaderboardTabsPopup
{
    [SerializeField]
    private TurboLabel titleLabel;

    [SerializeField]
    private LeaderboardPanel leaderboardPanel;

    private TrackDescriptor track;
    private BoardId boardId;
    private bool clickedFromResults;
    private CachedJamEvent cachedEvent;
    private bool isPanelInitialized;

    private LeaderboardManager.CachedLeaderboard cachedLeaderboard;
    private LeaderboardManager.CachedLeaderboard cachedNextPage;
    private ReplayDownloader replayDownloader;
    private TurboNetLoginFlow login;

    /// <summary>
    /// The board of a track; with useRockets the board of runs that used rockets. The event (of a
    /// jam track) is raced again when a row is played or watched.
    /// </summary>
    public void Init(TrackDescriptor track, bool useRockets, bool clickedFromResults, CachedJamEvent evnt = null, int leaderboardIndex = 0)
    {
        this.track = track;
        this.boardId = useRockets ? track.boardId.rocketId : track.boardId;
        this.clickedFromResults = clickedFromResults;
        this.cachedEvent = evnt;
        titleLabel.text = track.name;

        InitPanel(track.isJamTrack ? LeaderboardPanel.Type.Jam : LeaderboardPanel.Type.Career);
        ShowLeaderboard(leaderboardIndex);
        TrackOpened();
    }

    /// <summary>
    /// The combined board of a jam round: totals over all tracks, with nothing to race or watch.
    /// </summary>
    public void InitCombined(BoardId boardId, string title, bool clickedFromResults, int leaderboardIndex)
    {
        this.track = null;
        this.boardId = boardId;
        this.clickedFromResults = clickedFromResults;
        this.cachedEvent = null;
        titleLabel.text = title;

        InitPanel(LeaderboardPanel.Type.JamCombined);
        ShowLeaderboard(leaderboardIndex);
        TrackOpened();
    }

    private void TrackOpened()
    {
        MonoSingleton<Analytics>.instance.TrackSwrveEvent(clickedFromResults ? "menu.leaderboard.results" : "menu.leaderboard");
    }

    private void InitPanel(LeaderboardPanel.Type type)
    {
        if (!isPanelInitialized)
        {
            // Init clones the panel's retry and friend finder rows, so it runs once.
            isPanelInitialized = true;
            leaderboardPanel.Init();
            leaderboardPanel.onRubberBandRefresh = panel => Fetch(true);
            leaderboardPanel.onLoadMoreRequest = LoadNextPage;
        }

        leaderboardPanel.type = type;
        leaderboardPanel.enablePlay = type != LeaderboardPanel.Type.JamCombined;
    }

    private string GetBoardId(int index)
    {
        return GetBoardId(boardId, index);
    }

    private LocalScores.Score GetLocalScore(string id)
    {
        return MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(id);
    }

    protected override void ShowLeaderboard(int index)
    {
        base.ShowLeaderboard(index);
        cachedLeaderboard = null;
        cachedNextPage = null;

        string id = GetBoardId(index);
        if (id == null)
        {
            leaderboardPanel.Clear().ApplyChanges();
            leaderboardPanel.ShowMessageIfEmpty(true);
            return;
        }

        // Friends boards need an account; until then the player sees only themselves and the
        // button to log in.
        if (index == friendsIndex && !MonoSingleton<TurboNet>.instance.IsAuthenticated())
        {
            leaderboardPanel.Clear().InsertMissingSelf(GetLocalScore(id)).ApplyChanges();
            leaderboardPanel.ShowFriendFinder(true);
            return;
        }

        // The board cached from an earlier visit shows at once, the fresh one replaces it.
        Leaderboard cached = MonoSingleton<TurboNet>.instance.leaderboardManager.GetCachedLeaderboard(id,
            index == friendsIndex ? LeaderboardManager.LeaderboardType.FRIEND : LeaderboardManager.LeaderboardType.WORLD);
        ShowBoard(cached, true);
        Fetch(true);
    }

    private void Fetch(bool resetView)
    {
        string id = GetBoardId(leaderboardIndex);
        if (id == null)
        {
            leaderboardPanel.ShowRefreshIndicator(false);
            return;
        }

        LeaderboardManager leaderboardManager = MonoSingleton<TurboNet>.instance.leaderboardManager;
        LeaderboardManager.CachedLeaderboard fetching = leaderboardIndex == friendsIndex
            ? leaderboardManager.FetchFriendLeaderboard(id, true)
            : leaderboardManager.FetchWorldLeaderboard(id, true);
        cachedLeaderboard = fetching;
        cachedNextPage = null;

        fetching.onUpdate = (Leaderboard leaderboard) =>
        {
            // A tab switched meanwhile has its own request.
            if (fetching != cachedLeaderboard)
            {
                return;
            }
            cachedLeaderboard = null;
            leaderboardPanel.ShowRefreshIndicator(false);
            ShowBoard(leaderboard, resetView);
        };
        fetching.onFail = (ResponseStatus status) =>
        {
            if (fetching != cachedLeaderboard)
            {
                return;
            }
            cachedLeaderboard = null;
            leaderboardPanel.ShowRefreshIndicator(false);
            leaderboardPanel.ShowRetry(true, false);
        };
    }

    private void ShowBoard(Leaderboard leaderboard, bool resetView)
    {
        string id = GetBoardId(leaderboardIndex);
        leaderboardPanel.Clear().InsertRemoteBoard(leaderboard).InsertMissingSelf(GetLocalScore(id));
        if (leaderboardIndex == friendsIndex)
        {
            leaderboardPanel.InsertMissingFacebookFriends();
        }
        leaderboardPanel.ApplyChanges(resetView);
        leaderboardPanel.ShowFriendFinder(leaderboardIndex == friendsIndex);
        leaderboardPanel.ShowMessageIfEmpty(true);
    }

    /// <summary>
    /// Asked by the panel when the last loaded rows come into view; only world boards have pages.
    /// </summary>
    private void LoadNextPage(Leaderboard leaderboard)
    {
        if (cachedNextPage != null || leaderboardIndex == friendsIndex || string.IsNullOrEmpty(leaderboard.cursor))
        {
            return;
        }

        LeaderboardManager.CachedLeaderboard fetching = MonoSingleton<TurboNet>.instance.leaderboardManager.FetchNextLeaderboard(leaderboard);
        cachedNextPage = fetching;
        fetching.onUpdate = (Leaderboard nextPage) =>
        {
            if (fetching != cachedNextPage)
            {
                return;
            }
            cachedNextPage = null;
            leaderboardPanel.InsertRemoteBoard(nextPage).ApplyChanges(false);
        };
        fetching.onFail = (ResponseStatus status) =>
        {
            if (fetching != cachedNextPage)
            {
                return;
            }
            cachedNextPage = null;
            leaderboardPanel.ShowRetry(true, true);
        };
    }

    protected override void Update()
    {
        base.Update();

        if (cachedLeaderboard != null)
        {
            cachedLeaderboard.Poll();
        }

        if (cachedNextPage != null)
        {
            cachedNextPage.Poll();
        }

        if (replayDownloader != null)
        {
            replayDownloader.Poll();
        }

        if (login != null)
        {
            login.Poll();
        }
    }

    private void OnClickRetry()
    {
        leaderboardPanel.ShowRetry(false, false);
        leaderboardPanel.ShowRefreshIndicator(true);
        Fetch(false);
    }

    /// <summary>
    /// Without an account the player logs in first; with one, more sign-in providers can be linked
    /// to find friends.
    /// </summary>
    private void OnClickAddFriends()
    {
        if (!MonoSingleton<TurboNet>.instance.IsAuthenticated())
        {
            if (login != null)
            {
                return;
            }
            login = new TurboNetLoginFlow(gameObject, "leaderboard",
                delegate { login = null; ShowLeaderboard(leaderboardIndex); },
                delegate { login = null; },
                delegate { login = null; });
            login.Start();
        }
        else
        {
            PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
            LoginFlowAttach popup = popupSystem.CreatePopup<LoginFlowAttach>("LoginFlowAttach");
            popup.Init("leaderboard");
            popup.onClickDone = () => ShowLeaderboard(leaderboardIndex);
            popupSystem.Push(popup);
        }
    }

    private void OnClickPlay(MenuButton.ClickEvent e)
    {
        WatchOrPlay(e.arguments, false);
    }

    private void OnClickWatch(MenuButton.ClickEvent e)
    {
        WatchOrPlay(e.arguments, true);
    }

    /// <summary>
    /// A row's buttons carry: userId, real name, username, type, has score, score, Facebook id,
    /// Twitter id, Twitter handle and is friend (LeaderboardItem).
    /// </summary>
    private void WatchOrPlay(List<string> arguments, bool watch)
    {
        if (track == null)
        {
            return;
        }

        LeaderboardItem.ItemType type = LeaderboardItem.ItemType.OTHER;
        string typeArgument = GetArgument(arguments, 3);
        if (!string.IsNullOrEmpty(typeArgument))
        {
            type = (LeaderboardItem.ItemType)Enum.Parse(typeof(LeaderboardItem.ItemType), typeArgument);
        }

        long? score = null;
        long parsedScore;
        if (GetArgument(arguments, 4) == bool.TrueString && long.TryParse(GetArgument(arguments, 5), out parsedScore))
        {
            score = parsedScore;
        }

        // Only the player's own row can be raced without a time to race against.
        if (!score.HasValue && (watch || type != LeaderboardItem.ItemType.MYSELF))
        {
            return;
        }

        string realName = GetArgument(arguments, 1);
        string username = GetArgument(arguments, 2);
        Profile profile = new Profile(GetArgument(arguments, 0));
        profile.realName = realName;
        profile.name = string.IsNullOrEmpty(username) ? realName : username;
        profile.facebookId = GetArgument(arguments, 6);
        profile.twitterId = GetArgument(arguments, 7);
        profile.twitterHandle = GetArgument(arguments, 8);
        profile.isFriend = GetArgument(arguments, 9) == bool.TrueString;

        List<ReplayDownloader.OpponentScore> opponents = new List<ReplayDownloader.OpponentScore>();
        opponents.Add(new ReplayDownloader.OpponentScore(profile, score ?? 0));

        GameSystemSettings settings = new GameSystemSettings();
        settings.isWatchingReplay = watch;
        settings.isPlayingOnLeaderboard = true;
        settings.isPlayingNationOrRegion = leaderboardIndex == nationalIndex || leaderboardIndex == regionalIndex;
        settings.evnt = cachedEvent == null ? null : cachedEvent.Get();

        string id = GetBoardId(leaderboardIndex);
        TrackDescriptor raceTrack = track;
        TrackChecker.CheckTrack(raceTrack, () =>
        {
            replayDownloader = new ReplayDownloader();
            LeaderboardPanel.WatchOrPlay(replayDownloader, raceTrack, id, opponents, type, score, settings);
        });
    }

    private static string GetArgument(List<string> arguments, int index)
    {
        return (arguments != null && index < arguments.Count) ? arguments[index] : null;
    }
}
