using Drasania.Net;

/// <summary>
/// Code shared by the jam menu's cards.
/// </summary>
public static class JamCardTools
{
    /// <summary>
    /// Cards are placed in (or cloned into) a jam menu; that menu is the one they play and scroll in.
    /// </summary>
    public static void UseParentMenu(JamCardBase card)
    {
        JamMenu parentMenu = NGUITools.FindInParents<JamMenu>(card.gameObject);
        if (parentMenu != null)
        {
            card.jamMenu = parentMenu;
        }
    }

    /// <summary>
    /// A board's cached ranks and best times, for the cards comparing the player's time with the
    /// best one (JamCardOverall, JamCardTrack).
    /// </summary>
    public class BoardStats
    {
        private readonly string boardId;
        private readonly CachedBoardRanks cachedRanks;
        private readonly CachedBoardLeaders cachedLeaders;
        private readonly FileCacheListener ranksListener;
        private readonly FileCacheListener leadersListener;

        public BoardStats(string boardId, FileCacheListener.OnRefreshFinished onRanksFinished, FileCacheListener.OnRefreshFinished onLeadersFinished)
        {
            this.boardId = boardId;

            JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
            cachedRanks = jamManager.GetCachedBoardRanks(boardId);
            cachedLeaders = jamManager.GetCachedBoardLeaders(boardId);
            ranksListener = new FileCacheListener(onRanksFinished);
            leadersListener = new FileCacheListener(onLeadersFinished);
        }

        /// <summary>
        /// Asks the server for a stale rank and best time. The rank is asked for at once when the
        /// player's score beats the one it was computed for.
        /// </summary>
        public void Refresh(long myScore)
        {
            BoardRank rank = GetRank();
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

        public void MarkOutOfDate()
        {
            cachedRanks.MarkOutOfDate();
            cachedLeaders.MarkOutOfDate();
        }

        public void Poll()
        {
            ranksListener.Poll();
            leadersListener.Poll();
        }

        public void ShowBest(long myScore, TurboLabel bestTimeLabel, TurboLabel bestNameLabel, TurboLabel differenceLabel)
        {
            BetterHighscore best = null;
            CachedBoardLeaders.Leaders leaders = cachedLeaders.Get();
            if (leaders != null)
            {
                foreach (BetterHighscore leader in leaders.leaders)
                {
                    if (leader.boardId == null || leader.boardId == boardId)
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
        }

        public void ShowRank(long myScore, TurboLabel rankLabel, TurboLabel percentLabel)
        {
            BoardRank rank = GetRank();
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

        private BoardRank GetRank()
        {
            BoardRankList ranks = cachedRanks.Get();
            return ranks == null ? null : ranks.GetRankByBoardId(boardId);
        }
    }
}
