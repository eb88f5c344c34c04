/*
 * Decides whether a board is ranked: explicit per-board entries win, and any other board id falls
 * back to rankAllBoards. A bare bool converts implicitly into an instance with that default and no
 * entries.
 */
using System.Collections.Generic;

namespace Drasania.Net {
    public class RankedBoards {
        public bool rankAllBoards;
        public Dictionary<string, bool> rankedBoards = new Dictionary<string, bool>();

        public RankedBoards(bool rankAllBoards) {
            this.rankAllBoards = rankAllBoards;
        }

        /// <summary>
        /// Only bool values are copied; a null dictionary leaves the map empty.
        /// </summary>
        public RankedBoards(bool rankAllBoards, Dictionary<string, object> rankedBoards) {
            this.rankAllBoards = rankAllBoards;
            if (rankedBoards != null) {
                foreach (var kvp in rankedBoards) {
                    if (kvp.Value is bool) {
                        this.rankedBoards[kvp.Key] = (bool)kvp.Value;
                    }
                }
            }
        }

        public void SetBoardRanked(string boardId, bool isRanked) {
            this.rankedBoards[boardId] = isRanked;
        }

        /// <summary>
        /// With rankAllBoards true and the entry a=false, a gives false and b gives true.
        /// </summary>
        public bool IsBoardRanked(string boardId) {
            bool result;
            if (rankedBoards.TryGetValue(boardId, out result)) {
                return result;
            }
            return rankAllBoards;
        }

        public static implicit operator RankedBoards(bool rankAllBoards) {
            return new RankedBoards(rankAllBoards: rankAllBoards);
        }
    }
}
