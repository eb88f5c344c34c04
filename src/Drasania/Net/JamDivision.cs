/*
 * Tracks the player's jam division, a number from 1 to NumDivisions, and moves it by at most one
 * step each time a newer jam round appears. Poll drives the process. It adopts the first round it
 * sees, and for each later round it asks an authenticated client for the player's ranks on the
 * stored board, then waits for one of two callbacks. The success callback derives the new
 * division, records the ranks, advances roundNumber and boardId, and saves. The failure callback
 * only turns on a retry delay. State persists to an encrypted JSON file through Load and Save, and
 * both copy the division into the public profile.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
    public class JamDivision : Synchronizable
    {
        public long roundNumber {get; private set;}
        public int division {get; private set;}
        public string boardId {get; private set;}
        public int? previousDivision {get; private set;}
        /// <summary>
        /// After Reset this is -1, but a loaded file that lacks the key gives 0.
        /// </summary>
        public long previousRoundNumber {get; private set;}
        /// <summary>
        /// Set to true only by the success callback when a newer round is adopted; within this
        /// class only Reset clears it, or a loaded value replaces it.
        /// </summary>
        public bool isNewJamRound;
        /// <summary>
        /// These six values hold the rank and score count for the global, national and regional
        /// boards from the last successful update. Reset does not clear them.
        /// </summary>
        public long? lastGlobalRank;
        public long? lastNationalRank;
        public long? lastRegionalRank;
        public long? lastGlobalNumScores;
        public long? lastNationalNumScores;
        public long? lastRegionalNumScores;

        /// <summary>
        /// Reset starts a player at NumDivisions. A round without a rank also moves the division
        /// one step toward this value.
        /// </summary>
        public const int NumDivisions = 10;

        private JamManager jamManager;
        /// <summary>
        /// This is non-null exactly while a rank request is in flight, and Poll uses it to avoid
        /// starting a second request.
        /// </summary>
        private AuthenticatedClient divisionUpdateClient;
        private bool lastDivisionUpdateFailed;
        /// <summary>
        /// MinValue keeps the retry delay from applying before any request has been made.
        /// </summary>
        private DateTime lastDivisionUpdateTime = DateTime.MinValue;
        private const float retrySeconds = 5.0f;
        private string saveFilePath;

        public JamDivision(JamManager jamManager)
        {
            this.jamManager = jamManager;
            saveFilePath = Path.Combine(Path.Combine(Paths.DocumentsPath, "Progress"), "jam-division.ms");
            Reset();
        }

        #region Synchronizable
        public string identifier { get { return "jam-division"; } }
        public bool needsUpload {get; set;}
        public bool didLoadFail {get; set;}
        public bool isPublic {get { return false; }}
        public string name {get {return "Division #" + division;}}
        public Dictionary<string, object> AsDictionary()
        {
            // The key "isNewDivision" carries isNewJamRound, and FromDictionary reads the same
            // key, so renaming it in one place requires renaming it in the other.
            return new Dictionary<string, object> {
                {"roundNumber", roundNumber},
                {"division", division},
                {"boardId", boardId},
                {"previousRoundNumber", previousRoundNumber},
                {"previousDivision", previousDivision},
                {"isNewDivision", isNewJamRound},
                {"lastGlobalRank", lastGlobalRank},
                {"lastNationalRank", lastNationalRank},
                {"lastRegionalRank", lastRegionalRank},
                {"lastGlobalNumScores", lastGlobalNumScores},
                {"lastNationalNumScores", lastNationalNumScores},
                {"lastRegionalNumScores", lastRegionalNumScores},
                {"needsUpload", needsUpload},
            };
        }
        #endregion

        /// <summary>
        /// This leaves the last* rank fields and needsUpload unchanged.
        /// </summary>
        private void Reset()
        {
            roundNumber = -1;
            previousRoundNumber = -1;
            division = NumDivisions;
            boardId = null;
            previousDivision = null;
            isNewJamRound = false;
        }

        public void Load()
        {
            // Resetting first means that a missing file leaves the defaults in place.
            Reset();

            if (ZipUtil.FileExists(saveFilePath))
            {
                try {
                    Dictionary<string, object> dict = ZipUtil.LoadJSONEncrypted(saveFilePath);
                    FromDictionary(dict);
                } catch (Exception e) {
                    Debug.LogException(e);
                    // A bad file is logged rather than thrown. Any fields that FromDictionary
                    // assigned before the exception keep those values.
                    didLoadFail = true;
                }
            }

            UpdateDivisionInProfile();
        }

        public void FromDictionary(Dictionary<string, object> dict)
        {
            roundNumber = dict.GetRequiredValue<long>("roundNumber");
            // The division is stored as a long and is narrowed here to an int.
            division = (int)dict.GetRequiredValue<long>("division");
            boardId = dict.GetValue("boardId", (string) null);
            previousDivision = (int?)dict.GetValue<long>("previousDivision");
            previousRoundNumber = dict.GetValue("previousRoundNumber", 0L);
            isNewJamRound = dict.GetRequiredValue<bool>("isNewDivision");
            lastGlobalRank = dict.GetValue<long>("lastGlobalRank");
            lastNationalRank = dict.GetValue<long>("lastNationalRank");
            lastRegionalRank = dict.GetValue<long>("lastRegionalRank");
            lastGlobalNumScores = dict.GetValue<long>("lastGlobalNumScores");
            lastNationalNumScores = dict.GetValue<long>("lastNationalNumScores");
            lastRegionalNumScores = dict.GetValue<long>("lastRegionalNumScores");
            needsUpload = dict.GetRequiredValue<bool>("needsUpload");

            // An out-of-range value such as 0 or 11 falls back to NumDivisions (10).
            if (division < 1 || division > NumDivisions)
            {
                division = NumDivisions;
            }

            // Lifted comparisons with a null int? are false, so a null previousDivision stays null
            // and only out-of-range numbers are cleared.
            if (previousDivision < 1 || previousDivision > NumDivisions)
            {
                previousDivision = null;
            }
        }

        public void Save(bool upload = true)
        {
            // Save(false) leaves needsUpload as it was; it does not clear the flag.
            if (upload)
            {
                needsUpload = true;
            }

            try {
                Dictionary<string, object> dict = AsDictionary();
                ZipUtil.SaveJSONEncrypted(dict, saveFilePath);
            } catch (Exception e) {
                Debug.LogException(e);
            }

            UpdateDivisionInProfile();
        }

        public void Wipe()
        {
            Paths.DeleteSafely(saveFilePath);
        }

        public void Poll()
        {
            // While a request is in flight, this step only pumps the client until a callback
            // clears it.
            if (divisionUpdateClient != null)
            {
                divisionUpdateClient.Poll();
                return;
            }

            JamRound round = jamManager.jamRound;
            if (round == null)
            {
                return;
            }

            // On the first round ever seen, the round is adopted without changing the division, so
            // that the next newer round has a board to rank against.
            if (boardId == null)
            {
                roundNumber = round.roundNumber;
                boardId = round.boardId.id;
                Save();
                return;
            }

            // Only a strictly newer round triggers an update.
            if (round.roundNumber <= roundNumber)
            {
                return;
            }

            // After a failure, the next attempt waits on TimeUtil.IsUpToDate with retrySeconds.
            if (lastDivisionUpdateFailed && TimeUtil.IsUpToDate(DateTime.UtcNow, lastDivisionUpdateTime, retrySeconds))
            {
                return;
            }

            divisionUpdateClient = MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
            BoardId id = new BoardId(this.boardId);
            // The ranks are requested for boards derived from the stored boardId, which is the
            // round the current division last covered, rather than the new round.
            List<string> ids = id.GetBoardIdList(PublicProfile.GetMe());

            divisionUpdateClient.GetRankFromScore(
                ids.ToArray(),
                null,
                BoardRank.PreciseRankLimit,
                false,
                GetBoardRanksSuccessful,
                GetBoardRanksFailed);
            // The timestamp is read only when lastDivisionUpdateFailed is set.
            lastDivisionUpdateTime = DateTime.UtcNow;
        }

        private void GetBoardRanksSuccessful(BoardRankList rankList)
        {
            // Clearing the client first lets Poll start a new request after any of the early
            // returns below.
            divisionUpdateClient = null;
            lastDivisionUpdateFailed = false;

            JamRound round = jamManager.jamRound;
            // This guard skips the result if the round is no longer newer than the one already
            // recorded.
            if (roundNumber >= round.roundNumber)
            {
                return;
            }

            // Because roundNumber is not advanced and no failure is recorded, the next Poll
            // requests again immediately.
            if (rankList.ranks.Count == 0)
            {
                Debug.LogWarning("Jam division got no ranks. Can't update division.");
                return;
            }

            BoardRank rank = rankList.GetRankByBoardId(boardId);

            previousDivision = division;
            previousRoundNumber = roundNumber;
            // A round with no rank or no score count is treated as not having played, and the
            // player drops one division (toward NumDivisions, as the card's "race all tracks or
            // drop" text says). The clamp below keeps the result within 1..NumDivisions.
            if (!rank.rank.HasValue || !rank.numberOfScores.HasValue)
            {
                division += 1;
            }
            else
            {
                long r = rank.rank.Value;
                long n = rank.numberOfScores.Value;
                if (n == 0)
                {
                    // Setting a count of zero to 1 avoids a division by zero below.
                    n = 1;
                }

                // The target is 1 + rank*11/count in integer math. For example, rank 50 of 100
                // gives 1 + 550/100 = 6, so a player in division 10 moves to 9. Rank 100 of 100
                // gives 12, which pushes the division up by one, and the clamp then caps it at 10.
                int twelveTileDivision = 1 + (int)((r * 11) / n);
                if (division < twelveTileDivision)
                {
                    division += 1;
                }
                else if (division > twelveTileDivision)
                {
                    division -= 1;
                }
            }

            // Clamping keeps the division within 1..NumDivisions after either branch.
            division = Mathf.Clamp(division, 1, NumDivisions);

            UpdateLastRanks(rankList);

            // Advancing only after a successful update means that a failed or empty result is
            // retried against the same stored board.
            roundNumber = round.roundNumber;
            boardId = round.boardId.id;
            isNewJamRound = true;

            Save();
        }

        private void UpdateLastRanks(BoardRankList rankList)
        {
            // The national and regional ids stay null when the profile has no nation, or no
            // region, respectively.
            BoardId id = new BoardId(this.boardId);
            var profile = PublicProfile.GetMe();
            var nation = profile.nation;
            var region = profile.region;
            string globalId = id.id;
            string nationalId = nation == null ? null : id.GetNationalId(nation);
            string regionalId = (nation == null || region == null) ? null : id.GetRegionalId(nation, region);

            var globalRank = rankList.GetRankByBoardId(globalId);
            var nationalRank = rankList.GetRankByBoardId(nationalId);
            var regionalRank = rankList.GetRankByBoardId(regionalId);

            lastGlobalRank = globalRank.rank;
            lastNationalRank = nationalRank.rank;
            lastRegionalRank = regionalRank.rank;
            lastGlobalNumScores = globalRank.numberOfScores;
            lastNationalNumScores = nationalRank.numberOfScores;
            lastRegionalNumScores = regionalRank.numberOfScores;
        }

        private void GetBoardRanksFailed(ResponseStatus status, string errorMessage)
        {
            divisionUpdateClient = null;
            // Only this flag changes, so the retry delay in Poll applies before the next request.
            lastDivisionUpdateFailed = true;
        }

        private void UpdateDivisionInProfile()
        {
            var profile = PublicProfile.GetMe();
            // The profile is saved only when its division actually differs from this one.
            if (profile.division != division)
            {
                profile.division = division;
                profile.Save(true);
            }
        }
    }
}
