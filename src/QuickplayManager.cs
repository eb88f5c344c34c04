using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drasania.Net;
using static Drasania.Net.MultipleHighscores;
using Drasania.Net.OM;
using UnityEngine;

public class QuickplayManager : MonoSingleton<QuickplayManager>
{
	private List<QuickplayTrack> m_currentQuickPlayTracks;

    /// <summary>
    /// A cached opponent entry; path points at the downloaded replay file and may be null when
    /// loaded from an entry saved without one.
    /// </summary>
    public struct Score : IComparable<Score>
    {
        public string boardId;
        public float time;
        public Profile profile;
        public string path;

        public int CompareTo(Score other)
        {
            // Orders scores by their integer score value, not by the float time directly; the
            // difference is truncated to int, so only its sign should be relied on.
            return (int)(RaceTimeUtil.TimeToScore(this.time) - RaceTimeUtil.TimeToScore(other.time));
        }
    }

    /// <summary>
    /// Cache key: one list of scores per leaderboard and difficulty pair. Relies on default struct
    /// equality over both fields.
    /// </summary>
    private struct Key
    {
        public string boardId;
        public QuickplayItem.Difficulty difficulty;

        public Key(string boardId, QuickplayItem.Difficulty difficulty)
        {
            this.boardId = boardId;
            this.difficulty = difficulty;
        }
    }

    private class QuickplayTrack
    {
        public TrackDescriptor track;
        public CareerOpponent careerOpponent;
    }

    /// <summary>
    /// Persisted by Save as a flat list where each entry repeats its boardId and difficulty; Load
    /// regroups them by Key.
    /// </summary>
    private Dictionary<Key, List<Score>> scores = new Dictionary<Key, List<Score>>();
    /// <summary>
    /// Holds the tuning values the cache was filled with, so CheckSettings can tell when they have
    /// changed.
    /// </summary>
    private Dictionary<string, object> settings = new Dictionary<string, object>();

    private const string key_scores = "scores";
    private const string key_settings = "settings";

    private ReplayDownloader downloader = new ReplayDownloader();

    /// <summary>
    /// TurboNet client used when the player is not logged in.
    /// </summary>
    private Drasania.Net.Client client;
    
    /// <summary>
    /// TurboNet client used when the player is logged in.
    /// </summary>
    private AuthenticatedClient authenticatedClient;

    private bool isDownloading;

    private TrackDescriptor previousTrack;

    private const string key_difficulty = "difficulty";
    private const string key_boardId = "boardId";
    private const string key_path = "path";
    private const string key_profile = "profile";
    private const string key_time = "time";
    private const string key_referenceScore = "referenceScore";

    /// <summary>
    /// Whether it is possible to download a new replay.
    /// </summary>
    public bool canDownloadReplay
    {
        get
        {
            Key key;
            // Asks across every difficulty whether any track still has room; this also runs
            // CheckSettings, which may save the cache.
            return FindReplayToDownload(Enum.GetValues(typeof(QuickplayItem.Difficulty)).Cast<QuickplayItem.Difficulty>().ToList(), out key);
        }
    }

    private List<QuickplayTrack> currentQuickPlayTracks
    {
        get
        {
            // Built lazily on first access; RemoveObsoleteTracks rebuilds it explicitly.
            if (m_currentQuickPlayTracks == null)
            {
                refreshCurrentQuickplayTracks();
            }

            return m_currentQuickPlayTracks;
        }
    }

    /// <summary>
    /// Tracks for which there are opponents cached.
    /// </summary>
    public List<TrackDescriptor> tracks
    {
        get { return currentQuickPlayTracks.ConvertAll(t => t.track); }
    }

    /// <summary>
    /// The minimum number of replays that will be downloaded per track/leaderboard per difficulty.
    /// </summary>
    private int minReplaysPerDifficulty
    {
        get { return GameABTests.quickplayMinReplaysPerDifficulty; }
    }

    /// <summary>
    /// The maximum number of replays that will be downloaded per track/leaderboard per difficulty.
    /// </summary>
    private int maxReplaysPerDifficulty
    {
        get { return GameABTests.quickplayMaxReplaysPerDifficulty; }
    }

    /// <summary>
    /// Normalized percentage of reference time that the opponent will be easy to overtake by.
    /// </summary>
    private float easyTimePercent
    {
        get { return GameABTests.quickplayEasyTimePercent; }
    }

    /// <summary>
    /// Normalized percentage of reference time that the opponent is medium difficulty to overtake by.
    /// </summary>
    private float mediumTimePercent
    {
        get { return GameABTests.quickplayMediumTimePercent; }
    }

    /// <summary>
    /// Normalized percentage of reference time that the opponent will be hard to overtake by.
    /// </summary>
    private float hardTimePercent
    {
        get { return GameABTests.quickplayHardTimePercent; }
    }

    /// <summary>
    /// Normalized percentage of reference time that will be randomized for each opponent.
    /// </summary>
    private float randomnessPercent
    {
        get { return GameABTests.quickplayRandomnessPercent; }
    }

    /// <summary>
    /// File path for the cache settings.
    /// </summary>
    private string savePath
    {
        get { return Paths.Combine(Paths.QuickplayReplaysPath, "cache.ms"); }
    }

    protected override void Init()
    {
        // Kept across scene loads so in-flight downloads and their Update polling are not lost.
        DontDestroyOnLoad(gameObject);

        client = TurboNet.instance.InstantiateClient();
        if (TurboNet.instance.IsAuthenticated())
        {
            authenticatedClient = TurboNet.instance.InstantiateAuthenticatedClient();
        }

        // Load must come before CheckSettings, which compares against the loaded settings and may
        // prune the loaded scores.
        Load();
        CheckSettings();
    }

    private void Save()
    {
        Dictionary<string, object> json = new Dictionary<string, object>();

        var jsonScores = new List<object>();
        foreach (KeyValuePair<Key, List<Score>> entry in scores)
        {
            foreach (var score in entry.Value)
            {
                var jsonScore = new Dictionary<string, object>();

                jsonScore[key_boardId] = entry.Key.boardId;
                jsonScore[key_difficulty] = entry.Key.difficulty.ToString();
                jsonScore[key_time] = score.time;
                jsonScore[key_path] = score.path;
                jsonScore[key_profile] = ObjectMapper.MapToDictionary(score.profile);

                jsonScores.Add(jsonScore);
            }
        }
        json[key_scores] = jsonScores;

        json[key_settings] = settings;

        ZipUtil.SaveJSONEncrypted(json, savePath);
    }

    private void Load()
    {
        if (!ZipUtil.FileExists(savePath))
        {
            return;
        }

        try
        {
            Dictionary<string, object> json = ZipUtil.LoadJSONEncrypted(savePath);

            var jsonScores = json.GetRequiredValue<List<object>>(key_scores);
            foreach (object entry in jsonScores)
            {
                Dictionary<string, object> jsonScore = entry as Dictionary<string, object>;

                // A missing key, unknown difficulty name or bad profile throws, which drops the
                // whole cache file in the catch below.
                var difficulty = (QuickplayItem.Difficulty)Enum.Parse(typeof(QuickplayItem.Difficulty), jsonScore.GetRequiredValue<string>(key_difficulty));
                var boardId = jsonScore.GetRequiredValue<string>(key_boardId);
                var difficultyKey = new Key(boardId, difficulty);

                List<Score> difficultyScores = new List<Score>();
                // Appends to an existing list for this key, so several entries in the file can
                // share one Key.
                if (scores.ContainsKey(difficultyKey))
                {
                    difficultyScores = scores[difficultyKey];
                }

                string path = jsonScore.GetValue<string>(key_path, null);
                // Entries whose replay file is gone are skipped, and are not written back until
                // the next Save.
                if (path != null && !File.Exists(path))
                {
                    Debug.LogWarning("Replay file is missing");
                    continue;
                }

                var score = new Score
                {
                    boardId = boardId,
                    path = path,
                    profile = ObjectMapper.MapFromDictionary<Profile>(jsonScore.GetRequiredValue<Dictionary<string, object>>(key_profile)),
                    time = jsonScore.GetRequiredValue<float>(key_time)
                };

                difficultyScores.Add(score);

                scores[difficultyKey] = difficultyScores;
            }

            settings = json.GetRequiredValue<Dictionary<string, object>>(key_settings);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            // An unreadable cache is deleted rather than repaired; the replay files it pointed at
            // stay on disk.
            Paths.DeleteSafely(savePath);
        }
    }

    /// <summary>
    /// Changes that need to be invalidating parts of the cache may mark the cache for an update here.
    /// </summary>
    private void CheckSettings()
    {
        bool updated = false;

        try
        {
            // Stored values come back as long and double, so they are compared against -1 defaults
            // of the same types; a first run with no settings always counts as updated.
            updated |= settings.GetValue("minReplaysPerDifficulty", -1L) != minReplaysPerDifficulty;
            updated |= settings.GetValue("maxReplaysPerDifficulty", -1L) != maxReplaysPerDifficulty;
            updated |= settings.GetValue("easyPercent", -1.0) != easyTimePercent;
            updated |= settings.GetValue("mediumPercent", -1.0) != mediumTimePercent;
            updated |= settings.GetValue("hardPercent", -1.0) != hardTimePercent;
            updated |= settings.GetValue("randomnessPercent", -1.0) != randomnessPercent;
            // Runs after the setting checks so obsolete tracks are pruned even when no setting
            // changed, and still counts toward saving.
            updated |= RemoveObsoleteTracks();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        if (updated)
        {
            // Stored as long and double to match the types read back above; other types would
            // never compare equal and would save every time.
            settings["minReplaysPerDifficulty"] = (long)minReplaysPerDifficulty;
            settings["maxReplaysPerDifficulty"] = (long)maxReplaysPerDifficulty;
            settings["easyPercent"] = (double)easyTimePercent;
            settings["mediumPercent"] = (double)mediumTimePercent;
            settings["hardPercent"] = (double)hardTimePercent;
            settings["randomnessPercent"] = (double)randomnessPercent;

            Debug.Log("Updated QuickPlay cache settings");
            Save();
        }
    }

    /// <summary>
    /// Removes a cached replay when played to allow downloading a new one,
    /// preventing the player from playing the same opponent in the near future.
    /// </summary>
    /// <param name="difficulty">Replay difficulty.</param>
    /// <param name="boardId">Replay board id.</param>
    /// <param name="opponent">Replay opponent profile.</param>
    public void RemoveCachedReplay(QuickplayItem.Difficulty difficulty, string boardId, Profile opponent)
    {
        Key key = new Key(boardId, difficulty);
        if (scores.ContainsKey(key))
        {
            List<Score> difficultyScores = scores[key].FindAll(s => s.profile.userId == opponent.userId);
            if (difficultyScores != null && difficultyScores.Count > 0)
            {
                // Only discards when the difficulty holds more than the minimum, unless the
                // maximum is 1 or less.
                if (maxReplaysPerDifficulty <= 1 || CountAvailableReplays(difficulty) > minReplaysPerDifficulty)
                {
                    Score score = difficultyScores.First();
                    scores[key].Remove(score);

                    Paths.DeleteSafely(score.path);
                }
            }

            if (scores[key].Count == 0)
            {
                scores.Remove(key);
            }

            Save();
        }
    }

    /// <summary>
    /// Removes any tracks from cached scores that are no longer in the track catalog.
    /// </summary>
    /// <returns>Whether any replays were removed</returns>
    public bool RemoveObsoleteTracks()
    {
        // Refreshes first so the check is against the current division's completed tracks, not a
        // stale list.
        refreshCurrentQuickplayTracks();

        bool updated = false;
        // The key list is copied with ToList so keys can be removed from scores inside the loop.
        foreach (var key in scores.Keys.ToList().FindAll(k => currentQuickPlayTracks.Find(t => t.track.boardId.id == k.boardId) == null))
        {
            foreach (var score in scores[key])
            {
                Debug.Log("Deleting replay at " + score.path);
                Paths.DeleteSafely(score.path);
            }

            scores.Remove(key);
            updated = true;
        }

        return updated;
    }

    /// <summary>
    /// Downloads opponents to fill the cache.
    /// </summary>
    /// <param name="onComplete">Optional callback.</param>
    public void TryFillingReplayCache(Action onComplete)
    {
        if (!isDownloading && canDownloadReplay)
        {
            // Keep downloading new replays until the cache is full
            DownloadNextReplay((opponent, track) => TryFillingReplayCache(onComplete),
                               msg =>
                               {
                                   if (onComplete != null)
                                   {
                                       onComplete();
                                       // Clearing the captured callback makes sure it runs at most
                                       // once, even if failure is reported more than once.
                                       onComplete = null;
                                   }
                               });
        }
        else if (onComplete != null)
        {
            onComplete();
            onComplete = null;
        }
    }

    /// <summary>
    /// Downloads the next opponent.
    /// </summary>
    /// <param name="onComplete">Optional callback.</param>
    /// <param name="onFailure">Optional callback.</param>
    public void DownloadNextReplay(Action<OpponentDetails, TrackDescriptor> onComplete, Action<string> onFailure)
    {
        Key key;
        if (isDownloading || !FindReplayToDownload(Enum.GetValues(typeof(QuickplayItem.Difficulty)).Cast<QuickplayItem.Difficulty>().ToList(), out key))
        {
            if (onFailure != null)
            {
                onFailure(isDownloading ? "Already downloading opponent" : "Reached maximum cached replays");
            }
            return;
        }

        // A reference time of zero or below means no usable time was found, and nothing is
        // downloaded.
        GetReferenceTime(key, time =>
        {
            if (time > 0)
            {
                DownloadReplay(key, time, onComplete, onFailure);
            }
            else if (onFailure != null)
            {
                onFailure("Could not obtain a suitable reference time");
            }
        });
    }

    /// <summary>
    /// Cancels the current download.
    /// </summary>
    public void CancelDownload()
    {
        TurboNet turboNet = TurboNet.instance;
        // Fresh clients and a fresh downloader drop the old ones, so callbacks for requests in
        // flight are no longer polled.
        client = turboNet.InstantiateClient();
        authenticatedClient = turboNet.IsAuthenticated() ? turboNet.InstantiateAuthenticatedClient() : null;
        downloader = new ReplayDownloader();
        isDownloading = false;
    }

    /// <summary>
    /// Gets the complete time achieved in the stock replay for the specified track.
    /// </summary>
    /// <param name="track">Track.</param>
    /// <param name="onComplete">On complete.</param>
    private void GetStockReplayTime(TrackDescriptor track, Action<float> onComplete)
    {
        TrackChecker.CheckTrack(track, () =>
        {
            Replay replay = new Replay();
            replay.LoadFromZipFile(track.dataPath, track.filename);
            if (onComplete != null)
            {
                // Only the stock replay's finish time is passed on; if the track check fails, an
                // alert is shown and onComplete is never called.
                onComplete(replay.finishTime);
            }
        },
        () =>
        {
            Alert.Show(Language.GetTranslatedText("ALERT_QUICKPLAYITEM_NO_INTERNET_CONNECTION"), Alert.Type.Ok, null);
        });
    }

    /// <summary>
    /// Downloads a replay from TurboNet.
    /// </summary>
    /// <param name="key">Key identifying the replay to download.</param>
    /// <param name="referenceTime">Time to use as reference for ghost speed.</param>
    /// <param name="onComplete">Callback called when the download is complete.</param>
    /// <param name="onFailure">Callback called if the download fails.</param>
    private void DownloadReplay(Key key, float referenceTime, Action<OpponentDetails, TrackDescriptor> onComplete, Action<string> onFailure)
    {
        if (isDownloading)
        {
            if (onFailure != null)
            {
                onFailure(string.Empty);
            }
            return;
        }

        var data = new Dictionary<string, object>();
        data[key_boardId] = key.boardId;
        // The server is asked for a highscore near this score value, derived from the target time.
        data[key_referenceScore] = RaceTimeUtil.TimeToScore(referenceTime).Value;
        // Set before sending so overlapping calls are refused until one of the callbacks below
        // clears it.
        isDownloading = true;

        var theClient = (authenticatedClient != null ? authenticatedClient : client);
        theClient.SendRequest("gethighscoreatscore", data, (responseData, success, status) =>
        {
            var scoreData = responseData.GetValue<Dictionary<string, object>>("score", null);

            if (!success || scoreData == null)
            {
                isDownloading = false;

                if (onFailure != null)
                {
                    var error = responseData.GetValue("errorMessage", string.Empty);
                    onFailure(!string.IsNullOrEmpty(error) ? "Quickplay failed to get score: " + error : string.Empty);
                }
                return;
            }

            var score = new Drasania.Net.MultipleHighscores.Score(scoreData);
            var result = new Score
            {
                boardId = key.boardId,
                profile = score.ToProfile(),
                time = RaceTimeUtil.ScoreToTime(score.score).Value
            };

            downloader.DownloadReplay(result.boardId, result.profile.userId, stream =>
            {
                // SaveReplay leaves result.path empty when the stream has no valid header or the
                // file was not created; the check below turns that into a failure.
                SaveReplay(key, stream, ref result);
                isDownloading = false;

                // The track may have dropped out of the current list while downloading; if so the
                // replay stays cached but failure is reported.
                var way = currentQuickPlayTracks.Find(t => t.track.boardId.id == result.boardId);
                if (!string.IsNullOrEmpty(result.path) && way != null)
                {
                    var opponent = new OpponentDetails(result.profile, result.path);
                    if (onComplete != null)
                    {
                        onComplete(opponent, way.track);
                    }
                }
                else
                {
                    isDownloading = false;
                    if (onFailure != null)
                    {
                        onFailure("Quickplay failed to save replay");
                    }
                }

            }, error =>
            {
                isDownloading = false;
                if (onFailure != null)
                {
                    onFailure(error);
                }
            });
        });
    }

    /// <summary>
    /// Finds a replay & difficulty to download.
    /// </summary>
    /// <returns><c>true</c>, if a replay is found, <c>false</c> otherwise.</returns>
    /// <param name="difficulties"></param>
    /// <param name="key">Key describing the replay</param>
    private bool FindReplayToDownload(List<QuickplayItem.Difficulty> difficulties, out Key key)
    {
        key = new Key();

        // May prune obsolete tracks and save before a candidate is picked.
        CheckSettings();

        if (currentQuickPlayTracks.Count == 0)
        {
            return false;
        }

        var candidateTracks = new List<QuickplayTrack>(currentQuickPlayTracks);

        while (candidateTracks != null && candidateTracks.Count > 0)
        {
            // choose a random track, making sure different tracks are explored
            var item = candidateTracks[UnityEngine.Random.Range(0, candidateTracks.Count)];
            candidateTracks.Remove(item);

            // Skip tracks without track data
            if (!item.track.hasTrackData)
            {
                continue;
            }

            // Walks difficulties from last to first, so later enum values are filled first.
            for (int i = difficulties.Count - 1; i >= 0; i--)
            {
                var difficulty = difficulties[i];

                key = new Key(item.track.boardId.id, difficulty);

                // The cap is counted per difficulty across all tracks, while only keys with no
                // list at all qualify, so at most one download per track and difficulty is chosen
                // here.
                if (CountAvailableReplays(difficulty) < maxReplaysPerDifficulty)
                {
                    if (!scores.ContainsKey(key) || scores[key] == null)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Calculates the cached replay time to obtain at the specified difficulty, taking variation into account.
    /// </summary>
    /// <returns>The time for difficulty.</returns>
    /// <param name="difficulty">Difficulty</param>
    /// <param name="playerTime">Time used as reference</param>
    public float GetTimeForDifficulty(QuickplayItem.Difficulty difficulty, float playerTime)
    {
        // Offset lies in [randomnessPercent/2 - randomnessPercent, randomnessPercent/2]. For
        // example, with 0.1 it falls between -0.05 and +0.05.
        float randomness = randomnessPercent / 2 - UnityEngine.Random.Range(0, randomnessPercent);

        switch (difficulty)
        {
        case QuickplayItem.Difficulty.Easy:
            // Easy only ever subtracts the absolute offset, so the target time is never above the
            // easy percentage. For example, 60s * (0.9 - 0.03) = 52.2s.
            return playerTime * Mathf.Max(0, easyTimePercent - Mathf.Abs(randomness));

        case QuickplayItem.Difficulty.Hard:
            // Mathf.Max keeps the factor non-negative, so the result is never a negative time.
            return playerTime * Mathf.Max(0, hardTimePercent + randomness);

        default:
            return playerTime * Mathf.Max(0, mediumTimePercent + randomness);
        }
    }

    /// <summary>
    /// Selects a random track and score combination from the cache. Removes any invalid scores.
    /// </summary>
    /// <param name="difficulty"></param>
    /// <param name="quickplayTrack">Output parameter</param>
    /// <param name="score">Output parameter</param>
    private void ChooseNextTrack(QuickplayItem.Difficulty difficulty, out QuickplayTrack quickplayTrack, out Score score)
    {
        bool modified = false;

        // Below the minimum, the cache is not used for this difficulty, and the caller falls back
        // to local or career opponents.
        if (CountAvailableReplays(difficulty) >= minReplaysPerDifficulty)
        {
            // Choose random track and time pair from valid tracks that hold any cached replays
            var keys = GetAvailableOpponentKeys(difficulty);

            while (keys != null && keys.Count > 0)
            {
                // choose a random leaderboard, making sure different tracks are explored
                var key = keys[UnityEngine.Random.Range(0, keys.Count)];
                // Iterates over a copy so entries can be removed from scores[key] while picking.
                var candidateScores = new List<Score>(scores[key]);
                keys.Remove(key);

                while (candidateScores != null && candidateScores.Count > 0)
                {
                    // choose a random score, making sure different scores are explored

                    var scoreIndex = UnityEngine.Random.Range(0, candidateScores.Count);
                    var mScore = candidateScores[scoreIndex];
					// Looked up by the score's boardId; the score may belong to a track that is no
					// longer listed.
					var candidateTrack = currentQuickPlayTracks.Find(t => t.track.boardId.id == mScore.boardId);

					candidateScores.RemoveAt(scoreIndex);

					var fileMissing = !File.Exists(mScore.path);
					var missingCorrespondingTrack = candidateTrack == null;

                    if (fileMissing)
                    {
                        scores[key].Remove(mScore);
                        modified = true;
                    }
					else if (missingCorrespondingTrack)
                    {
                        Paths.DeleteSafely(mScore.path);
                        scores[key].Remove(mScore);
                        modified = true;
                    }
                    // Don't allow the same track twice in a row
					else if (candidateTrack.track != previousTrack)
                    {
                        if (modified)
                        {
                            Save();
                        }

						quickplayTrack = candidateTrack;
                        score = mScore;
                        return;
                    }
                }
            }
        }

        // Saves only when invalid entries were pruned and no opponent was found.
        if (modified)
        {
            Save();
        }

		quickplayTrack = null;
        score = new Score();
    }

    /// <summary>
    /// Gets a random opponent from the cache, based on the difficulty.
    /// </summary>
    /// <param name="difficulty">Difficulty of the selected opponent.</param>
    /// <param name="replay">Output parameter, will be populated with opponent description.</param>
    /// <param name="track">Output parameter, will be populated with track that the opponent is for.</param>
    /// <param name="useDifficulty">Output parameter, will be populated with difficulty parameter used to select the opponent, which can be different than the initial parameter.</param>
    public void GetNextOpponent(QuickplayItem.Difficulty difficulty, out OpponentDetails replay, out TrackDescriptor track, out QuickplayItem.Difficulty useDifficulty)
    {
        replay = null;
        track = null;
        useDifficulty = difficulty;

        Score score = new Score();
		QuickplayTrack quickplayTrack = null;

		// Pick a cached opponent for any valid track, determined by difficulty
		ChooseNextTrack(difficulty, out quickplayTrack, out score);
		if (quickplayTrack != null && quickplayTrack.track != null && !string.IsNullOrEmpty(score.path))
        {
			track = quickplayTrack.track;
			previousTrack = track;
			replay = new OpponentDetails(score.profile, score.path);
        }
        else
        {
			var mostRecentlyCompletedTracks = new List<QuickplayTrack>(currentQuickPlayTracks);
            var localScores = TurboNet.instance.GetLocalScores();

            // If every track equals previousTrack, the last one drawn is used anyway; an empty
            // track list leaves quickplayTrack null.
            while (mostRecentlyCompletedTracks.Count > 0)
            {
                // select random track
                quickplayTrack = mostRecentlyCompletedTracks[UnityEngine.Random.Range(0, mostRecentlyCompletedTracks.Count)];
                mostRecentlyCompletedTracks.Remove(quickplayTrack);

                // don't play same track twice in a row
                if (quickplayTrack.track != previousTrack)
                {
                    break;
                }
            }

            track = quickplayTrack.track;
            previousTrack = track;

            // Try to find the player's own score first unless the difficulty is easy
            var localScore = localScores.GetScore(track.boardId.id);
            // Easy never uses the player's own replay; it always falls back to the career
            // opponent.
            if (localScore != null && File.Exists(localScore.blobFilePath) && difficulty != QuickplayItem.Difficulty.Easy)
            {
                replay = new OpponentDetails(PublicProfile.GetMe().ToProfile(), localScore.blobFilePath);
                // The difficulty is overridden so the caller knows which fallback was chosen.
                useDifficulty = QuickplayItem.Difficulty.Medium;
            }
            else
            {
                replay = quickplayTrack.careerOpponent.ToOpponentDetails(track);
                useDifficulty = QuickplayItem.Difficulty.Easy;
            }

            Save();
        }
    }

    /// <summary>
    /// Updates the list of all available tracks.
    /// </summary>
    public void refreshCurrentQuickplayTracks()
    {
        Divisions.EnsureExistance();
        if(m_currentQuickPlayTracks == null)
        {
    	   m_currentQuickPlayTracks = new List<QuickplayTrack>();
        }
        else
        {
    		m_currentQuickPlayTracks.Clear();
        }

        Divisions allDivisions = Divisions.instance;
        // Falls back to the last played division when none is current; at least one of the two
        // must be set.
        Division currentDivision = allDivisions.currentDivision ?? allDivisions.lastPlayedDivision;

        // The target size is the current division's track count, even in pro mode where several
        // divisions are added.
        int maxTracks = currentDivision.tracks.Count;

        if (currentDivision.isProDivision)
        {
            foreach (var division in allDivisions.proDivisions)
            {
                for (int i = 0; i < division.tracks.Count; i++)
                {
                    TrackDescriptor track = division.tracks[i];
                    if (division.IsTrackCompleted(track.filename))
                    {
                        m_currentQuickPlayTracks.Add(new QuickplayTrack
                            {
                                track = track,
                                careerOpponent = division.opponents[i]
                            });
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < currentDivision.tracks.Count; i++)
            {
                TrackDescriptor track = currentDivision.tracks[i];
                if (currentDivision.IsTrackCompleted(track.filename))
                {
                    m_currentQuickPlayTracks.Add(new QuickplayTrack
                        {
                            track = track,
                            careerOpponent = currentDivision.opponents[i]
                        });
                }
            }
        }

        int missingTracks = maxTracks - m_currentQuickPlayTracks.Count;

        // Not enough track completions from current division
        if (missingTracks <= 0 || currentDivision.divisionIndex == 0)
        {
            return;
        }

        // Add tracks from the previous division to complete the number of replay downloads
        Division fallbackDivision = allDivisions.divisions[currentDivision.divisionIndex - 1];

        // Takes tracks from the end of the previous division; one at index 0 is never used as a
        // fallback.
        for (int i = 0; i < missingTracks && i < fallbackDivision.tracks.Count; i++)
        {
            int trackIndex = fallbackDivision.tracks.Count - i - 1;
            if (fallbackDivision.divisionIndex == 0)
            {
                break;
            }

            TrackDescriptor track = fallbackDivision.tracks[trackIndex];
            m_currentQuickPlayTracks.Add(new QuickplayTrack
                {
                    track = track,
                    careerOpponent = fallbackDivision.opponents[trackIndex]
                });
        }
    }

    /// <summary>
    /// Gets the time that will be used as reference for the opponent pace.
    /// </summary>
    /// <param name="key">Key identifying which track to get the time for.</param>
    /// <param name="onComplete">Callback invoked when the time has been determined.</param>
    private void GetReferenceTime(Key key, Action<float> onComplete)
    {
        var localScores = TurboNet.instance.GetLocalScores();
        var localScore = localScores.GetScore(key.boardId);

        float time = -1;

        // Use local score as the reference when one is available
        if (localScore != null)
        {
            // A local score takes priority over server and stock times, and the callback runs
            // synchronously.
            time = GetTimeForDifficulty(key.difficulty, RaceTimeUtil.ScoreToTime(localScore.score).Value);
            if (onComplete != null)
            {
                onComplete(time);
            }
            return;
        }

        // Throws if the key's board is not in the current track list.
        var track = currentQuickPlayTracks.Find(t => t.track.boardId.id == key.boardId).track;

        Action UseStockReplayTime = () => GetStockReplayTime(track, stockReplayTime =>
        {
            // The difficulty factor is applied on top of the Hard factor. For example, 100s at 0.9
            // Hard and 1.1 medium gives 99s, then *0.95 gives about 94s.
            time = GetTimeForDifficulty(key.difficulty, GetTimeForDifficulty(QuickplayItem.Difficulty.Hard, stockReplayTime));
            // Opponent is slightly faster than the player's stock replay so a highscore wont't be needed to complete the track
            if (onComplete != null)
            {
                onComplete(time * 0.95f);
            }
        });
           
        // Use the player's leaderboard score when logged in
        if (TurboNet.instance.IsAuthenticated())
        {
            if (authenticatedClient == null)
            {
                authenticatedClient = TurboNet.instance.InstantiateAuthenticatedClient();
            }

            TurboNet.instance.GetScoreAsyncIfNeeded(track.boardId.id, track.name, authenticatedClient, resultScore =>
            {
                // Non-positive or missing leaderboard scores fall back to the stock replay.
                if (resultScore.HasValue && resultScore > 0)
                {
                    time = GetTimeForDifficulty(key.difficulty, RaceTimeUtil.ScoreToTime(resultScore).Value);
                    if (onComplete != null)
                    {
                        onComplete(time);
                    }
                }
                else
                {
                    UseStockReplayTime();
                }
            });
        }
        else
        {
            UseStockReplayTime();
        }
    }

    /// <summary>
    /// Gets leaderboard ids for all available opponents of the specified difficulty.
    /// </summary>
    /// <returns>The available opponent scores.</returns>
    /// <param name="difficulty">Difficulty.</param>
    private List<Key> GetAvailableOpponentKeys(QuickplayItem.Difficulty difficulty)
    {
        return scores.Keys.ToList().FindAll(k => k.difficulty == difficulty);
    }

    /// <summary>
    /// Counts the number of available opponents in the cache for the specified difficulty,
    /// which are possible to select and download.
    /// </summary>
    /// <returns>The available replays.</returns>
    /// <param name="difficulty">Difficulty.</param>
    private int CountAvailableReplays(QuickplayItem.Difficulty difficulty)
    {
        int total = 0;
        foreach (var key in scores.Keys.ToList().FindAll(k => k.difficulty == difficulty))
        {
            total += scores[key].Count;
        }

        return total;
    }

    /// <summary>
    /// Saves the replay to disk and adds an entry in the database.
    /// </summary>
    /// <param name="key">Key identifying the track & difficulty.</param>
    /// <param name="stream">Stream that will be copied to a file.</param>
    /// <param name="score">Output parameter, will have file path and finish time populated in addition to the provided values.</param>
    private void SaveReplay(Key key, Stream stream, ref Score score)
    {
        // Only the header is read here; the position is restored so the full stream is copied to
        // disk.
        var previousPosition = stream.Position;        

        var binaryReader = new BinaryReader(stream);
        var header = Replay.Header.ReadHeader(binaryReader);

        stream.Position = previousPosition;

        if (header == null)
        {
            Debug.LogWarning("QuickplayCache: Not a valid stream");
            return;
        }

        // '|' in the board id is replaced before it is used as part of a file name.
        var replayPathFile = UUID.Generate(key.boardId.Replace('|', '-')) + ".replay";
        var replayPath = Paths.Combine(Paths.QuickplayReplaysPath, replayPathFile);

        using (FileStream fileStream = File.Create(replayPath))
        {
            byte[] buffer = new byte[4096];
            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(stream, fileStream, buffer);
        }

        // The stream is rewound for whoever uses it after the copy.
        stream.Position = previousPosition; // reset zip stream position after write

        if (File.Exists(replayPath))
        {
            score.time = header.finishTime;
            score.path = replayPath;

            List<Score> difficultyScores = new List<Score>();
            if (scores.ContainsKey(key))
            {
                difficultyScores = scores[key];
            }

            difficultyScores.Add(score);
            scores[key] = difficultyScores;

            Save();
        }
    }

    private void Update()
    {
        // In low-resource mode nothing is polled, so requests and downloads stall until it is
        // turned off.
        if (TurboNet.instance.useLowResources)
        {
            return;
        }

        client.Poll();
        downloader.Poll();

        if (authenticatedClient != null)
        {
            authenticatedClient.Poll();
        }
    }
}
