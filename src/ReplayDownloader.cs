/*
 * Fetches zipped replay blobs for leaderboard entries, unpacks each into an in-memory stream and
 * starts a race against those ghosts. When a download is missing or unusable, it falls back to
 * cached or local replays. Each request goes through the network client held in the client field,
 * which advances only while Poll is called; clearing that field on completion or cancel stops it
 * being polled. Single-opponent downloads end in PlayAgainstLocalFile when no stream is obtained.
 * Multi-opponent downloads collect one dictionary entry per opponent and then call
 * StartMultiReplayRace. Failures and fallbacks either show a translated alert or, when that alert
 * is disabled, call the callbacks directly.
 */
using UnityEngine;
using Drasania.Net;
using System.Collections.Generic;
using System;
using System.IO;

public class ReplayDownloader : Pollable
{
    /// <summary>
    /// Pairs an opponent's profile with the score listed on the board; LoadCachedReplay compares
    /// that score with a cached replay's header to decide whether the cache still matches the
    /// entry.
    /// </summary>
    public class OpponentScore
    {
        public Profile profile { get; private set; }
        public long score { get; private set; }
        public OpponentScore(Profile profile, long score)
        {
            this.profile = profile;
            this.score = score;
        }
    }

    /// <summary>
    /// Client whose requests are pumped by Poll. It is set per download and cleared when a download
    /// finishes or its popup is cancelled; while it is null Poll does nothing.
    /// </summary>
    Client client;

    /// <summary>
    /// Each flag gates one alert text below; when a flag is false its property returns null, and
    /// Failure and SuccessWithErrors then skip the popup and call the callbacks straight away.
    /// </summary>
    public bool isAlertWatchReplayFailedEnabled = true;
    public bool isAlertPlayAgainstMyselfEnabled = true;
    public bool isAlertPlayWithoutOpponentEnabled = true;
    public bool isAlertCantPlayWithoutOpponentEnabled = true;

    string alertWatchReplayFailed
    {
        get
        {
            return isAlertWatchReplayFailedEnabled
                ? Language.GetTranslatedText("ALERT_REPLAYDOWNLOADER_WATCHREPLAYFAILED")
                : null;
        }
    }

    string alertPlayAgainstMyself
    {
        get
        {
            return isAlertPlayAgainstMyselfEnabled
                ? Language.GetTranslatedText("ALERT_REPLAYDOWNLOADER_PLAYAGAINSTMYSELF")
                : null;
        }
    }

    string alertPlayWithoutOpponent
    {
        get
        {
            return isAlertPlayWithoutOpponentEnabled
                ? Language.GetTranslatedText("ALERT_REPLAYDOWNLOADER_PLAYWITHOUTOPPONENT")
                : null;
        }
    }

    string alertCantPlayWithoutOpponent
    {
        get
        {
            return isAlertCantPlayWithoutOpponentEnabled
                ? Language.GetTranslatedText("ALERT_REPLAYDOWNLOADER_CANTPLAYWITHOUTOPPONENT")
                : null;
        }
    }

    /// <summary>
    /// Turns every alert off, so fallback races start without a Yes/No prompt and failures call
    /// onFail at once.
    /// </summary>
    public void DisableFailureAlerts()
    {
        isAlertWatchReplayFailedEnabled = false;
        isAlertPlayAgainstMyselfEnabled = false;
        isAlertPlayWithoutOpponentEnabled = false;
        isAlertCantPlayWithoutOpponentEnabled = false;
    }

    /// <summary>
    /// Downloads one replay blob and hands the unpacked stream to onSuccess, or a message to
    /// onFailure. Unlike the other download methods it keeps an existing client instead of creating
    /// a new one, and it never reads or writes the replay cache.
    /// </summary>
    public void DownloadReplay(
        string boardId, 
        string userId, 
        Action<Stream> onSuccess, 
        Action<string> onFailure)
    {
        client = client ?? MonoSingleton<TurboNet>.instance.InstantiateClient();

        Debug.Log("Requesting blob for: " + userId +" on board: " + boardId);
        client.GetHighscoreBlob(boardId, userId, (bytes) =>
        {
            Debug.Log("Download replay was successful");

            MemoryStream replayStream = null;
            try 
            {
                // A body whose first byte decodes to '{' is taken as a JSON error reply rather
                // than a zipped replay; it is logged and leaves replayStream null, which reaches
                // onFailure below. An empty array makes this call throw, and the catch reports
                // that as a failure.
                string firstByte = System.Text.Encoding.UTF8.GetString(bytes, 0, 1);
                if (firstByte == "{")
                {
                    Debug.LogWarning("Invalid downloaded replay:\n" + System.Text.Encoding.UTF8.GetString(bytes));
                }
                else
                {
                    // This byte-backed stream is only needed while unpacking; ReadReplayFromStream
                    // returns a separate stream, so disposing this one leaves the result usable.
                    using (var memoryStream = new MemoryStream(bytes))
                        replayStream = ReadReplayFromStream(memoryStream);
                }
            } 
            catch (System.Exception ex) 
            {
                Debug.LogError(ex);
                // Returning here keeps the null check below from calling onFailure a second time;
                // GC.Collect is skipped on this path.
                onFailure(ex.Message);
                return;
            }
            
            if (replayStream != null)
            {
                onSuccess(replayStream);
            }
            else
            {
                onFailure("Unable to load downloaded replay");
            }

            GC.Collect();
        },
        (errorMessage) =>
        {
            Debug.LogWarning("Replay download failed due to: " + errorMessage);
            onFailure(errorMessage);
        });
    }

    /// <summary>
    /// Starts one race against several ghosts. Each opponent is served from LoadCachedReplay when
    /// possible and is downloaded otherwise. Every outcome (cached, downloaded, bad blob or network
    /// error) adds one entry keyed by userId, with null marking a failure. Whichever outcome brings
    /// the count to opponents.Count starts the race, so when every replay is cached the race starts
    /// synchronously inside the loop.
    /// </summary>
    public void DownloadAndPlayReplays(GameSystem.GameMode gameMode, TrackDescriptor track, string boardId, List<OpponentScore> opponents, GameSystemSettings settings, bool fallbackOnLocalScore, Action onSuccess = null, Action onFailure = null, bool showActivityPopup = true)
    {
        if (showActivityPopup)
        {
            ActivityPopup.Show(
                settings.isWatchingReplay ? Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGREPLAYS") : Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGOPPONENTS"),
                () =>
                {
                    // Cancelling only clears client, so Poll stops pumping these downloads.
                    client = null;
                });
        }

        // A new client replaces any previous one on each call, so a download started earlier is no
        // longer polled.
        client = MonoSingleton<TurboNet>.instance.InstantiateClient();

        // Keyed by userId. A null value marks an opponent whose replay could not be obtained; it
        // still counts toward completion, so one failure does not stall the others.
        var streams = new Dictionary<string, MemoryStream>();
        foreach (var opponent in opponents)
        {
            var profile = opponent.profile;

            var cachedStream = LoadCachedReplay(gameMode, boardId, profile.userId, opponent.score);
            if (cachedStream != null)
            {
                streams[profile.userId] = cachedStream;

                // All streams are ready, start the game.
                if (streams.Count >= opponents.Count)
                {
                    StartMultiReplayRace(gameMode, track, boardId, settings, opponents, streams, fallbackOnLocalScore, onSuccess, onFailure, showActivityPopup);
                }
            }
            else
            {
                client.GetHighscoreBlob(
                    boardId,
                    profile.userId,
                    (bytes) =>
                    {
                        try
                        {
                            string firstByte = System.Text.Encoding.UTF8.GetString(bytes, 0, 1);
                            if (firstByte == "{")
                            {
                                Debug.LogWarning("Invalid downloaded replay:\n" + System.Text.Encoding.UTF8.GetString(bytes));
                            }
                            else
                            {
                                MemoryStream replayStream = null;
                                using (var memoryStream = new MemoryStream(bytes))
                                    replayStream = ReadReplayFromStream(memoryStream);

                                // Cache replay blob
                                if (replayStream != null)
                                {
                                    // Only blobs that unpack successfully are written to the
                                    // per-user cache path that LoadCachedReplay checks next time;
                                    // the raw zipped bytes are stored, not the unpacked stream.
                                    var path = Paths.GetCachedReplayPath(gameMode, boardId, profile.userId);
                                    System.IO.File.WriteAllBytes(path, bytes);
                                }

                                streams[profile.userId] = replayStream;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Debug.LogError(ex);
                        }
                    
                        // Guarantees an entry when the body was a JSON error or unpacking threw,
                        // so the completion count below still advances.
                        if (!streams.ContainsKey(profile.userId))
                            streams[profile.userId] = null;

                        // All streams are ready, start the game.
                        if (streams.Count >= opponents.Count)
                        {
                            GC.Collect();
                            StartMultiReplayRace(gameMode, track, boardId, settings, opponents, streams, fallbackOnLocalScore, onSuccess, onFailure, showActivityPopup);
                        }
                    },
                    (errorMessage) =>
                    {
                        // A network error also records null, so the remaining opponents can still
                        // complete the count.
                        streams[profile.userId] = null;

                        // All streams are ready, start the game.
                        if (streams.Count >= opponents.Count)
                        {
                            GC.Collect();
                            StartMultiReplayRace(gameMode, track, boardId, settings, opponents, streams, fallbackOnLocalScore, onSuccess, onFailure, showActivityPopup);
                        }
                    });
            }
        }
    }

    /// <summary>
    /// Returns an unpacked replay from disk, or null. For the signed-in player or the
    /// not_logged_in_player id, it prefers the blob of the local best score on this board.
    /// Otherwise, or when there is no such score, it uses the per-user cache path. Exceptions are
    /// logged and give null.
    /// </summary>
    MemoryStream LoadCachedReplay(GameSystem.GameMode gameMode, string boardId, string userId, long score)
    {
        // Play against myself, ignoring userId and simply use the last played scoreboard
        string replayFilePath = string.Empty;
        if (userId == "not_logged_in_player" || userId == PublicProfile.GetMe().userId)
        {
            var localScore = MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(boardId);
            if (localScore != null)
            {
                replayFilePath = localScore.blobFilePath;
            }
        }

        if (string.IsNullOrEmpty(replayFilePath))
        {
            replayFilePath = Paths.GetCachedReplayPath(gameMode, boardId, userId);
        }

        if (!string.IsNullOrEmpty(replayFilePath) && File.Exists(replayFilePath))
        {
            try
            {
                byte[] fileBytes = File.ReadAllBytes(replayFilePath);
                MemoryStream replayStream = null;
                using (var memoryStream = new MemoryStream(fileBytes))
                    replayStream = ReadReplayFromStream(memoryStream);

                // Check for the cached file if it is outdated.
                var reader = new BinaryReader(replayStream);
                // The header rejects a stale cache. When the board score is valid and the cached
                // primary score is greater, null is returned so the caller downloads instead. For
                // example, a cached primaryScore of 61000 against a board score of 60000 is
                // rejected, while 59000 is accepted. A blob that fails to unpack leaves
                // replayStream null, the BinaryReader constructor throws, and the catch turns that
                // into null.
                var header = Replay.Header.ReadHeader(reader);
                if (header == null || (RaceTimeUtil.IsValid(score) && header.primaryScore > score))
                {
                    reader.Close();
                    return null;
                }

                // Rewinds past the header just read, so the consumer starts at the beginning of
                // the replay.
                replayStream.Seek(0, SeekOrigin.Begin);

                return replayStream;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError(ex);
            }
        }

        return null;
    }

    /// <summary>
    /// Runs once every opponent has an entry. Opponents whose stream is null are dropped. With at
    /// least one stream left the race starts against those ghosts; otherwise it falls back to the
    /// local score or fails.
    /// </summary>
    void StartMultiReplayRace(GameSystem.GameMode gameMode, TrackDescriptor track, string boardId, GameSystemSettings settings, List<OpponentScore> opponents, Dictionary<string, MemoryStream> streams, bool fallbackOnLocalScore, Action onSuccess, Action onFailure, bool showActivityPopup)
    {
        // Clearing client ends polling for this batch of downloads.
        client = null;
        if (showActivityPopup)
        {
            ActivityPopup.Hide();
        }

        var opponentDetails = new List<OpponentDetails>();
        foreach (var opponent in opponents)
        {
            var profile = opponent.profile;
            var stream = streams[profile.userId];
            if (stream == null)
                continue;
            opponentDetails.Add(new OpponentDetails(profile, stream));
        }

        if (opponentDetails.Count == 0)
        {
            if (fallbackOnLocalScore)
            {
                var profile = PublicProfile.GetMe().ToProfile();
                string cacheFilepath = null;
                // Only the Jam modes get a cached-replay path; other modes pass null, so
                // PlayAgainstLocalFile goes straight to its local-score branches. No cancel
                // callback is passed, so declining the prompt calls nothing.
                if (gameMode == GameSystem.GameMode.Jam || gameMode == GameSystem.GameMode.GumblerJam)
                    cacheFilepath = Drasania.Net.JamManager.GetCachedReplayPath(boardId, profile.userId);
                PlayAgainstLocalFile(gameMode, track, boardId, profile, settings, fallbackOnLocalScore, cacheFilepath, onSuccess, null, onFailure);
            }
            else
            {
                Failure(alertCantPlayWithoutOpponent, onFailure);
            }
        }
        else
        {
            if (onSuccess != null)
                onSuccess();
            GameSystem.StartLevel(gameMode, track, settings, opponentDetails.ToArray());
        }
    }

    /// <summary>
    /// Plays against a single ghost. The blob is downloaded, optionally written to cacheFilepath,
    /// and unpacked. Any outcome without a usable stream (an error body, a bad blob or a network
    /// error) continues in PlayAgainstLocalFile with the same callbacks.
    /// </summary>
    public void DownloadAndPlayReplay(TrackDescriptor track, string boardId, Profile profile, GameSystemSettings settings, GameSystem.GameMode gameMode, 
        bool fallbackOnLocalScore = false, string cacheFilepath = null, Action onSuccess = null, Action onCancel = null, Action onFail = null, bool showActivityPopup = true)
    {
        var me = MonoSingleton<TurboNet>.instance.user;
        // Marked before any download so the watch fallback in PlayAgainstLocalFile can rely on it;
        // a null signed-in user never counts as self.
        settings.isPlayingAgainstMyself = me != null && me.userId == profile.userId;

        // In case we are playing in Gumbler Jam Mode against an anonymous ghost, the ghost will have a null userId
        if (string.IsNullOrEmpty(profile.userId))
        {
            Debug.Log("Download replay got null opponent. Trying to play against my own best time instead.");
            settings.isPlayingAgainstMyself = true;
            PlayAgainstLocalFile(gameMode, track, boardId, profile, settings, fallbackOnLocalScore, null, onSuccess, onCancel, onFail);
            return;
        }

        if (showActivityPopup)
        {
            ActivityPopup.Show(
                settings.isWatchingReplay ? Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGREPLAY") : Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGOPPONENT"),
                () =>
                {
                    // Cancelling stops this client being polled and then reports the cancel to the
                    // caller.
                    client = null;
                    if (onCancel != null)
                        onCancel();
                });
        }

        client = MonoSingleton<TurboNet>.instance.InstantiateClient();
        client.GetHighscoreBlob(
            boardId, 
            profile.userId, 
            (bytes) =>
            { 
                Debug.Log("Download replay was successful");
                // Stops polling and closes the popup before any alert or level start below.
                client = null;
                if (showActivityPopup)
                {
                    ActivityPopup.Hide();
                }

                MemoryStream replayStream = null;
                bool missingBlob = false;
                
                try 
                {
                    bool isError = System.Text.Encoding.UTF8.GetString(bytes,0 , 1) == "{";
                
                    if (isError)
                    {
                        var content = System.Text.Encoding.UTF8.GetString(bytes);
                        Debug.LogWarning("Invalid downloaded replay:\n" + content);
                        try
                        {
                            var json = JSON.DeserializeString(content);
                            // The error reply may carry a missingBlob flag. When it is true the
                            // local-score fallback is enabled even if the caller did not ask for
                            // it; a parse failure leaves it false.
                            missingBlob = json.GetValue("missingBlob", false);
                        }
                        catch {}
                    }
                    else
                    {
                        try
                        {
                            // Creates the folder and writes the raw bytes through an atomic
                            // writer. A failed write is only logged and does not stop the replay
                            // from being unpacked and played.
                            if (cacheFilepath != null)
                            {
                                var folder = Path.GetDirectoryName(cacheFilepath);
                                Directory.CreateDirectory(folder);
                                using (var atomicWriter = AtomicFileWriter.Open(cacheFilepath))
                                    atomicWriter.Write(bytes, 0, bytes.Length);
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex);
                        }

                        using (var memoryStream = new MemoryStream(bytes))
                            replayStream = ReadReplayFromStream(memoryStream);
                    }
                } 
                catch (Exception ex) 
                {
                    Debug.LogError(ex);
                }

                GC.Collect();

                if (replayStream == null)
                {
                    // A reported missing blob turns the local-score fallback on for this call.
                    PlayAgainstLocalFile(gameMode, track, boardId, profile, settings, fallbackOnLocalScore || missingBlob, cacheFilepath, onSuccess, onCancel, onFail);
                }
                else
                {
                    if (onSuccess != null)
                        onSuccess();
                    GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails[] { new OpponentDetails(profile, replayStream) });
                }
            }, 
            (errorMessage) =>
            { 
                Debug.Log("Replay download failed due to: " + errorMessage);
                client = null;
                if (showActivityPopup)
                {
                    ActivityPopup.Hide();
                }
                // A network error uses only the caller's fallback flag, since no missingBlob reply
                // was read.
                PlayAgainstLocalFile(gameMode, track, boardId, profile, settings, fallbackOnLocalScore, cacheFilepath, onSuccess, onCancel, onFail);
            });
     }

    /// <summary>
    /// Final stage of every fallback. A readable replay at cacheFilepath starts the race against
    /// profile. Otherwise, when watching, only a self race with fallback enabled may show the local
    /// best score; if not, the watch-failed alert appears. When racing with fallback enabled, the
    /// player is offered the local best score as a ghost, or a race with no opponent when no local
    /// blob exists, each behind a Yes/No prompt. Without fallback, the can't-play alert leads to
    /// onFail.
    /// </summary>
    public void PlayAgainstLocalFile(
        GameSystem.GameMode gameMode, 
        TrackDescriptor track, 
        string boardId, 
        Profile profile, 
        GameSystemSettings settings, 
        bool fallbackOnLocalScore, 
        string cacheFilepath, 
        Action onSuccess, 
        Action onCancel, 
        Action onFail)
    {
        MemoryStream replayStream = null;
        if (cacheFilepath != null)
        {
            // Falback on the cached file
            try 
            {
                // Read errors are logged and treated like a missing file.
                replayStream = ReadReplayFromFile(cacheFilepath);
            } 
            catch (Exception ex) 
            {
                Debug.LogException(ex);
            }
        }

        if (replayStream == null)
        {
            if (settings.isWatchingReplay)
            {
                // Desperate fallback attempt: Watch my own time instead of watching a traffic death
                if (settings.isPlayingAgainstMyself && fallbackOnLocalScore)
                {
                    var localScore = MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(boardId);
                    if (localScore != null && localScore.blobFilePath != null && File.Exists(localScore.blobFilePath))
                    {
                        if (onSuccess != null)
                            onSuccess();
                        // The local score is passed as a file path instead of a stream, under the
                        // player's own profile rather than the requested one.
                        GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails[] { new OpponentDetails(PublicProfile.GetMe().ToProfile(), localScore.blobFilePath) });
                        return;
                    }
                }

                // Fail trying to watch a race on a track that isn't on my device...
                Failure(alertWatchReplayFailed, onFail);
            }
            else
            {
                if (fallbackOnLocalScore)
                {
                    var localScore = MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(boardId);
                    if (localScore != null && localScore.blobFilePath != null && File.Exists(localScore.blobFilePath))
                    {
                        // Forces a self race, since the ghost is now the player's own local score.
                        settings.isPlayingAgainstMyself = true;
                        SuccessWithErrors(alertPlayAgainstMyself, onSuccess, onCancel, 
                            () => {
                                GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails[] { new OpponentDetails(PublicProfile.GetMe().ToProfile(), localScore.blobFilePath) });
                            });
                        return;
                    }

                    SuccessWithErrors(alertPlayWithoutOpponent, onSuccess, onCancel,
                        () => {
                            // An empty array starts the level with no ghost.
                            GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails[0]);
                        } );
                    return;
                }
                else
                {
                    Failure(alertCantPlayWithoutOpponent, onFail);
                    return;
                }
            }
        }
        else
        {
            if (onSuccess != null)
                onSuccess();
            GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails[]{ new OpponentDetails(profile, replayStream) });
        }
    }

    /// <summary>
    /// With no text it starts at once. Otherwise it shows a Yes/No alert: Yes runs onSuccess and
    /// then startLevel, and any other action runs only onCancel.
    /// </summary>
    void SuccessWithErrors(string errorText, Action onSuccess, Action onCancel, Action startLevel)
    {
        if (string.IsNullOrEmpty(errorText))
        {
            if (onSuccess != null)
                onSuccess();
            startLevel();
        }
        else
        {
            Alert.Show(
                errorText,
                Alert.Type.YesNo,
                (MessagePopup popup, string action) =>
                {
                    if (action == "Yes")
                    {
                        if (onSuccess != null)
                            onSuccess();
                        startLevel();
                        return;
                    }
                    else
                    {
                        if (onCancel != null)
                            onCancel();
                        return;
                    }
                });
        }
    }

    /// <summary>
    /// Calls onFail directly when the text is null or empty; otherwise it calls onFail after the OK
    /// alert's callback fires.
    /// </summary>
    void Failure(string errorText, Action onFail)
    {
        if (string.IsNullOrEmpty(errorText))
        {
            if (onFail != null)
                onFail();
        }
        else
        {
            Alert.Show(
            errorText,
            Alert.Type.Ok,
            (MessagePopup popup, string action) =>
                {
                    if (onFail != null)
                        onFail();
                    return;
                });
        }
    }

    /// <summary>
    /// Returns null for a missing file or an unreadable blob. Errors opening the file are not
    /// caught here; PlayAgainstLocalFile catches them. The returned stream does not depend on the
    /// file, which is closed on return.
    /// </summary>
    public static MemoryStream ReadReplayFromFile(string filepath)
    {
        if (!File.Exists(filepath))
        {
            return null;
        }
        using (var filestream = File.OpenRead(filepath))
        {
            var memoryStream = ReadReplayFromStream(filestream);
            if (memoryStream == null)
            {
                Debug.LogWarning("Failed to read replay " + filepath + ".");
            }
            return memoryStream;
        }
    }

    /// <summary>
    /// Unpacks the archive entry named blob into a new memory stream positioned at 0. It returns
    /// null when the entry's reported size is not positive or unpacking fails. The input must be
    /// seekable, because it is rewound between the size lookup and the unpack.
    /// </summary>
    static MemoryStream ReadReplayFromStream(Stream inStream)
    {
        int unpackedSize = (int)ZipUtil.GetFileSize("blob", inStream, true);
        if (unpackedSize <= 0)
        {
            Debug.LogWarning("Invalid replay blob size " + unpackedSize + ".");
            return null;
        }

        // open a new stream with the same size as the blob file to avoid memory allocations
        MemoryStream outStream = new MemoryStream(unpackedSize);

        // Rewinds so unpacking starts at the beginning of the archive, wherever the size lookup
        // left the position.
        inStream.Seek(0, SeekOrigin.Begin);
        if (!ZipUtil.UnpackFile("blob", inStream, outStream, false))
        {
            Debug.LogWarning("Failed to unpack replay blob.");
            outStream.Close();
            return null;
        }

        outStream.Position = 0;
        return outStream;
    }

    /// <summary>
    /// Owners must call this regularly for downloads to progress; it pumps only the current client.
    /// </summary>
    public void Poll()
    {
        if (client != null)
        {
            client.Poll();
        }
    }

    /// <summary>
    /// Calls compile only when TURBO_DEBUG is defined. It writes the raw bytes to the desktop as a
    /// .replay file named from the profile name and board id with invalid characters removed,
    /// overwriting any existing file.
    /// </summary>
    [System.Diagnostics.Conditional("TURBO_DEBUG")]
    void DebugSaveReplay(string boardId, Profile profile, byte[] bytes)
    {
        string folderPath = System.Environment.GetFolderPath (Environment.SpecialFolder.Desktop);
        string fileName = Paths.RemoveInvalidCharacters(profile.name + "-" + boardId) + ".replay";
        string path = Path.Combine(folderPath, fileName);
        using (FileStream file = new FileStream(path, FileMode.Create, System.IO.FileAccess.Write))
        {
            file.Write(bytes, 0, bytes.Length);
        }
    }

}
