/*
 * Fetches a JSON corrections file with a plain GET, caches it on disk for a day, and turns it into
 * a map from week number to replacement track filename. PremiumTracksPaths asks this map for each
 * week's name once the cache holds an item, so a week with an entry is downloaded and stored under
 * the corrected name instead of the default.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Drasania.Net;
using P31TimeUtil = TimeUtil;

public class PremiumTracksCorrections : FileCached<PremiumTracksCorrections.Corrections> {
    public PremiumTracksCorrections () : base (FileCacheType.JSON, PremiumTracksPaths.GetCorrectionsFilepath (), !DebugSettings.instance.useRawUserFiles, false, PremiumTracksPaths.GetCorrectionsUrl ()) {
        this.method = HTTPRequestHandler.Method.GET;
        this.isTurbonetRequest = false;
        this.staleAfterSeconds = 24f * 60f * 60f; // 24 hours. Have not choosen a stale time yet. Until it matters more just use a day.
        this.retryAfterSeconds = 5f;
    }

    protected override Corrections CreateItemFromDictionary (IDictionary<string, object> responseData, IDictionary<string, object> additionalData) {
        Corrections corrections = new Corrections ();
        corrections.filenames = new Dictionary<int, string> ();
        // The JSON keys are strings, so each is parsed to an int, e.g. "5" becomes week 5.
        Dictionary<string, object> filenames = responseData.GetRequiredValue<Dictionary<string, object>> ("filenames");
        foreach (var kvp in filenames) {
            string weekString = kvp.Key;
            int week = weekString.ToInt ();
            string filename = kvp.Value as string;
            // Entries whose parsed week is not positive, or whose value is not a non-empty string,
            // are dropped; {"0":"a","3":""} yields an empty map.
            if (week > 0 && !string.IsNullOrEmpty (filename)) {
                corrections.filenames.Add (week, filename);
            }
        }
        return corrections;
    }

    public class Corrections : CachedItem<Corrections> {
        public Dictionary<int, string> filenames; // Maps week number to filename.
        public Corrections () { }

        /// <summary>
        /// Returns defaultFilename when no map was built or the week has no entry.
        /// </summary>
        public string GetFilename (int week, string defaultFilename) {
            if (filenames == null) {
                return defaultFilename;
            }
            string ret;
            if (filenames.TryGetValue (week, out ret)) {
                return ret;
            }
            return defaultFilename;
        }

        /// <summary>
        /// Two corrections match only when they have the same number of weeks and every week maps
        /// to the same filename; order does not matter.
        /// </summary>
        public override bool Equals (Corrections other) {
            if (filenames.Count != other.filenames.Count) {
                return false;
            }
            foreach (var kvp in filenames) {
                int week = kvp.Key;
                string filename = kvp.Value;

                string otherFilename = null;
                if (!other.filenames.TryGetValue (week, out otherFilename)) {
                    return false;
                }
                if (filename != otherFilename) {
                    return false;
                }
            }
            return true;
        }
    }
}
