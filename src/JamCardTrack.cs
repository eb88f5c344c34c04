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

    private JamCardTools.BoardStats boardStats;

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
        JamCardTools.UseParentMenu(this);
        base.Start();
    }

    public void Init(BoardId boardId)
    {
        this.boardId = boardId;
        boardStats = new JamCardTools.BoardStats(boardId.id, (fileStatus, status, errorMessage) => UpdateStats(), (fileStatus, status, errorMessage) => UpdateStats());
    }

    /// <summary>
    /// Shows what is cached and asks the server for stale ranks and best times. The rank is asked
    /// for at once when the player's own time beats the one it was computed for.
    /// </summary>
    public void Refresh()
    {
        UpdateStats();

        JamRound.Level currentLevel = level;
        boardStats.Refresh(currentLevel == null ? 0 : currentLevel.GetScore());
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

        if (boardStats != null)
        {
            boardStats.MarkOutOfDate();
        }
    }

    private void UpdateStats()
    {
        JamRound.Level currentLevel = level;
        long myScore = currentLevel == null ? 0 : currentLevel.GetScore();
        myTimeLabel.text = RaceTimeUtil.FormatScore(myScore, "-");
        attemptsLabel.text = currentLevel == null ? "-" : currentLevel.userAttempts.ToString("n0");

        boardStats.ShowBest(myScore, bestTimeLabel, bestNameLabel, differenceLabel);
        boardStats.ShowRank(myScore, rankLabel, percentLabel);
    }

    private void Update()
    {
        if (boardStats != null)
        {
            boardStats.Poll();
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
