using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Jam results: how the last finished round went (division change and the ranks the division was
/// decided on, kept by JamDivision), the round's cash bonus when a new round has begun, and the
/// leaderboards of the round given: the top players of the combined board and one row per track
/// (plus the overall row) to watch the best replays or open the full leaderboard. Tabs switch
/// between the world, national, regional and friends boards.
/// </summary>
public class JamStatsPopup : LeaderboardTabsPopup
{
    [SerializeField]
    private TurboLabel titleLabel;

    [SerializeField]
    private TurboLabel divisionLabel;

    [SerializeField]
    private TurboLabel divisionResultLabel;

    [SerializeField]
    private TurboLabel globalRankLabel;

    [SerializeField]
    private TurboLabel nationalRankLabel;

    [SerializeField]
    private TurboLabel regionalRankLabel;

    [SerializeField]
    private GameObject payoutRoot;

    [SerializeField]
    private TurboLabel payoutLabel;

    [SerializeField]
    private JamStatsTrack trackTemplate;

    [SerializeField]
    private UIGrid trackGrid;

    /// <summary>
    /// Chips for the first places of the combined board, best first.
    /// </summary>
    [SerializeField]
    private JamStatsPlayer[] topPlayers;

    [SerializeField]
    private JamStatsPlayer myPlayer;

    private JamRound jamRound;
    private readonly List<JamStatsTrack> rows = new List<JamStatsTrack>();
    private LeaderboardManager.CachedLeaderboard cachedLeaderboard;

    /// <summary>
    /// With showSuccessfulPayout (a new round has begun and the last one earned a bonus) the bonus
    /// of the last round is paid now and the quest progress moves on to the new round.
    /// </summary>
    public void Init(JamRound round, bool showSuccessfulPayout)
    {
        jamRound = round;
        titleLabel.text = Language.GetTranslatedText("GENERAL_JAM_ROUND", round.roundNumber);

        ShowLastRoundResults();

        payoutRoot.SetActive(false);
        if (showSuccessfulPayout)
        {
            JamQuestManager questManager = MonoSingleton<JamQuestManager>.instance;
            int cashReward = questManager.currentCashRewardForJamRound;
            if (questManager.TryApplyJamRoundReward())
            {
                payoutRoot.SetActive(true);
                payoutLabel.text = Language.GetTranslatedText("MENU_JAM_JAMQUESTREWARD", new Money(cashReward).turboLabelString);
            }

            // The progress of the finished round is dropped so that the new round starts its own.
            questManager.ClearActiveJamRound();
            questManager.Refresh(round);
        }

        ShowLeaderboard(worldIndex);
    }

    private void ShowLastRoundResults()
    {
        JamDivision jamDivision = MonoSingleton<TurboNet>.instance.jamManager.jamDivision;
        int division = Mathf.Clamp(jamDivision.division, 1, JamDivision.NumDivisions);
        divisionLabel.text = division.ToString();

        if (jamDivision.previousDivision.HasValue)
        {
            // Division 1 is the top one, so a smaller number is a step up.
            int previousDivision = jamDivision.previousDivision.Value;
            string key = division < previousDivision ? "MENU_JAM_DIVISION_FORECAST_UP"
                : division > previousDivision ? "MENU_JAM_DIVISION_FORECAST_DOWN"
                : "MENU_JAM_DIVISION_FORECAST_STAY";
            divisionResultLabel.text = Language.GetTranslatedText(key, division.ToString());
        }
        else
        {
            divisionResultLabel.text = string.Empty;
        }

        globalRankLabel.text = FormatRank(jamDivision.lastGlobalRank, jamDivision.lastGlobalNumScores);
        nationalRankLabel.text = FormatRank(jamDivision.lastNationalRank, jamDivision.lastNationalNumScores);
        regionalRankLabel.text = FormatRank(jamDivision.lastRegionalRank, jamDivision.lastRegionalNumScores);
    }

    /// <summary>
    /// Ranks are zero-based: rank 0 of 250 scores reads "#1/250".
    /// </summary>
    private static string FormatRank(long? rank, long? numberOfScores)
    {
        if (!rank.HasValue)
        {
            return "-";
        }
        if (!numberOfScores.HasValue)
        {
            return string.Format("#{0:n0}", rank.Value + 1);
        }
        return string.Format("#{0:n0}/{1:n0}", rank.Value + 1, numberOfScores.Value);
    }

    protected override void ShowLeaderboard(int index)
    {
        base.ShowLeaderboard(index);
        BuildRows();
        FetchTopPlayers();
    }

    private void BuildRows()
    {
        foreach (JamStatsTrack row in rows)
        {
            Destroy(row.gameObject);
        }
        rows.Clear();

        trackTemplate.gameObject.SetActive(false);

        // The overall row comes first, then one row per track in round order.
        AddRow(null);
        for (int i = 0; i < jamRound.levels.Length; ++i)
        {
            AddRow(jamRound.levels[i]);
        }

        trackGrid.Reposition();
    }

    private void AddRow(JamRound.Level level)
    {
        JamStatsTrack row = Instantiate(trackTemplate);
        GameObjectTools.AddChild(trackGrid.transform, row.transform);
        row.gameObject.SetActive(true);
        row.Init(jamRound, level, leaderboardIndex);
        rows.Add(row);
    }

    private void FetchTopPlayers()
    {
        foreach (JamStatsPlayer player in topPlayers)
        {
            player.gameObject.SetActive(false);
        }
        myPlayer.gameObject.SetActive(false);
        cachedLeaderboard = null;

        TurboNet turboNet = MonoSingleton<TurboNet>.instance;
        string boardId = GetBoardId(jamRound.boardId, leaderboardIndex);

        // Without a nation (or region) there is no such board to show.
        if (boardId == null)
        {
            return;
        }

        if (leaderboardIndex == friendsIndex)
        {
            cachedLeaderboard = turboNet.leaderboardManager.FetchFriendLeaderboard(boardId, true);
        }
        else
        {
            cachedLeaderboard = turboNet.leaderboardManager.FetchWorldLeaderboard(boardId, true);
        }

        LeaderboardManager.CachedLeaderboard fetching = cachedLeaderboard;
        cachedLeaderboard.onUpdate = (Leaderboard leaderboard) =>
        {
            // A tab switched meanwhile has its own request.
            if (fetching == cachedLeaderboard)
            {
                ShowTopPlayers(leaderboard);
            }
        };
        cachedLeaderboard.onFail = (ResponseStatus status) =>
        {
            if (fetching == cachedLeaderboard)
            {
                cachedLeaderboard = null;
            }
        };
    }

    private void ShowTopPlayers(Leaderboard leaderboard)
    {
        User user = MonoSingleton<TurboNet>.instance.user;
        string myUserId = user != null ? user.userId : "not_logged_in_player";

        int position = 0;
        foreach (Highscore highscore in leaderboard)
        {
            if (position >= topPlayers.Length)
            {
                break;
            }

            JamStatsPlayer player = topPlayers[position];
            position++;
            ShowPlayer(player, highscore.userId, position, highscore.userId == myUserId);
        }

        int? myPosition = leaderboard.getBestRank(myUserId);
        ShowPlayer(myPlayer, myUserId, myPosition ?? 0, true);
    }

    private static void ShowPlayer(JamStatsPlayer player, string userId, int position, bool isMe)
    {
        // A chip is a button opening the player's profile; it carries the user id as argument.
        if (player.GetComponent<PopupButton>() == null)
        {
            PopupButton button = player.gameObject.AddComponent<PopupButton>();
            button.functionName = "Profile";
        }

        player.gameObject.SetActive(true);
        player.Init(userId, position, isMe);
    }

    protected override void Update()
    {
        base.Update();

        if (cachedLeaderboard != null)
        {
            cachedLeaderboard.Poll();
        }
    }

    private void OnClickClose()
    {
        OnClickBack();
    }
}
