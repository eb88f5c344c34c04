using UnityEngine;

/// <summary>
/// A popup with tabs for the world, national, regional and friends leaderboards (leaderboard index
/// 0 to 3), whose rows open the player's profile.
/// </summary>
public abstract class LeaderboardTabsPopup : Popup
{
    protected const int worldIndex = 0;
    protected const int nationalIndex = 1;
    protected const int regionalIndex = 2;
    protected const int friendsIndex = 3;

    /// <summary>
    /// One marker per tab, in leaderboard index order.
    /// </summary>
    [SerializeField]
    private GameObject[] tabHighlights;

    protected int leaderboardIndex;

    /// <summary>
    /// Selects the tab; subclasses then show its board.
    /// </summary>
    protected virtual void ShowLeaderboard(int index)
    {
        leaderboardIndex = index;
        for (int i = 0; i < tabHighlights.Length; ++i)
        {
            tabHighlights[i].SetActive(i == index);
        }
    }

    /// <summary>
    /// The board shown on a tab; null when the player has no nation (or region) for it. Friends
    /// use the world board, set apart at fetch time.
    /// </summary>
    protected static string GetBoardId(BoardId boardId, int index)
    {
        PublicProfile me = PublicProfile.GetMe();
        switch (index)
        {
            case nationalIndex:
                return boardId.GetNationalId(me.nation);
            case regionalIndex:
                return boardId.GetRegionalId(me.nation, me.region);
            default:
                return boardId.id;
        }
    }

    private void OnClickWorld()
    {
        ShowLeaderboard(worldIndex);
    }

    private void OnClickNational()
    {
        ShowLeaderboard(nationalIndex);
    }

    private void OnClickRegional()
    {
        ShowLeaderboard(regionalIndex);
    }

    private void OnClickFriends()
    {
        ShowLeaderboard(friendsIndex);
    }

    private void OnClickProfile(MenuButton.ClickEvent e)
    {
        string userId = (e.arguments != null && e.arguments.Count > 0) ? e.arguments[0] : null;
        if (!string.IsNullOrEmpty(userId) && userId != "not_logged_in_player")
        {
            PlayerProfilePopup.Show(userId);
        }
    }
}
