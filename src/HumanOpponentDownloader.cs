/*
 * Keeps an estimate of the player's normalized leaderboard rank and uses it to fetch other
 * players' replays, with their profiles, from the server as opponents for each track. A finished
 * race feeds its time to UpdateMyRank, which moves a win/loss streak and asks the server for the
 * rank of that score. The result is blended into the stored rank, and the rank plus a streak-based
 * difficulty picks the leaderboard position whose replay is downloaded. Rank, streak and any
 * pending rank request are saved to a state file under the replay directory. Poll must be called
 * regularly to drive both network clients and retry a failed rank request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using Drasania.Net.OM;
using UnityEngine;

public class HumanOpponentDownloader {
    /// <summary>
    /// The constructor and most public methods return at once when this is false, so the clients
    /// stay unset and nothing is read, written or downloaded.
    /// </summary>
    public static readonly bool enabled = false;

    /// <summary>
    /// Kept in the range 0 to 1, and smoothed across downloads using myRankSmooth.
    /// </summary>
    private float myNormalizedRank = 1f;
    private int myNumRankUpdates = 0;
    /// <summary>
    /// Set while a rank request is pending and cleared when it succeeds, so a saved non-null value
    /// means the last request never finished and should be sent again.
    /// </summary>
    private string myRankBoardId = null;
    private long myRankScore = 0;
    private float myRankDownloadTime = 0f;
    private bool myRankDownloadFailed = false;

    /// <summary>
    /// Positive values count consecutive quick clears and negative values count failures; it
    /// selects the difficulty offset added to the rank.
    /// </summary>
    private int winLossRecord = 0;

    private Client rankDownloadClient;
    private Client replayDownloadClient;

    /// <summary>
    /// Blend weights indexed by the number of earlier updates: the first download replaces the rank
    /// outright, the next two weigh the new value 0.75, and every later one weighs it 0.5.
    /// </summary>
    private static readonly float[] myRankSmooth = {1f, 0.75f, 0.75f, 0.5f};

    private const float retryTime = 10f; // Retry download after a number of seconds
    private const double rankConversionNumber = 100000d; // Convert normalized rank to long value

    /// <summary>
    /// Not read or assigned in this class.
    /// </summary>
    private static Action<ResponseStatus, string> rp;

    public HumanOpponentDownloader(Client client) {
        if (! enabled)
            return;

        replayDownloadClient = client;
        LoadState();

        /* Debug settings */
        var debugSettings = DebugSettings.instance;
        if (debugSettings.myNormalizedRank >= 0f) {
            myNormalizedRank = debugSettings.myNormalizedRank;
            // Counting one update lets replay downloads proceed, because they are blocked while no
            // rank is known.
            myNumRankUpdates = 1;
        }

        // A board id restored from saved state means the last rank request did not succeed, so it
        // is sent again at startup.
        if (myRankBoardId != null)
            DownloadMyRank(myRankBoardId, myRankScore);
    }

    private string replayDirectory {
        get {
            return Path.Combine(Paths.DocumentsPath, "HumanOpponents");
        }
    }

    private void SaveState() {
        Dictionary<string, object> data = new Dictionary<string, object>();
        // The rank is stored as a scaled integer and truncated, for example 0.53125 becomes 53125,
        // and LoadState divides it back.
        data["myNormalizedRank"] = (long) (myNormalizedRank * rankConversionNumber);
        data["myNumRankUpdates"] = myNumRankUpdates;
        data["myRankBoardId"] = myRankBoardId;
        data["myRankScore"] = myRankScore;
        data["winLossRecord"] = winLossRecord;

        string statePath = GetStatePath();

        try {
            Directory.CreateDirectory(replayDirectory);

            if (DebugSettings.instance.useRawUserFiles) {
                JSON.SaveToFile(statePath, data);
            } else {
                ZipUtil.SaveJSONEncrypted(data, statePath);
            }
        } catch (Exception exception) {
            Debug.LogException(exception);
        }
    }

    private void LoadState() {
        string statePath = GetStatePath();

        if (! File.Exists(statePath))
            return;

        try {
            Dictionary<string, object> data = null;

            if (DebugSettings.instance.useRawUserFiles) {
                data = JSON.LoadFromFile(statePath);
            } else {
                data = ZipUtil.LoadJSONEncrypted(statePath);
            }

            // Every number is read as a long, so int fields are cast down after reading; a missing
            // required key throws and leaves the later fields at their defaults.
            myNormalizedRank = (float) (data.GetRequiredValue<long>("myNormalizedRank") / rankConversionNumber);
            myNumRankUpdates = (int) data.GetRequiredValue<long>("myNumRankUpdates");
            myRankBoardId = data.GetValue<string>("myRankBoardId", null);
            myRankScore = data.GetRequiredValue<long>("myRankScore");
            winLossRecord = (int) data.GetRequiredValue<long>("winLossRecord");

            myNormalizedRank = Mathf.Clamp01(myNormalizedRank);
        } catch (Exception exception) {
            Debug.LogException(exception);
        }
    }

    public void UpdateMyRank(Division division, float time) {
        if (! enabled)
            return;

        TrackDescriptor track = division.currentTrack;
        GameProgress.TrackProgress trackProgress = division.GetTrackProgress(track);
        int attempts = trackProgress.careerAttempts;

        // Skip first time
        if (myNumRankUpdates > 0) {
            if (attempts >= GameABTests.humanOpponent.failureAttempts) {
                // A failure resets a winning streak to zero and lengthens a losing one, for
                // example 3 becomes 0 and -2 becomes -3.
                winLossRecord = Math.Min(winLossRecord - 1, 0);
            } else if (attempts <= GameABTests.humanOpponent.successAttempts) {
                winLossRecord++;
            }
        }

        DebugLog.Log("human-opponent", DebugLog.Level.Info,
            "Update my rank track=" + track.name +
            " winLossRecord=" + winLossRecord + " attempts=" + attempts
        );

        long score = RaceTimeUtil.TimeToScore(time).Value;
        DownloadMyRank(track.boardId.id, score);

        // Saving here stores the pending board id and score, so the request can be resent if the
        // app closes before the answer arrives.
        SaveState();
    }

    private void DownloadMyRank(string boardId, long score) {
        myRankBoardId = boardId;
        myRankScore = score;
        myRankDownloadTime = Time.realtimeSinceStartup;
        myRankDownloadFailed = false;

        string[] boardIds = new string[] {boardId};
        long[] scores = new long[] {score};

        rankDownloadClient = MonoSingleton<TurboNet>.instance.InstantiateClient();
        rankDownloadClient.GetRankFromScore(boardIds, scores, 0, true,
            delegate(BoardRankList boardRanks) {
                // Clearing the pending request first means even an empty board ends the retry
                // cycle.
                myRankBoardId = null;
                myRankScore = 0L;

                if (boardRanks.ranks.Count == 0) {
                    DebugLog.Log("human-opponent", DebugLog.Level.Info,
                        "No ranks on board " + boardIds[0]);
                    SaveState();
                    return;
                }

                BoardRank boardRank = boardRanks.ranks[0];

                float? normalizedRank = boardRank.CalcNormalizedRank();
                Debug.LogWarning("Downloaded normalizedRank=" + normalizedRank +
                    " rank=" + boardRank.rank + " numberOfScores=" + boardRank.numberOfScores);

                if (normalizedRank != null) {
                    // With myNumRankUpdates at 3 the weight is 0.5, so a stored 0.8 and a
                    // downloaded 0.4 give 0.6.
                    int low = Mathf.Min(myNumRankUpdates, myRankSmooth.Length - 1);
                    myNormalizedRank = Mathf.Lerp(
                        myNormalizedRank, normalizedRank.Value, myRankSmooth[low]
                    );
                    // The counter stops at the last table index, which is all the weight lookup
                    // needs.
                    myNumRankUpdates = Mathf.Min(myNumRankUpdates + 1, myRankSmooth.Length - 1);
                }
                
                /* Debug settings */
                var debugSettings = DebugSettings.instance;
                if (debugSettings.myNormalizedRank >= 0f) {
                    myNormalizedRank = debugSettings.myNormalizedRank;
                }

                SaveState();
            },
            delegate(ResponseStatus status, string error) {
                DebugLog.Log("human-opponent", DebugLog.Level.Warning,
                    "Download rank from score error=" + error);
                // The board id and score are kept, so Poll resends the same request once retryTime
                // has passed.
                myRankDownloadFailed = true;
            });
    }

    public void DownloadNextReplays() {
        if (! enabled)
            return;

        Divisions divisions = Divisions.instance;
        // Searches divisions and tracks in order and requests a normal replay only for the first
        // uncompleted track, then stops.
        for (int divisionIndex = 0; divisionIndex < divisions.numDivisions; divisionIndex++) {
            Division division = divisions.divisions[divisionIndex];

            for (int trackIndex = 0; trackIndex < division.tracks.Count; trackIndex++) {
                TrackDescriptor track = division.tracks[trackIndex];
                if (! division.IsTrackCompleted(track)) {
                    DownloadReplayOnTrack(track, false);
                    return;
                }
            }
        }
    }

    public void DownloadReplayOnTrack(int trackNumber, bool ace) {
        TrackDescriptor track = Divisions.instance.GetTrack(trackNumber);
        if (track != null)
            DownloadReplayOnTrack(track, ace);
    }

    public void DownloadReplayOnTrack(TrackDescriptor track, bool ace) {
        if (! enabled)
            return;

        // Without a rank there is no target position to ask for.
        if (myNumRankUpdates == 0)
            return;

        var divisionItem = MainMenuItemList.activeMainMenuItem as DivisionItem;
        // Looks at the current track of the division shown in the main menu, not the track passed
        // in; when that one is completed, downloads are skipped unless the debug flag allows them.
        bool hideOnCompleted = divisionItem != null && divisionItem.division.IsTrackCompleted(divisionItem.division.currentTrack);
        DebugSettings debugSettings = DebugSettings.instance;

        if (! hideOnCompleted || debugSettings.downloadOpponentsOnCompletedTracks) {
            // An existing replay close enough to the wanted rank is kept, which avoids a new
            // download on every call.
            if (! HasReplayWithGoodDifficulty(track, ace))
                ForceDownloadReplayOnTrack(track, ace);
        }
    }

    private void ForceDownloadReplayOnTrack(TrackDescriptor track, bool ace) {
        float difficulty = GameABTests.humanOpponent.GetDifficulty(winLossRecord, ace);
        DebugLog.Log("human-opponent", DebugLog.Level.Info,
            "Download replay to " + track.name + " for myNormalizedRank=" + myNormalizedRank +
            " difficulty=" + difficulty);

        // The target rank is the player's rank shifted by the difficulty and clamped, for example
        // 0.6 plus 0.1 asks for 0.7 and 0.95 plus 0.1 asks for 1.
        float rank = Mathf.Clamp01(myNormalizedRank + difficulty);
        replayDownloadClient.GetHighscoreAtRank(track.boardId.id, rank, true,
            delegate(HighscoreAtRank highscoreAtRank) {
                if (highscoreAtRank == null) {
                    DebugLog.Log("human-opponent", DebugLog.Level.Info,
                        "No rank available on track " + track.name);
                    return;
                }

                // Storing the rank that was asked for, not the one returned, lets
                // HasReplayWithGoodDifficulty compare against later targets computed the same way.
                highscoreAtRank.requestedRank = rank;
                DebugLog.Log("human-opponent", DebugLog.Level.Info,
                    "Downloaded highscore" +
                    " for " + track.name +
                    " rank=" + highscoreAtRank.rank + 
                    " score=" + RaceTimeUtil.ScoreToTime(highscoreAtRank.score) +
                    " numberOfScores=" + highscoreAtRank.numberOfScores +
                    " blobKey=" + highscoreAtRank.blobKey
                );

                // The replay bytes are fetched in a second request using the blob key from the
                // highscore entry, then written beside a profile file holding the entry.
                replayDownloadClient.GetReplayBlob(highscoreAtRank.blobKey,
                    delegate(byte[] blob) {
                        string replayFilename = GetReplayFilename(track, ace);
                        string replayPath = Paths.Combine(replayDirectory, replayFilename);

                        try {
                            Directory.CreateDirectory(replayDirectory);
                            File.WriteAllBytes(replayPath, blob);
                        } catch (Exception exception) {
                            Debug.LogException(exception);
                        }

                        SaveReplayProfile(highscoreAtRank, GetReplayProfilePath(replayPath));
                    },
                    delegate(string error) {}
                );
            },
            delegate(ResponseStatus status, string error) {}
        );
    }


    private void SaveReplayProfile(HighscoreAtRank highscoreAtRank, string path) {
        Dictionary<string, object> data = highscoreAtRank.ToDictionary();

        try {
            if (DebugSettings.instance.useRawUserFiles) {
                JSON.SaveToFile(path, data);
            } else {
                ZipUtil.SaveJSONEncrypted(data, path);
            }
        } catch (Exception exception) {
            Debug.LogException(exception);
        }
    }

    public Profile LoadReplayProfile(TrackDescriptor track, bool ace) {
        if (! enabled)
            return null;

        HighscoreAtRank highscoreAtRank = LoadReplayHighscore(track, ace);
        if (highscoreAtRank == null)
            return null;
        // The opponent's displayed profile comes from the user stored in the saved highscore
        // entry.
        Profile profile = highscoreAtRank.user.ToProfile();
        return profile;
    }


    private HighscoreAtRank LoadReplayHighscore(TrackDescriptor track, bool ace) {
        string path = GetReplayProfilePath(track, ace);
        if (! File.Exists(path))
            return null;

        try {
            Dictionary<string, object> data = null;

            if (DebugSettings.instance.useRawUserFiles) {
                data = JSON.LoadFromFile(path);
            } else {
                data = ZipUtil.LoadJSONEncrypted(path);
            }

            HighscoreAtRank result = ObjectMapper.MapFromDictionary<HighscoreAtRank>(data);
            return result;
        } catch (Exception exception) {
            Debug.LogException(exception);
        }

        return null;
    }

    public bool HasReplay(TrackDescriptor track, bool ace) {
        if (! enabled)
            return false;

        string path = GetReplayPath(track, ace);
        return File.Exists(path);
    }

    public bool HasReplayWithGoodDifficulty(TrackDescriptor track, bool ace) {
        if (! enabled)
            return false;

        string path = GetReplayPath(track, ace);
        if (! File.Exists(path))
            return false;

        HighscoreAtRank highscoreAtRank = LoadReplayHighscore(track, ace);
        if (highscoreAtRank == null)
            return false;

        float difficulty = GameABTests.humanOpponent.GetDifficulty(winLossRecord, ace);
        float rank = Mathf.Clamp01(myNormalizedRank + difficulty);

        DebugLog.Log("human-opponent", DebugLog.Level.Info,
            track.name + " has replay with rank=" + highscoreAtRank.requestedRank +
            " wanted rank=" + rank
        );

        // A replay counts as good when its requested rank lies within maxDifficultyDiff of the
        // current target; for example 0.7 against 0.75 passes with a limit of 0.1, while a changed
        // streak can move the target and force a new download.
        if (Mathf.Abs(highscoreAtRank.requestedRank - rank) < GameABTests.humanOpponent.maxDifficultyDiff)
            return true;

        return false;
    }

    public ReplayBike LoadReplay(TrackDescriptor track, bool ace, ReplayBike replayBike) {
        if (! enabled)
            return null;

        string path = GetReplayPath(track, ace);
        if (! File.Exists(path))
            return null;

        Stream stream = null;

        try {
            stream = ReplayDownloader.ReadReplayFromFile(path);
        } catch (Exception exception) {
            Debug.LogException(exception);
        }

        // A file that cannot be read is deleted so HasReplay turns false and a fresh copy can be
        // downloaded.
        if (stream == null) {
            Paths.DeleteSafely(path);
            return null;
        }

        ReplayBike result = ReplayBike.LoadFromStream(stream, replayBike);
        // A file that reads but does not parse is also deleted, though the null result is still
        // returned.
        if (result == null) {
            Paths.DeleteSafely(path);
        }

        return result;
    }

    public float? LoadFinishTime(TrackDescriptor trackDesc, bool ace) {
        return null;
    }

    public void Poll() {
        if (! enabled)
            return;

        // Retries only after a failure and only once retryTime seconds have passed since the last
        // request started.
        if (myRankDownloadFailed && Time.realtimeSinceStartup > myRankDownloadTime + retryTime)
            DownloadMyRank(myRankBoardId, myRankScore);

        // The rank client exists only after a rank request has been made.
        if (rankDownloadClient != null)
            rankDownloadClient.Poll();

        replayDownloadClient.Poll();
    }

    private string GetReplayFilename(TrackDescriptor track, bool ace) {
        string speedType = ace ? "normal" : "ace";
        // The board id is stripped of characters invalid in file names, and the speed type becomes
        // the suffix.
        string filename = Paths.RemoveInvalidCharacters(track.boardId.id) + "_" + speedType;
        return filename;
    }

    private string GetReplayPath(TrackDescriptor track, bool ace) {
        string filename = GetReplayFilename(track, ace);
        string path = Paths.Combine(replayDirectory, filename);
        return path;
    }

    private string GetReplayProfilePath(TrackDescriptor track, bool ace) {
        string replayPath = GetReplayPath(track, ace);
        return GetReplayProfilePath(replayPath);
    }

    private string GetReplayProfilePath(string replayPath) {
        if (DebugSettings.instance.useRawUserFiles) {
            // The extension follows useRawUserFiles, so profiles saved in one mode are not found
            // in the other.
            return replayPath + "_profile.json";
        } else {
            return replayPath + "_profile.msm2";
        }
    }

    private string GetStatePath() {
        // The state file shares the replay directory, which SaveState creates before writing.
        if (DebugSettings.instance.useRawUserFiles) {
            return Paths.Combine(replayDirectory, "downloader_state.json");
        } else {
            return Paths.Combine(replayDirectory, "downloader_state.msm2");
        }
    }	
}
