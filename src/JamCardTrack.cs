using Drasania.Net;
using UnityEngine;

/// <summary>
/// A jam menu card for one track of the round: name, environment and a play button on the card,
/// and a slide-out comparing the player's time with the track's best time, with the player's rank.
/// The menu clones it from its template for every level (JamMenu.UpdateRound).
/// </summary>
public class JamCardTrack : JamCardBase
{
    public TurboLabel trackName;
    public TurboLabel environmentLabel;
    public UITexture icon;

    /// <summary>
    /// Shown by the menu while the daily quest still needs this track played today.
    /// </summary>
    public GameObject playedTodayRoot;

    [SerializeField]
    private TurboLabel myTimeLabel;

    [SerializeField]
    private TurboLabel bestTimeLabel;

    [SerializeField]
    private TurboLabel bestNameLabel;

    [SerializeField]
    private TurboLabel differenceLabel;

    [SerializeField]
    private TurboLabel rankLabel;

    [SerializeField]
    private TurboLabel percentLabel;

    [SerializeField]
    private TurboLabel attemptsLabel;

    public BoardId boardId
    {
        get;
        private set;
    }

    private CachedBoardRanks cachedRanks;
    private CachedBoardLeaders cachedLeaders;
    private FileCacheListener ranksListener;
    private FileCacheListener leadersListener;

    /// <summary>
    /// The level of the current round that this card shows; null once the round no longer has it.
    /// </summary>
    private JamRound.Level level
    {
        get
        {
            JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
            return (jamRound == null || boardId == null) ? null : jamRound.GetLevelByBoardId(boardId.id);
        }
    }

    protected override void Start()
    {
        // Cards are clones of the menu's template, so the menu they were placed in is the one they
        // play and scroll in.
        JamMenu parentMenu = NGUITools.FindInParents<JamMenu>(gameObject);
        if (parentMenu != null)
        {
            jamMenu = parentMenu;
        }

        base.Start();
    }

    public void Init(BoardId boardId)
    {
        this.boardId = boardId;

        JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
        cachedRanks = jamManager.GetCachedBoardRanks(boardId.id);
        cachedLeaders = jamManager.GetCachedBoardLeaders(boardId.id);
        ranksListener = new FileCacheListener((fileStatus, status, errorMessage) => UpdateStats());
        leadersListener = new FileCacheListener((fileStatus, status, errorMessage) => UpdateStats());
    }

    /// <summary>
    /// Shows what is cached and asks the server for stale ranks and best times. The rank is asked
    /// for at once when the player's own time beats the one it was computed for.
    /// </summary>
    public void Refresh()
    {
        UpdateStats();

        JamRound.Level currentLevel = level;
        long myScore = currentLevel == null ? 0 : currentLevel.GetScore();
        BoardRankList ranks = cachedRanks.Get();
        BoardRank rank = ranks == null ? null : ranks.GetRankByBoardId(boardId.id);
        if (RaceTimeUtil.IsValid(myScore) && rank != null && (!rank.score.HasValue || myScore < rank.score.Value))
        {
            cachedRanks.RefreshNow(ranksListener);
        }
        else
        {
            cachedRanks.Refresh(ranksListener);
        }
        cachedLeaders.Refresh(leadersListener);
    }

    public override void ClearStats()
    {
        myTimeLabel.text = "-";
        bestTimeLabel.text = "-";
        bestNameLabel.text = string.Empty;
        differenceLabel.text = string.Empty;
        rankLabel.text = "-";
        percentLabel.text = string.Empty;
        attemptsLabel.text = "-";

        if (cachedRanks != null)
        {
            cachedRanks.MarkOutOfDate();
            cachedLeaders.MarkOutOfDate();
        }
    }

    private void UpdateStats()
    {
        JamRound.Level currentLevel = level;
        long myScore = currentLevel == null ? 0 : currentLevel.GetScore();
        myTimeLabel.text = RaceTimeUtil.FormatScore(myScore, "-");
        attemptsLabel.text = currentLevel == null ? "-" : currentLevel.userAttempts.ToString("n0");

        BetterHighscore best = null;
        CachedBoardLeaders.Leaders leaders = cachedLeaders.Get();
        if (leaders != null)
        {
            foreach (BetterHighscore leader in leaders.leaders)
            {
                if (leader.boardId == null || leader.boardId == boardId.id)
                {
                    best = leader;
                    break;
                }
            }
        }

        if (best != null)
        {
            bestTimeLabel.text = RaceTimeUtil.FormatScore(best.score, "-");
            bestNameLabel.text = string.IsNullOrEmpty(best.username) ? (best.name ?? string.Empty) : best.username;
            // Only a time behind the best is shown; the best player sees no difference.
            long difference = myScore - best.score;
            differenceLabel.text = (RaceTimeUtil.IsValid(myScore) && difference > 0) ? "+" + RaceTimeUtil.FormatScore(difference) : string.Empty;
        }
        else
        {
            bestTimeLabel.text = "-";
            bestNameLabel.text = string.Empty;
            differenceLabel.text = string.Empty;
        }

        BoardRankList ranks = cachedRanks.Get();
        BoardRank rank = ranks == null ? null : ranks.GetRankByBoardId(boardId.id);
        if (rank != null && rank.rank.HasValue && RaceTimeUtil.IsValid(myScore))
        {
            rankLabel.text = string.Format("#{0:n0}", rank.rank.Value + 1);
            string percent = rank.GetPercentString();
            percentLabel.text = percent == null ? string.Empty : percent + "%";
        }
        else
        {
            rankLabel.text = "-";
            percentLabel.text = string.Empty;
        }
    }

    private void Update()
    {
        if (ranksListener != null)
        {
            ranksListener.Poll();
        }

        if (leadersListener != null)
        {
            leadersListener.Poll();
        }
    }

    private void OnClickPlay()
    {
        JamRound.Level currentLevel = level;
        if (currentLevel == null || jamMenu == null)
        {
            return;
        }

        jamMenu.Play(currentLevel);
    }

    private void OnClickLeaderboard()
    {
        JamRound.Level currentLevel = level;
        if (currentLevel == null || jamMenu == null)
        {
            return;
        }

        bool wasClickedFromResults = false;
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        LeaderboardPopup popup = popupSystem.CreatePopup<LeaderboardPopup>();
        JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
        popup.Init(currentLevel.CreateTrackDescriptor(), false, wasClickedFromResults, jamMenu.GetEvent(jamRound, true));
        popupSystem.Push(popup);
    }
}
