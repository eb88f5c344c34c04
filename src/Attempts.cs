/*
 * Counts, for each leaderboard track, the attempts made locally, how many of those were uploaded,
 * and how many uploaded attempts have been marked as downloaded. Public methods ignore tracks
 * without a leaderboard and reduce the descriptor to a string key. Private helpers treat a missing
 * key as zero. ToDictionary and ApplyDictionary move the three maps to and from a saved form.
 */
using System.Collections.Generic;
using System.Linq;

public class Attempts
{
    /// <summary>
    /// All three maps are keyed by the string from GetTrackKey.
    /// </summary>
    private Dictionary<string, long> attempts = new Dictionary<string, long>();
    private Dictionary<string, long> uploadedAttempts = new Dictionary<string, long>();
    private Dictionary<string, long> downloadedAttempts = new Dictionary<string, long>(); 

    public void IncreaseAttempts(TrackDescriptor trackDesc)
    {
        if (!trackDesc.hasLeaderboard)
            return;
        var trackKey = GetTrackKey(trackDesc);
        IncreaseAttempts(trackKey);
    }

    public void IncreaseUploadedAttempts(TrackDescriptor trackDesc, long by)
    {
        if (!trackDesc.hasLeaderboard)
            return;
        var trackKey = GetTrackKey(trackDesc);
        // Adds to the uploaded count rather than setting it, so 2 uploaded plus a by of 3 becomes
        // 5.
        uploadedAttempts[trackKey] = GetUploaded(trackKey) + by;
    }

    public bool DidDownloadAttempts(TrackDescriptor trackDesc)
    {
        if (!trackDesc.hasLeaderboard)
            return false;
        var trackKey = GetTrackKey(trackDesc);
        long downloaded = 0;
        long uploaded = 0;
        var hasDownloaded = downloadedAttempts.TryGetValue(trackKey, out downloaded);
        uploadedAttempts.TryGetValue(trackKey, out uploaded);

        // Returns true only when the downloaded mark is missing or differs from the uploaded
        // count, then moves the mark to that count; with 5 uploaded and 3 marked, it returns true
        // once and false on the next call.
        if (downloaded == uploaded && hasDownloaded)
            return false;

        downloadedAttempts[trackKey] = uploaded;
        return true;
    }

    public long GetUploadedAttempts(TrackDescriptor trackDesc)
    {
        if (!trackDesc.hasLeaderboard)
            return 0;
        return GetUploaded(GetTrackKey(trackDesc));
    }

    public long GetNotUploadedAttempts(TrackDescriptor trackDesc)
    {
        if (!trackDesc.hasLeaderboard)
            return 0;
        return GetNotUploaded(GetTrackKey(trackDesc));
    }

    public long GetNotDownloadedAttempts(TrackDescriptor trackDesc)
    {
        if (!trackDesc.hasLeaderboard)
            return 0;
        return GetNotDownloaded(GetTrackKey(trackDesc));
    }

    public Dictionary<string, object> ToDictionary()
    {
        // The live maps go into the result, not copies, so later changes show through it.
        return new Dictionary<string, object>
        {
            {"attempts", attempts},
            {"uploadedAttempts", uploadedAttempts},
            {"downloadedAttempts", downloadedAttempts}
        };
    }

    public void ApplyDictionary(MutableDictionary dict)
    {
        if (dict == null)
            return;
        
        // Each map is replaced outright, and a section that is missing or cannot be converted
        // becomes empty.
        attempts = ConvertFromMutableDict(dict, "attempts");
        uploadedAttempts = ConvertFromMutableDict(dict, "uploadedAttempts");
        downloadedAttempts = ConvertFromMutableDict(dict, "downloadedAttempts");
    }

    private Dictionary<string, long> ConvertFromMutableDict(MutableDictionary dict, string key)
    {
        Dictionary<string, long> result = null;
        if (dict.HasKey(key))
        {
            var dickt = (MutableDictionary) dict[key];
            try
            {
                // If any value is rejected by Convert.ToInt64, the whole section is dropped,
                // because the exception is swallowed and result stays null.
                result = dickt.hashtable.ToDictionary(k => k.Key, k => System.Convert.ToInt64(k.Value));
            }
            catch
            {
            }
        }
        return result ?? new Dictionary<string, long>();
    }

    private string GetTrackKey(TrackDescriptor trackDesc)
    {
        // Uses the board id and falls back to the level id only when the board id is null or
        // empty.
        return string.IsNullOrEmpty(trackDesc.boardId.id) ? trackDesc.levelId : trackDesc.boardId.id;
    }

    private long IncreaseAttempts(string trackKey)
    {
        return attempts[trackKey] = GetAttempts(trackKey) + 1;
    }

    private long GetNotUploaded(string trackKey)
    {
        long notUploaded = GetAttempts(trackKey) - GetUploaded(trackKey);
        // Clamped at zero, so 3 attempts with 5 uploaded gives 0, not -2.
        return (notUploaded >= 0) ? notUploaded : 0;
    }

    private long GetNotDownloaded(string trackKey)
    {
        long notDownloaded = GetUploaded(trackKey) - GetDownloaded(trackKey);
        return (notDownloaded >= 0) ? notDownloaded : 0;
    }

    private long GetAttempts(string trackKey)
    {
        return attempts.ContainsKey(trackKey) ? attempts[trackKey] : 0;
    }

    private long GetUploaded(string trackKey)
    {
        return uploadedAttempts.ContainsKey(trackKey) ? uploadedAttempts[trackKey] : 0;
    }

    private long GetDownloaded(string trackKey)
    {
        // With no downloaded entry this falls back to the uploaded count, so GetNotDownloaded
        // reports 0 for such a track.
        return downloadedAttempts.ContainsKey(trackKey) ? downloadedAttempts[trackKey] : GetUploaded(trackKey);
    }
}
