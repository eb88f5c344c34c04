using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Drasania.Net;
using P31TimeUtil = TimeUtil;
using Random = System.Random;

/// <summary>
/// Downloads premium tracks (tracks requiring premium subscription).
/// </summary>
public class PremiumTracksManager : Synchronizable {
    // unlockedWeeks contains the week number, where 0 is all weeks before the first bonus track, and 1 is the first. bonus track.
    public List<int> unlockedWeeks;
    // The index of a week in unlockedWeeks that should be downloaded next. Has a negative number
    int weekIndexToDownload = -1;
    /// <summary>
    /// Compared in Poll with the current count, so weeks unlocked after this point start a new
    /// download scan.
    /// </summary>
    int numUnlockedWeeksAtDownloadStart;
    // Just used to see if time has passed to a new day/week. In which case we should start a new download.
    int currentWeekAtDownloadStart;
    // True if the download being performed was started manually, or automatically because there was a new day/week and all downloads were complete.
    bool isDownloading;

    PremiumTracksCorrections corrections;
    FileCacheListener correctionsListener;

    Client client; // Downloads track descriptor, which is returned as a getson object.
    TrackDownloader trackDownloader;

    const float pauseSecondsBetweenDownloads = 0f;
    const float retrySeconds = 5f;
    const float secondsBetweenDownloadMissingTracks = 1f * 24f * 60f * 60f; // If all tracks are downloaded, we don't need to constantly poll for new tracks. 24 hours is fine.
    float secondsToNextDownload; // Counts down when not downloading, to the next download.

    private PremiumTracksManager () {
        corrections = new PremiumTracksCorrections ();
        // Runs only when the fetched corrections differ from the cached ones, since filenames may
        // have moved.
        correctionsListener = new FileCacheListener (delegate (FileCacheFileStatus fileStatus, FileCacheStatus status, string error) {
            if (fileStatus != FileCacheFileStatus.Updated) { return; } // Don't redownload if the value is stale but did not change.
            DownloadMissingTracks ();
        }
        );

        // Register for sync before loading so the saved progress comes from the same instance that
        // the synchronizer sees.
        Synchronizer.instance.AddSynchronizeable (this);
        Load ();
    }

    public bool saveFileExists { get; private set; }
    public int lastSeenBonusTrackWeek { get; private set; }

    /// <summary>
    /// Number of unlocked weeks at or before the current week; this relies on unlockedWeeks being
    /// sorted ascending.
    /// </summary>
    public int numAvailableWeeks {
        get {
            // Linear search since the list will be small and probably has fewer elements from the end of the list.
            int currentWeek = Premium.currentBonusTrackWeek;
            int i = unlockedWeeks.Count - 1;
            // Skips weeks that are unlocked but still in the future.
            while (i >= 0 && unlockedWeeks [i] > currentWeek) {
                i--;
            }
            return i + 1;
        }
    }

    #region Implementation
    static PremiumTracksManager m_instance;

    public static PremiumTracksManager instance {
        get {
            if (m_instance == null) {
                m_instance = new PremiumTracksManager ();
            }
            return m_instance;
        }
    }

    public static void EnsureExistance () {
        if (m_instance == null) {
            m_instance = instance;
        }
    }
    #endregion

    #region Unlocking tracks
    public bool UnlockWeeksFromPremiumSubscription () {
        bool didUnlockWeeks = false;
        // A subscription period from start to end unlocks every bonus week it touches, even
        // partly.
        Wallet.instance.ForEachSubscriptionPeriod (Premium.subscriptionId, delegate (DateTime start, DateTime end) {
            int week1 = Premium.DateToBonusTrackWeek (start);
            int week2 = Premium.DateToBonusTrackWeek (end);
            if (UnlockWeeks (week1, week2)) {
                didUnlockWeeks = true;
            }
        }
        );
        // Saves only when something changed; Save also marks the data for upload.
        if (didUnlockWeeks) {
            Save ();
        }
        return didUnlockWeeks;
    }

    bool UnlockWeeks (int firstWeek, int lastWeek) {
        bool didUnlockWeek = false;
        // Week 0 (the time before the first bonus track) is never stored; the end is clamped so
        // the range is never empty.
        firstWeek = Mathf.Max (firstWeek, 1); // 0 is zero weeks
        lastWeek = Mathf.Max (firstWeek, lastWeek);
        for (int week = firstWeek; week <= lastWeek; week++) {
            // BinarySearch needs unlockedWeeks sorted, and inserting at ~index keeps the list
            // sorted with no duplicates.
            int index = unlockedWeeks.BinarySearch (week);
            if (index < 0) {
                unlockedWeeks.Insert (~index, week);
                didUnlockWeek = true;
            }
        }
        return didUnlockWeek;
    }
    #endregion

    #region Downloading

    public void DownloadCorrections () {
        corrections.MarkOutOfDate ();
    }

    public void DownloadMissingTracks () {
        // What week is it now?
        int currentWeek = Premium.currentBonusTrackWeek;
        numUnlockedWeeksAtDownloadStart = unlockedWeeks.Count;
        currentWeekAtDownloadStart = currentWeek;
        // Week 0 means there is no bonus track yet, so this retries after retrySeconds.
        if (currentWeek == 0) {
            // Can't download anything at all since there is no valid bonus track yet. Try again later. Wait just a tad.
            secondsToNextDownload = retrySeconds;
            return;
        }

        // Linear search since the list will be small. When we start downloading from the end of the smallest week number backwards, it is more likely to terminate partway.
        int index = unlockedWeeks.Count - 1;
        while (index >= 0 && unlockedWeeks [index] > currentWeek) {
            index--;
        }

        // This is the highest index whose week is not in the future; Poll works down from here
        // toward index 0. A value of -1 means nothing to fetch, so the next check waits a day.
        this.weekIndexToDownload = index;
        if (weekIndexToDownload < 0) {
            secondsToNextDownload = secondsBetweenDownloadMissingTracks;
        } else {
            secondsToNextDownload = pauseSecondsBetweenDownloads;
        }
    }

    public bool HasDownloadedTrack (int week) {
        string filePath1 = PremiumTracksPaths.GetTrackFilepath (week, corrections);
        string filePath2 = PremiumTracksPaths.GetTrackDescriptorFilepath (week, corrections);
        return (File.Exists (filePath1) && File.Exists (filePath2));
    }

    public TrackDescriptor LoadTrackDescriptor (int week) {
        string filePath = PremiumTracksPaths.GetTrackDescriptorFilepath (week, corrections);
        if (!File.Exists (filePath)) {
            return null;
        }
        Dictionary<string, object> dict = ZipUtil.LoadJSONEncrypted (filePath);
        TrackDescriptor trackDescriptor = new TrackDescriptor ();
        trackDescriptor.isPremiumTrack = true;
        trackDescriptor.filename = PremiumTracksPaths.GetTrackFilename (week, corrections);
        trackDescriptor.name = dict.GetRequiredValue<string> ("name");
        trackDescriptor.laps = (int)dict.GetRequiredValue<long> ("laps");
        trackDescriptor.environment = dict.GetRequiredValue<string> ("environment");
        // When boardId is missing, the filename is used. The "premium-" prefix keeps these board
        // ids separate.
        string boardId = dict.GetValue<string> ("boardId", null); // "y004" for track 5. Old tracks won't have the value so use the filename in that case.
        trackDescriptor.environment = Environments.GetExistingEnvironment (trackDescriptor.environment);
        if (string.IsNullOrEmpty (boardId)) {
            boardId = trackDescriptor.filename;
        }
        boardId = "premium-" + boardId;
        trackDescriptor.boardId = new BoardId (boardId);
        return trackDescriptor;
    }
    public void DeleteTrackDescriptor (int week) {
        string filePath = PremiumTracksPaths.GetTrackDescriptorFilepath (week, corrections);
        Paths.DeleteSafely (filePath);
    }


    public void DownloadTrack (int week, Action onSuccess = null, Action<string> onFailure = null) {
        isDownloading = true;
        string trackFilepath = PremiumTracksPaths.GetTrackFilepath (week, corrections);
        string descriptorFile = PremiumTracksPaths.GetTrackDescriptorFilepath (week, corrections);
        // Old files are deleted first, so a half-finished download never passes
        // HasDownloadedTrack, which needs both files.
        Paths.DeleteSafely (trackFilepath);
        Paths.DeleteSafely (descriptorFile);

        string trackUrl = PremiumTracksPaths.GetTrackUrl (week, corrections);
        string descriptorUrl = PremiumTracksPaths.GetTrackDescriptorUrl (week, corrections);

        DownloadProgress progress = new DownloadProgress ();
        progress.onSuccess = onSuccess;
        progress.onFailure = onFailure;

        // The descriptor and the track download at the same time; each finishing calls
        // FinishedDownload, and the shared progress object decides when both are done.
        client = TurboNet.instance.InstantiateClient ();
        client.isTurbonetRequest = false; // The server won't know how to respond to a turbonet request for the track descriptor.
        client.SendRequest (descriptorUrl, HTTPRequestHandler.Method.GET, null, delegate (IDictionary<string, object> data, bool success, ResponseStatus status) {
            string error = string.Empty;
            try {
                if (success) {
                    progress.didDownloadTrackDescriptor = true;
                    // The response is copied when it is not already a Dictionary, because
                    // SaveJSONEncrypted takes a Dictionary.
                    Dictionary<string, object> descriptor = data as Dictionary<string, object> ?? new Dictionary<string, object> (data);
                    ZipUtil.SaveJSONEncrypted (descriptor, descriptorFile);
                } else {
                    error = data.GetValue<string> ("error", string.Empty);
                }
            } catch (Exception e) {
                Debug.LogException (e);
                error = e.Message ?? e.ToString ();
                // A failure while saving counts as a failed download, which triggers a retry.
                success = false;
            }
            FinishedDownload (progress, success, error);
        });

        trackDownloader = new TrackDownloader ();

        trackDownloader.DownloadTrack (trackUrl, trackFilepath, false,
            delegate { progress.didDownloadTrack = true; FinishedDownload (progress, true); }, // Success
            delegate (string error) { FinishedDownload (progress, false, error); } // Fail
        );
    }

    void FinishedDownload (DownloadProgress progress, bool success, string error = null) {
        if (success) {
            // Success needs both halves, so the first success to arrive does nothing.
            if (progress.didDownloadTrack && progress.didDownloadTrackDescriptor) {
                StopDownloadTrack ();
                // Wait and then go to the next week
                secondsToNextDownload = 0f;
                if (progress.onSuccess != null) {
                    progress.onSuccess ();
                }
            }
        } else {
            // One failed half stops the whole download, and the other half's result is then
            // ignored because client and trackDownloader are cleared.
            StopDownloadTrack ();
            // Wait. Try again.
            secondsToNextDownload = retrySeconds;
            if (progress.onFailure != null) {
                progress.onFailure (error);
            }
        }
    }

    public void StopDownloadTrack () {
        client = null;
        trackDownloader = null;
        isDownloading = false;
        // Don't StopDownloadCorrections because we need to be notified when it changes (say a track goes unavailable), so we can redownload the corrections.
    }

    class DownloadProgress {
        public bool didDownloadTrack;
        public bool didDownloadTrackDescriptor;
        public Action onSuccess;
        public Action<string> onFailure;
    }

    public void Poll () {
        if (client != null) {
            client.Poll ();
        }
        if (trackDownloader != null) {
            trackDownloader.Poll ();
        }

        // If we detect a new bonus track week, remember it.
        int newBonusTrackWeek = Premium.currentBonusTrackWeek;
        if (newBonusTrackWeek != lastSeenBonusTrackWeek) {
            lastSeenBonusTrackWeek = newBonusTrackWeek;
            Save ();
        }

        if (unlockedWeeks.Count == 0) {
            return; // Nothing we need to start a download or track for.
        }

        // Corrections are polled only once some week is unlocked, since before that there is
        // nothing to download.
        corrections.Refresh (correctionsListener);
        corrections.Poll ();
        correctionsListener.Poll ();

        // We need to download more
        bool newUnlockedWeeksWhileDownloading = unlockedWeeks.Count != numUnlockedWeeksAtDownloadStart && !this.isDownloading;
        bool weekChangedWhileDownloading = currentWeekAtDownloadStart != Premium.currentBonusTrackWeek && !this.isDownloading;
        if (newUnlockedWeeksWhileDownloading || weekChangedWhileDownloading) {
            DownloadMissingTracks ();
        } else if (weekIndexToDownload < 0) {
            // All tracks exist. We are waiting to Poll for more
            secondsToNextDownload -= Time.unscaledDeltaTime;
            if (secondsToNextDownload <= 0f) {
                secondsToNextDownload = 0f;
                DownloadMissingTracks ();
            }
        } else if (!isDownloading) {
            secondsToNextDownload -= Time.unscaledDeltaTime;
            if (secondsToNextDownload <= 0f) {
                secondsToNextDownload = 0f;

                // Clamped in case unlockedWeeks shrank, for example after Wipe, since the index
                // was picked.
                weekIndexToDownload = Mathf.Min (weekIndexToDownload, unlockedWeeks.Count - 1);
                var week = unlockedWeeks [weekIndexToDownload];
                if (HasDownloadedTrack (week)) {
                    // At the lowest index every earlier week is present, so the week after the
                    // current one is tried. It may be published ahead of time, but only if the
                    // current week is unlocked.
                    if (weekIndexToDownload == 0) {
                        // Try the next week
                        if (HasUnlockedWeek (Premium.currentBonusTrackWeek)) {
                            int nextWeek = Premium.currentBonusTrackWeek + 1;
                            if (HasDownloadedTrack (nextWeek)) {
                                // We have all tracks. Wait a day to try to download more.
                                weekIndexToDownload = -1;
                                secondsToNextDownload = secondsBetweenDownloadMissingTracks;
                            } else {
                                DownloadTrack (nextWeek, null, null);
                            }
                        }
                    } else {
                        // This week is already present, so the next lower week is checked on the
                        // next poll with no wait.
                        --weekIndexToDownload;

                    }
                } else {
                    DownloadTrack (week, null, null);
                }
            }
        }
    }
    #endregion

    public bool HasUnlockedWeek (int week) {
        for (int i = unlockedWeeks.Count - 1; i >= 0; i--) {
            if (unlockedWeeks [i] == week) {
                return true;
            }
        }
        return false;
    }

    #region Serialization

    public Dictionary<string, object> AsDictionary () {
        return new Dictionary<string, object> {
            { "unlockedWeeks", unlockedWeeks },
            { "lastSeenBonusTrackWeek", lastSeenBonusTrackWeek },
            { "needsUpload", needsUpload },
        };
    }

    public void FromDictionary (Dictionary<string, object> dict) {
        // JSON numbers come back as boxed numbers, so Convert.ToInt32 is used. The list is sorted
        // afterwards so BinarySearch in UnlockWeeks works.
        List<object> unlockedWeeksValues = dict.GetRequiredValue<List<object>> ("unlockedWeeks");
        lastSeenBonusTrackWeek = (int)dict.GetValue<long> ("lastSeenBonusTrackWeek", 0);
        needsUpload = dict.GetValue<bool> ("needsUpload", false);

        unlockedWeeks = new List<int> (unlockedWeeksValues.Count);
        for (int i = 0; i < unlockedWeeksValues.Count; i++) {
            object value = unlockedWeeksValues [i];
            unlockedWeeks.Add (Convert.ToInt32 (value));
        }
        unlockedWeeks.Sort ();
    }

    void Load () {
        string filePath = PremiumTracksPaths.GetProgressFilepath ();
        if (ZipUtil.FileExists (filePath)) {
            saveFileExists = true;
            try {
                Dictionary<string, object> dict = ZipUtil.LoadJSONEncrypted (filePath);
                FromDictionary (dict);
                didLoadFail = false;
            } catch (Exception e) {
                Debug.LogException (e);
                didLoadFail = true;
            }
        }
        // The list is never null after loading, even when the file is missing or corrupt.
        if (unlockedWeeks == null) {
            unlockedWeeks = new List<int> ();
        }
    }

    public void Save (bool upload = true) {
        // Local saves made with upload false keep any earlier upload flag rather than clearing it.
        if (upload)
            needsUpload = true;

        try {
            string filePath = PremiumTracksPaths.GetProgressFilepath ();
            Dictionary<string, object> dict = AsDictionary ();
            ZipUtil.SaveJSONEncrypted (dict, filePath);
        } catch (Exception e) {
            Debug.LogException (e);
        }
        saveFileExists = true;
    }

    public void Wipe () {
        string filePath = PremiumTracksPaths.GetProgressFilepath ();
        Paths.DeleteSafely (filePath);

        // Immediate effect while waiting for download, which may take some time.
        unlockedWeeks.Clear ();
    }
    #endregion

    #region Synchronizeable interface
    public string identifier { get { return "premium-tracks"; } }
    public bool isPublic { get { return false; } }
    public bool needsUpload { get; set; }
    public bool didLoadFail { get; set; }
    #endregion Synchronizeable interface
}
