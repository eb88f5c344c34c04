using Drasania.Net;
using UnityEngine;

/// <summary>
/// A jam menu card for the whole round: the sum of the player's times on all tracks, compared
/// with the best total, with the player's rank on the round's combined board. The division card
/// forecasts from the same rank, so it is updated whenever the rank arrives.
/// </summary>
public class JamCardOverall : JamCardBase
{
    public TurboLabel title;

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
    private TurboLabel playersLabel;

    [SerializeField]
    private TurboLabel attemptsLabel;

    /// <summary>
    /// Set by the menu; updated with the combined rank.
    /// </summary>
    [System.NonSerialized]
    public JamCardDivision divisionCard;

    private BoardId boardId;
    private JamCardTools.BoardStats boardStats;
    private bool isDivisionCardDirty;

    /// <summary>
    /// True once the player has a time on every track of the round; only then is there a total.
    /// </summary>
    public bool hasPlayed
    {
        get
        {
            JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
            return jamRound != null && RaceTimeUtil.IsValid(jamRound.GetCombinedScore());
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
        boardStats = new JamCardTools.BoardStats(boardId.id, (fileStatus, status, errorMessage) =>
            {
                UpdateStats();
                if (status == FileCacheStatus.Success)
                {
                    isDivisionCardDirty = true;
                }
            }, (fileStatus, status, errorMessage) => UpdateStats());
    }

    /// <summary>
    /// Shows what is cached and asks the server for a stale rank and best total. The rank is asked
    /// for at once when the player's total beats the one it was computed for.
    /// </summary>
    public void Refresh()
    {
        UpdateStats();
        isDivisionCardDirty = true;

        JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
        boardStats.Refresh(jamRound == null ? 0 : jamRound.GetCombinedScore());
    }

    public override void ClearStats()
    {
        myTimeLabel.text = "-";
        bestTimeLabel.text = "-";
        bestNameLabel.text = string.Empty;
        differenceLabel.text = string.Empty;
        rankLabel.text = "-";
        percentLabel.text = string.Empty;
        playersLabel.text = "-";
        attemptsLabel.text = "-";

        if (boardStats != null)
        {
            boardStats.MarkOutOfDate();
        }
    }

    private void UpdateStats()
    {
        JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
        long myScore = jamRound == null ? 0 : jamRound.GetCombinedScore();
        myTimeLabel.text = RaceTimeUtil.FormatScore(myScore, "-");
        playersLabel.text = jamRound == null ? "-" : jamRound.players.ToString("n0");
        attemptsLabel.text = jamRound == null ? "-" : jamRound.userAttempts.ToString("n0");

        boardStats.ShowBest(myScore, bestTimeLabel, bestNameLabel, differenceLabel);
        boardStats.ShowRank(myScore, rankLabel, percentLabel);
    }

    private void Update()
    {
        if (boardStats != null)
        {
            boardStats.Poll();
        }

        // The division card forecasts from the rank, once per change, after the cards are laid out.
        if (isDivisionCardDirty && divisionCard != null && boardId != null)
        {
            isDivisionCardDirty = false;
            divisionCard.UpdateCard(boardId, hasPlayed);
        }
    }

    private void OnClickLeaderboard()
    {
        JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
        if (jamRound == null || boardId == null)
        {
            return;
        }

        bool wasClickedFromResults = false;
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        LeaderboardPopup popup = popupSystem.CreatePopup<LeaderboardPopup>();
        popup.InitCombined(boardId, Language.GetTranslatedText("GENERAL_JAM_ROUND", jamRound.roundNumber), wasClickedFromResults, 0);
        popupSystem.Push(popup);
    }
}
