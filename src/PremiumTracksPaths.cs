/*
 * Builds every local path and remote URL for premium tracks: the progress file under
 * Documents/Progress, and the corrections, descriptor and track files under a PremiumTracks folder
 * in temporary data. Each track starts from a default name per week, which the loaded corrections
 * can replace; that one name then yields the .json and .track URLs and the local descriptor and
 * track files.
 */
using System.IO;

public static class PremiumTracksPaths {
    public static string premiumTracksDirectory {
        get {
            string directory = Path.Combine (Paths.AppTemporaryDataPath, "PremiumTracks");
            // CreateDirectory does nothing if the folder exists, so each read of this property can
            // safely ensure it.
            Directory.CreateDirectory (directory);
            return directory;
        }
    }

    public static string GetProgressFilepath () {
        string directory = Path.Combine (Paths.DocumentsPath, "Progress");
        Directory.CreateDirectory (directory);
        // The raw-files debug setting switches the extension to .json; otherwise .ms is used.
        string extension = DebugSettings.instance.useRawUserFiles ? ".json" : ".ms";
        return Path.Combine (directory, "premium-tracks" + extension);
    }

    public static string GetCorrectionsUrl () {
        return TrackDownloader.urlBase + "/premium-tracks/corrections.json";
    }

    public static string GetCorrectionsFilepath () {
        string filename = "corrections";
        string extension = DebugSettings.instance.useRawUserFiles ? ".json" : ".ms";
        return Path.Combine (premiumTracksDirectory, filename + extension);
    }

    public static string GetTrackFilename (int week, PremiumTracksCorrections corrections) {
        // D5 zero-pads to five digits, e.g. week 7 gives "track-00007"; larger weeks just get more
        // digits.
        string filename = string.Format ("track-{0:D5}", week);
        // Before the corrections cache holds an item the default name is used, so a week's paths
        // can change once corrections arrive.
        if (corrections.HasItem ()) {
            filename = corrections.Get ().GetFilename (week, filename);
        }
        return filename;
    }

    public static string GetTrackBaseUrl (int week, PremiumTracksCorrections corrections) {
        return TrackDownloader.urlBase + "/premium-tracks/" + GetTrackFilename (week, corrections);
    }

    public static string GetTrackDescriptorUrl (int week, PremiumTracksCorrections corrections) {
        return GetTrackBaseUrl (week, corrections) + ".json";
    }

    public static string GetTrackDescriptorFilepath (int week, PremiumTracksCorrections corrections) {
        string filename = GetTrackFilename (week, corrections);
        string extension = DebugSettings.instance.useRawUserFiles ? ".json" : ".ms";
        return Path.Combine (premiumTracksDirectory, filename + extension);
    }

    public static string GetTrackUrl (int week, PremiumTracksCorrections corrections) {
        return GetTrackBaseUrl (week, corrections) + ".track";
    }

    public static string GetTrackFilepath (int week, PremiumTracksCorrections corrections) {
        string filename = GetTrackFilename (week, corrections);
        return GetTrackFilepath (filename);
    }

    /// <summary>
    /// Used directly when the filename is already known, skipping the week lookup.
    /// </summary>
    public static string GetTrackFilepath (string filename) {
        return Path.Combine (premiumTracksDirectory, filename + ".track");
    }
}
