/*
 * Downloads, stores and loads the images for a set of events whose records come from file caches.
 * Each event gets a folder per texture quality; the files named in atlasTextures are packed into
 * one generated atlas image plus a sprite JSON, and the files in standaloneTextures are loaded one
 * by one as textures. Poll drives all of it: it refreshes every cached record, rebuilds events
 * whose record changed, runs one web download at a time and sends one failed download back for
 * another try per retry interval. Three dictionaries share one key per event and must always be
 * changed together. KeepAtlasInNextScene and OnLoadNewScene decide whether an atlas outlives a
 * scene change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Drasania.Net
{
    public class JamEventManager : Pollable
    {
        /// <summary>
        /// One file to fetch: the event it belongs to, its file name, the URL to read and the local
        /// path to write. It has no equality override, so the queues and the per-event lists find
        /// and remove entries by reference.
        /// </summary>
        private class FileDownload
        {
            public string eventId;
            public string name;
            public string url;
            public string path;

            public FileDownload (string eventId, string name, string url, string path)
            {
                this.eventId = eventId;
                this.name = name;
                this.url = url;
                this.path = path;
            }
        }

        /// <summary>
        /// Runtime state kept for one event: its loaded atlas, what to do with that atlas on the
        /// next scene change, the textures already loaded by name, and the downloads still pending
        /// for it.
        /// </summary>
        private class EventData
        {
            /// <summary>
            /// UnitysDefault leaves the atlas to normal scene unloading, DontDestroy asks for it to
            /// survive the next scene load, and Destroy marks an atlas that did survive and must be
            /// destroyed by hand at the following one.
            /// </summary>
            public enum SceneChangeAction
            {
                UnitysDefault,
                DontDestroy,
                Destroy
            }

            public UIAtlas atlas = null;
            public SceneChangeAction atlasSceneChangeAction = SceneChangeAction.UnitysDefault;
            public Dictionary<string,Texture2D> textures = new Dictionary<string,Texture2D> ();
            public List<FileDownload> downloads = new List<FileDownload> ();
        }

        /// <summary>
        /// Keyed by event id, or by currentEventKey while the current event has no known id.
        /// fileCacheListeners and eventDataDict use the same keys, and AddEvent, UpdateEvent and
        /// ClearOldCachedEvents keep all three in step.
        /// </summary>
        private Dictionary<string,CachedJamEvent> cachedEvents = new Dictionary<string,CachedJamEvent> ();
        private Dictionary<string,FileCacheListener> fileCacheListeners = new Dictionary<string, FileCacheListener> ();
        private Dictionary<string,EventData> eventDataDict = new Dictionary<string, EventData> ();
        /// <summary>
        /// Filled by the listener callbacks while Poll refreshes the caches, then drained after
        /// that loop, because UpdateEvent re-keys cachedEvents and the dictionary cannot change
        /// while it is being enumerated.
        /// </summary>
        private List<CachedJamEvent> updatedEvents = new List<CachedJamEvent> ();

        /// <summary>
        /// The head of this queue is the download that www is fetching; UpdateWWW only dequeues it
        /// when that request ends.
        /// </summary>
        private Queue<FileDownload> downloadQueue = new Queue<FileDownload> ();
        /// <summary>
        /// Downloads waiting to be tried again; Poll moves at most one back to downloadQueue per
        /// retry interval.
        /// </summary>
        private Queue<FileDownload> failedDownloadsQueue = new Queue<FileDownload> ();
        private string[] atlasTextures;
        private string[] standaloneTextures;
        /// <summary>
        /// Time of the last retry or retry stamp; DateTime.MinValue is its starting value, and
        /// FinishedFileDownload sets it back to that after each successful download.
        /// </summary>
        private DateTime lastRedownloadTime;

        private const float retryDownloadAfterSeconds = 10f;

        /// <summary>
        /// The current event is registered under currentEventKey at construction; if its cache
        /// already holds an existing record, AddEvent keys it by that record's id instead and
        /// starts downloading its missing files.
        /// </summary>
        public JamEventManager (string[] atlasTextures, string[] standaloneTextures)
        {
            this.atlasTextures = atlasTextures;
            this.standaloneTextures = standaloneTextures;

            cachedCurrentEvent = new CachedJamEvent (cacheDirectory);
            AddEvent (currentEventKey, cachedCurrentEvent);

            lastRedownloadTime = DateTime.MinValue;
        }

        public CachedJamEvent cachedCurrentEvent { get; private set; }

        /// <summary>
        /// True only when the current cache has a record and that record reports that the event
        /// exists.
        /// </summary>
        public bool hasCurrentEvent {
            get {
                JamEvent e = cachedCurrentEvent.Get ();
                return e != null && e.exists;
            }
        }

        /// <summary>
        /// The folder is created on every read, so callers can write into the returned path without
        /// checking it.
        /// </summary>
        private static string cacheDirectory {
            get {
                string cachePath = Path.Combine (Paths.AppTemporaryDataPath, "Events");
                Directory.CreateDirectory (cachePath);
                return cachePath;
            }
        }

        /// <summary>
        /// Folder name is the texture quality text, a dash and the cleaned event id, e.g.
        /// "&lt;quality&gt;-spring" for the id "spring", so files fetched for different qualities
        /// never mix. The folder is created if missing.
        /// </summary>
        private static string GetEventDirectory (string eventId)
        {
            string subCacheName = Platform.GetTextureQualityText () + '-' + Paths.RemoveInvalidCharacters (eventId);
            string path = Path.Combine (cacheDirectory, subCacheName);
            Directory.CreateDirectory (path);
            return path;
        }

        /// <summary>
        /// Joins the two parts with fixed markers, e.g. eventId "a" and name "b" give
        /// "eventIda|nameb".
        /// </summary>
        private static string GetTextureCacheId (string eventId, string name)
        {
            return "eventId" + eventId + "|name" + name;
        }

        /// <summary>
        /// Returns the registered cache for the id, or creates and registers one; a null or empty
        /// id yields null and nothing is registered.
        /// </summary>
        public CachedJamEvent GetEvent (string eventId)
        {
            if (string.IsNullOrEmpty (eventId)) {
                return null;
            }

            CachedJamEvent cachedEvent;
            if (cachedEvents.TryGetValue (eventId, out cachedEvent)) {
                return cachedEvent;
            }

            cachedEvent = new CachedJamEvent (cacheDirectory, eventId);
            AddEvent (eventId, cachedEvent);
            return cachedEvent;
        }

        /// <summary>
        /// True only when the event is registered, has no pending downloads and its atlas is either
        /// loaded or can be loaded now. The GetAtlas call can load the atlas from disk or queue
        /// downloads as a side effect.
        /// </summary>
        public bool IsAllEventDataLoaded (JamEvent evnt)
        {
            if (evnt != null && evnt.exists) {
                EventData eventData = null;
                if (eventDataDict.TryGetValue (evnt.id, out eventData) && eventData.downloads.Count == 0) {
                    return eventData.atlas != null || GetAtlas (evnt) != null;
                }
            }
            return false;
        }

        /// <summary>
        /// Registers one cache under a key in all three dictionaries. Dictionary.Add throws if the
        /// key is already present, so each id may be registered only once.
        /// </summary>
        private void AddEvent (string id, CachedJamEvent cachedEvent)
        {
            // A current event whose record is already cached and exists is stored under its real
            // id, so GetEvent with that id finds this same cache.
            if (id == currentEventKey && cachedEvent.HasItem ()) {
                JamEvent e = cachedEvent.Get ();
                if (e.exists) {
                    id = e.id;
                }
            }

            cachedEvents.Add (id, cachedEvent);
            eventDataDict.Add (id, new EventData ());

            if (cachedEvent.HasItem ()) {
                DownloadMissingFiles (cachedEvent.Get (), false);
            }

            // The listener reacts only to a successful fetch that changed the file; it queues the
            // cache for UpdateEvent rather than acting inside the callback.
            fileCacheListeners.Add (id, new FileCacheListener (
                delegate (FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage) {
                switch (status) {
                    case FileCacheStatus.Retrying:
                        break;
                    case FileCacheStatus.Success:
                        if (fileStatus == FileCacheFileStatus.Updated) {
                            updatedEvents.Add (cachedEvent);
                        }
                        break;
                    default:
                        break;
                }
            }));
        }

        /// <summary>
        /// Drops every registered event except the current one and those whose existing record id
        /// is in exceptEventIds, destroying their atlases. It returns true when at least one event
        /// was removed, and it also destroys any atlases that UpdateEvent left waiting.
        /// </summary>
        public bool ClearOldCachedEvents (string[] exceptEventIds = null)
        {
            List<string> eventsToClear = new List<string>();

            foreach (KeyValuePair<string,CachedJamEvent> kvp in cachedEvents) {
                string key = kvp.Key;
                CachedJamEvent cachedEvent = kvp.Value;

                if (cachedEvent == cachedCurrentEvent) {
                    continue;
                }
                if (exceptEventIds != null) {
                    JamEvent evn = cachedEvent.Get();
                    if (evn != null && evn.exists && exceptEventIds.Contains (evn.id)) {
                        continue;
                    }
                }

                // Keys are collected first and removed in a second loop, because cachedEvents
                // cannot change while it is enumerated. The cache also leaves updatedEvents, since
                // UpdateEvent would look up its removed EventData.
                eventsToClear.Add (key);
                updatedEvents.Remove (cachedEvent);
            }

            bool cleared = false;
            foreach (string eventId in eventsToClear) {
                EventData data = eventDataDict[eventId];
                if (data.atlas != null) {
                    UnityEngine.Object.Destroy (data.atlas.gameObject);
                }
                cachedEvents.Remove (eventId);
                fileCacheListeners.Remove (eventId);
                eventDataDict.Remove (eventId);
                cleared = true;
            }

            DestroyUnusedAtlases();
            return cleared;
        }

        /// <summary>
        /// Resets an event whose record changed: the old atlas waits in atlasesToDestroy, cached
        /// textures and pending downloads are dropped, and the entry is re-keyed if its id changed.
        /// Then the event folder is emptied and every atlas and standalone file is downloaded again
        /// with overwriting.
        /// </summary>
        private void UpdateEvent (CachedJamEvent cachedEvent)
        {
            ++cachedEvent.updateCount;
            JamEvent evnt = cachedEvent.Get ();
            string eventId = evnt != null && evnt.exists ? evnt.id : null;
            string oldEventId = eventId;
            // When the new id is not yet a key, the cache is still stored under its old key (e.g.
            // "current" or a previous id), found by scanning for the same instance.
            bool usePreviousEventId = eventId != null && cachedEvents.ContainsKey (eventId);

            if (!usePreviousEventId) {
                foreach (KeyValuePair<string, CachedJamEvent> kvp in cachedEvents) {
                    if (cachedEvent == kvp.Value) {
                        oldEventId = kvp.Key;
                        break;
                    }
                }
            }

            EventData eventData = eventDataDict[oldEventId];
            if (eventData.atlas != null) {
                atlasesToDestroy.Add (eventData.atlas);
            }

            eventData.atlas = null;
            eventData.textures.Clear ();
            // If the download in flight belongs to this event, the request is abandoned; the
            // filter below also removes it from the queue head, so UpdateWWW starts the next
            // download.
            if (www != null && downloadQueue.Count > 0 && eventData.downloads.Contains (downloadQueue.Peek ())) {
                www = null;
            }
            downloadQueue = new Queue<FileDownload> (downloadQueue.Where (d => !eventData.downloads.Contains (d)));
            failedDownloadsQueue = new Queue<FileDownload> (failedDownloadsQueue.Where (d => !eventData.downloads.Contains (d)));
            eventData.downloads.Clear ();

            // A current event whose record no longer exists stays registered under
            // currentEventKey; any other cache whose record is gone keeps a null id and is removed
            // from all three dictionaries below.
            if (eventId == null && cachedEvent == cachedCurrentEvent) {
                eventId = currentEventKey;
            }

            if (eventId != oldEventId) {
                FileCacheListener l = fileCacheListeners[oldEventId];
                cachedEvents.Remove (oldEventId);
                eventDataDict.Remove (oldEventId);
                fileCacheListeners.Remove (oldEventId);

                if (eventId != null) {
                    cachedEvents.Add (eventId, cachedEvent);
                    eventDataDict.Add (eventId, eventData);
                    fileCacheListeners.Add (eventId, l);
                }
            }

            if (eventId != null) {
                Paths.DeleteFilesInFolder (GetEventDirectory (eventId));
                DownloadFiles (evnt, true, true, true, false);
            }
        }

        /// <summary>
        /// Queues the files this event still lacks on disk. Atlas source files are queued only
        /// while no built atlas exists; standalone files are always checked. With isRetry the
        /// downloads wait in the failed queue instead of starting at once.
        /// </summary>
        public void DownloadMissingFiles (JamEvent evnt, bool isRetry)
        {
            if (evnt == null || !evnt.exists) {
                return;
            }

            EventData eventData = eventDataDict[evnt.id];
            bool hasAtlasFile = HasAtlasFile (evnt);
            DownloadFiles (evnt, !hasAtlasFile, true, false, isRetry);

            // Without an atlas and with nothing pending (downloads for standalone files count
            // too), all atlas sources are already on disk, so the atlas is built right away.
            if (!hasAtlasFile && eventData.downloads.Count == 0) {
                BuildAtlas (evnt);
            }
        }

        /// <summary>
        /// Walks the event's file list and queues each file that appears in atlasTextures or
        /// standaloneTextures and whose group is selected. Unless overwriteExisting is set, a file
        /// already on disk is skipped.
        /// </summary>
        private void DownloadFiles (JamEvent evnt, bool downloadAtlas, bool downloadStandalone, bool overwriteExisting, bool isRetry)
        {
            if (evnt == null || !evnt.exists) {
                return;
            }

            string directory = GetEventDirectory (evnt.id);
            for (int i = 0; i < evnt.files.Count; ++i) {
                string fileName = evnt.files[i];

                bool isAtlasFile = atlasTextures.Contains (fileName);
                bool isStandaloneFile = standaloneTextures.Contains (fileName);

                if (!isAtlasFile && !isStandaloneFile) {
                    continue;
                }
                if (isAtlasFile && !downloadAtlas) {
                    continue;
                }
                if (isStandaloneFile && !downloadStandalone) {
                    continue;
                }
                if (!overwriteExisting) {
                    string filePath = Path.Combine (directory, fileName);
                    if (File.Exists (filePath)) {
                        continue;
                    }
                }

                DownloadFile (evnt, fileName, isRetry);
            }
        }

        /// <summary>
        /// The URL key is the file name plus a dash plus the quality text, e.g.
        /// "bg.png-&lt;quality&gt;"; when the event lists no URL under that key, nothing is queued.
        /// </summary>
        private void DownloadFile (JamEvent evnt, string name, bool isRetry)
        {
            string directory = GetEventDirectory (evnt.id);
            string path = Path.Combine (directory, name);
            string qualityText = Platform.GetTextureQualityText ();

            string url;
            if (evnt.fileUrls.TryGetValue (name + "-" + qualityText, out url)) {
                AddDownload (new FileDownload (evnt.id, name, url, path), isRetry);
            }
        }

        /// <summary>
        /// A file of the same event with the same name already waiting in either queue is not added
        /// twice. Each accepted download is also recorded in the event's pending list, which
        /// FinishedFileDownload and UpdateEvent use.
        /// </summary>
        private void AddDownload (FileDownload download, bool isRetry)
        {
            if (downloadQueue.Any (d => d.eventId == download.eventId && d.name == download.name)) {
                return;
            }
            if (failedDownloadsQueue.Any (d => d.eventId == download.eventId && d.name == download.name)) {
                return;
            }

            EventData eventData = eventDataDict[download.eventId];

            if (isRetry) {
                failedDownloadsQueue.Enqueue (download);
            } else {
                downloadQueue.Enqueue (download);
            }

            eventData.downloads.Add (download);
        }

        /// <summary>
        /// Runs once per update cycle, and the order matters: expire the current event, refresh the
        /// caches, rebuild changed events, advance the web request, then release one retry.
        /// </summary>
        public void Poll ()
        {
            if (cachedCurrentEvent.HasItem ()) {
                JamEvent evnt = cachedCurrentEvent.Get ();
                if (evnt.exists) {
                    // A current event whose end date has passed on server time is marked out of
                    // date, so the refresh below can fetch a newer record.
                    if (evnt.endDate != null) {
                        if (evnt.endDate != null) {
                            DateTime endDate = (DateTime)evnt.endDate;
                            if (TimeUtil.serverTimeIfAvailable > endDate) {
                                cachedCurrentEvent.MarkOutOfDate ();
                            }
                        }
                    }
                }
            }

            foreach (KeyValuePair<string, CachedJamEvent> cachedEventKvp in cachedEvents) {
                CachedJamEvent cachedEvent = cachedEventKvp.Value;
                FileCacheListener l = fileCacheListeners[cachedEventKvp.Key];
                cachedEvent.Refresh (l);
                l.Poll ();
            }

            for (int i = 0; i < updatedEvents.Count; ++i) {
                UpdateEvent (updatedEvents[i]);
            }
            updatedEvents.Clear ();

            UpdateWWW ();

            // Only one failed download is sent back per check, and only when the retry clock
            // permits it; the clock is then restamped, which spaces retries out.
            if (failedDownloadsQueue.Count > 0) {
                if (!TimeUtil.IsUpToDate (DateTime.UtcNow, lastRedownloadTime, retryDownloadAfterSeconds)) {
                    lastRedownloadTime = DateTime.UtcNow;
                    FileDownload download = failedDownloadsQueue.Dequeue ();
                    downloadQueue.Enqueue (download);
                }
            }
        }

        private WWW www;

        /// <summary>
        /// Runs at most one request at a time for the head of downloadQueue. An error moves that
        /// download to the failed queue; completion removes it, resets the retry clock and writes
        /// the file. With no request running, the next queued file is started.
        /// </summary>
        private void UpdateWWW ()
        {
            try {
                if (www != null) {
                    string error = www.error;
                    bool isDone = www.isDone;
                    if (error != null) {
                        Debug.LogWarning (error);
                        FileDownload download = downloadQueue.Dequeue ();
                        failedDownloadsQueue.Enqueue (download);
                        www = null;
                    } else if (isDone) {
                        FileDownload download = downloadQueue.Dequeue ();
                        lastRedownloadTime = DateTime.MinValue;
                        FinishedFileDownload (download);
                        www = null;
                    }
                } else if (downloadQueue.Count > 0) {
                    FileDownload download = downloadQueue.Peek ();
                    www = new WWW (download.url);
                }
            } catch (Exception e) {
                www = null;
                BugReportUtil.SendReport ("JamEventManager_DownloadResource", "Failed to download resource", e, null);
            }
        }

        /// <summary>
        /// Writes the fetched bytes to the download's path and removes it from the event's pending
        /// list. When that was the last pending file and no atlas exists, it tries to build one; if
        /// the build fails, the missing files are queued again as retries.
        /// </summary>
        private void FinishedFileDownload (FileDownload download)
        {
            File.WriteAllBytes (download.path, www.bytes);

            JamEvent evnt = GetEvent (download.eventId).Get ();
            EventData eventData = eventDataDict[download.eventId];
            eventData.downloads.Remove (download);

            if (eventData.downloads.Count == 0 && !HasAtlasFile (evnt) && !BuildAtlas (evnt)) {
                // Stamping the clock only when no retry is waiting makes this fresh batch of
                // retries wait a full interval before its first try.
                if (failedDownloadsQueue.Count == 0) {
                    lastRedownloadTime = DateTime.UtcNow;
                }
                DownloadMissingFiles (evnt, true);
            }
        }

        /// <summary>
        /// An atlas counts as present only when both the image and its JSON file exist.
        /// </summary>
        private bool HasAtlasFile (JamEvent evnt)
        {
            string directory = GetEventDirectory (evnt.id);
            string atlasPath = Path.Combine (directory, atlasFilename);
            string atlasJsonPath = Path.Combine (directory, atlasJsonFilename);
            return File.Exists (atlasPath) && File.Exists (atlasJsonPath);
        }

        private bool HasAllStandaloneTextures (JamEvent evnt)
        {
            string directory = GetEventDirectory (evnt.id);
            for (int i = 0; i < standaloneTextures.Length; ++i) {
                string path = Path.Combine (directory, standaloneTextures[i]);
                if (!File.Exists (path)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Packs every atlas source file listed for the event into one image and writes it with a
        /// JSON sprite list, then deletes the sources. It returns false when any step throws or any
        /// source image fails to decode.
        /// </summary>
        private bool BuildAtlas (JamEvent evnt)
        {
            try {
                int padding = 1;
                // The packed image may be at most the device limit, kept within 1024 to 4096; e.g.
                // a limit of 8192 gives 4096 and a limit of 512 gives 1024.
                int maxSize = Mathf.Clamp (SystemInfo.maxTextureSize, 1024, 4096);
                string eventDirectory = GetEventDirectory (evnt.id);
                string atlasPath = Path.Combine (eventDirectory, atlasFilename);
                string atlasJsonPath = Path.Combine (eventDirectory, atlasJsonFilename);
                // Old outputs are deleted first, so a failed build leaves no atlas and
                // HasAtlasFile reports it missing.
                Paths.DeleteSafely (atlasPath);
                Paths.DeleteSafely (atlasJsonPath);

                List<Texture2D> textures = new List<Texture2D> ();
                MutableDictionary.Array sprites = new MutableDictionary.Array ();
                bool deleted = false;
                for (int i = 0; i < evnt.files.Count; ++i) {
                    string fileName = evnt.files[i];
                    if (atlasTextures.Contains (fileName)) {
                        string path = Paths.Combine (eventDirectory, fileName);
                        Texture2D tex = new Texture2D (1, 1, TextureFormat.ARGB32, false);
                        // Textures and sprite entries are added in the same order, so the
                        // rectangles returned by PackTextures match the sprites by index.
                        if (tex.LoadImage (File.ReadAllBytes (path))) {
                            textures.Add (tex);
                            MutableDictionary sprite = new MutableDictionary ();
                            sprite["name"] = (MutableDictionary.Wrapper_DoNotUseDirectly)fileName;
                            sprites.Add ((MutableDictionary.Wrapper_DoNotUseDirectly)sprite);
                        } else {
                            // A source that fails to decode is deleted so it is downloaded again;
                            // the loop goes on so that every bad file is removed in one pass
                            // before returning false.
                            Debug.LogError ("Failed to load image " + path);
                            Paths.DeleteSafely (path);
                            deleted = true;
                        }
                    }
                }
                if (deleted) {
                    return false;
                }

                Texture2D tempAtlas = new Texture2D (1, 1, TextureFormat.ARGB32, false);
                Rect[] rects = tempAtlas.PackTextures (textures.ToArray (), padding, maxSize, false);

                for (int i = 0, end = rects.Length; i < end; ++i) {
                    MutableDictionary sprite = (MutableDictionary)sprites[i];
                    Rect r = rects[i];

                    sprite["x"] = (MutableDictionary.Wrapper_DoNotUseDirectly)r.x;
                    // PackTextures gives rectangles in 0 to 1 with the origin at the bottom; this
                    // turns y into a top-down offset, e.g. y 0.1 and height 0.2 give 0.7.
                    sprite["y"] = (MutableDictionary.Wrapper_DoNotUseDirectly)(1f - r.y - r.height);
                    sprite["w"] = (MutableDictionary.Wrapper_DoNotUseDirectly)r.width;
                    sprite["h"] = (MutableDictionary.Wrapper_DoNotUseDirectly)r.height;
                }

                File.WriteAllBytes (atlasPath, tempAtlas.EncodeToPNG ());

                MutableDictionary atlas = new MutableDictionary ();
                atlas["sprites"] = (MutableDictionary.Wrapper_DoNotUseDirectly)sprites;
                atlas.SaveToFile (atlasJsonPath);

                // The sources are removed only after both outputs are written; from then on
                // DownloadMissingFiles no longer asks for them because an atlas exists.
                DeleteAtlasSourceImages (evnt);
                return true;
            } catch (Exception e) {
                Debug.LogException (e);
                return false;
            }
        }

        private void DeleteAtlasSourceImages (JamEvent evnt)
        {
            string directory = GetEventDirectory (evnt.id);
            for (int i = 0; i < atlasTextures.Length; ++i) {
                string path = Paths.Combine (directory, atlasTextures[i]);
                Paths.DeleteSafely (path);
            }
        }

        /// <summary>
        /// Loads one image from the event folder. A missing file queues the event's missing files
        /// for immediate download; an image that will not decode is deleted and queued as a delayed
        /// retry. Both cases return null.
        /// </summary>
        private Texture2D BuildTexture (JamEvent evnt, string name)
        {
            string directory = GetEventDirectory (evnt.id);
            string path = Path.Combine (directory, name);
            if (!File.Exists (path)) {
                DownloadMissingFiles (evnt, false);
                return null;
            }

            Texture2D texture = new Texture2D (1, 1, TextureFormat.ARGB32, false);
            try {
                if (!texture.LoadImage (File.ReadAllBytes (path))) {
                    throw new Exception ("Failed to load image " + path);
                }
            } catch (Exception e) {
                Debug.LogException (e);
                Paths.DeleteSafely (path);
                DownloadMissingFiles (evnt, true);
                return null;
            }
            return texture;
        }

        /// <summary>
        /// Loaded textures are kept by name; a null result is not stored, so the next call checks
        /// the disk again.
        /// </summary>
        public Texture2D GetTexture (JamEvent evnt, string name)
        {
            if (evnt == null || !evnt.exists) {
                return null;
            }

            EventData eventData = null;
            if(!eventDataDict.TryGetValue(evnt.id, out eventData)) {
                return null;
            }

            Texture2D texture = null;
            if (eventData.textures.TryGetValue (name, out texture)) {
                return texture;
            }

            texture = BuildTexture (evnt, name);
            if (texture != null) {
                eventData.textures.Add (name, texture);
            }

            return texture;
        }

        public UIAtlas GetCurrentAtlas()
        {
            JamEvent evnt = cachedCurrentEvent.Get();
            return GetAtlas(evnt);
        }

        /// <summary>
        /// Returns the loaded atlas, or builds a UIAtlas from the atlas image and JSON on disk and
        /// keeps it in the event's data. When the files are missing or cannot be read, the missing
        /// files are queued and null is returned.
        /// </summary>
        public UIAtlas GetAtlas (JamEvent e)
        {
            if (e == null || !e.exists) {
                return null;
            }

            EventData eventData = null;
            if(!eventDataDict.TryGetValue(e.id, out eventData)) {
                return null;
            }

            if (eventData.atlas != null) {
                return eventData.atlas;
            }

            string directory = GetEventDirectory (e.id);
            string atlasPath = Path.Combine (directory, atlasFilename);
            string atlasJsonPath = Path.Combine (directory, atlasJsonFilename);

            if (!File.Exists (atlasPath) || !File.Exists (atlasJsonPath)) {
                DownloadMissingFiles (e, false);
                return null;
            }

            try {
                Texture2D texture = new Texture2D (1, 1, TextureFormat.ARGB32, false);
                if(!texture.LoadImage(File.ReadAllBytes(atlasPath))) {
                    throw new Exception("Failed to read atlas " + atlasPath);
                }

                Shader shader = Shader.Find ("Unlit/Transparent Colored");
                Material material = new Material (shader);
                material.mainTexture = texture;

                string atlasName = "EventAtlas-" + e.id;
                GameObject atlasObject = new GameObject (atlasName);
                UIAtlas atlas = atlasObject.AddComponent<UIAtlas> ();
                atlas.spriteMaterial = material;
                
                MutableDictionary json = new MutableDictionary (atlasJsonPath);
                MutableDictionary.Array sprites = (MutableDictionary.Array)json["sprites"];
                List<UISpriteData> spriteList = new List<UISpriteData> ();

                // Stored sprite values are fractions of the atlas size and are turned back into
                // pixels, e.g. x 0.25 on a 2048 wide image gives 512.
                foreach(MutableDictionary sprite in sprites) {
                    UISpriteData spriteData = new UISpriteData ();
                    spriteData.name = (string)sprite["name"];
                    spriteData.x = Convert.ToInt32(sprite["x"].floatValue * texture.width);
                    spriteData.y = Convert.ToInt32(sprite["y"].floatValue * texture.height);
                    spriteData.width = Convert.ToInt32(sprite["w"].floatValue * texture.width);
                    spriteData.height = Convert.ToInt32(sprite["h"].floatValue * texture.height);
                    spriteList.Add (spriteData);
                }

                atlas.spriteList = spriteList;
                atlas.SetTextureQuality ();
                eventData.atlas = atlas;
                return atlas;
            } catch (Exception e2) {
                Debug.LogException (e2);
                // Deleting both atlas files makes DownloadMissingFiles queue the atlas sources
                // again, since they were deleted after the build.
                Paths.DeleteSafely (atlasPath);
                Paths.DeleteSafely (atlasJsonPath);
                DownloadMissingFiles (e, false);
                return null;
            }
        }

        /// <summary>
        /// Only an atlas already loaded is marked; it is kept through exactly one scene change by
        /// OnLoadNewScene.
        /// </summary>
        public void KeepAtlasInNextScene (JamEvent evnt)
        {
            if (evnt == null || !evnt.exists) {
                return;
            }
            
            EventData eventData = null;
            if(!eventDataDict.TryGetValue(evnt.id, out eventData)) {
                return;
            }

            if (eventData.atlas != null) {
                eventData.atlasSceneChangeAction = EventData.SceneChangeAction.DontDestroy;
            }
        }

        /// <summary>
        /// For each existing event: a marked atlas is set to outlive the scene load and becomes
        /// Destroy; an atlas in the Destroy state is destroyed by hand; in every case except the
        /// kept one the reference is dropped. Loaded textures are always forgotten.
        /// </summary>
        public void OnLoadNewScene ()
        {
            DestroyUnusedAtlases ();

            foreach (KeyValuePair<string,CachedJamEvent> kvp in cachedEvents) {
                CachedJamEvent cachedEvent = kvp.Value;
                JamEvent evnt = cachedEvent.Get ();
                if (evnt != null && evnt.exists) {
                    EventData eventData = eventDataDict [evnt.id];
                    if (eventData.atlas != null) {
                        if (eventData.atlasSceneChangeAction == EventData.SceneChangeAction.DontDestroy) {
                            UnityEngine.Object.DontDestroyOnLoad (eventData.atlas.gameObject);
							eventData.atlasSceneChangeAction = EventData.SceneChangeAction.Destroy;
                        } else {
                            if (eventData.atlasSceneChangeAction == EventData.SceneChangeAction.Destroy) {
                                UnityEngine.Object.Destroy (eventData.atlas.gameObject);
                                eventData.atlasSceneChangeAction = EventData.SceneChangeAction.UnitysDefault;
                            }
                            eventData.atlas = null;
                        }
                    }
                    eventData.textures.Clear();
                }
            }
        }

        /// <summary>
        /// Destroys every loaded atlas, whatever its scene change state, and forgets all loaded
        /// textures.
        /// </summary>
        public void DiscardAllTextures ()
        {
            foreach (KeyValuePair<string,CachedJamEvent> kvp in cachedEvents) {
                CachedJamEvent cachedEvent = kvp.Value;
                JamEvent evnt = cachedEvent.Get ();
                if (evnt != null && evnt.exists) {
                    EventData eventData = eventDataDict [evnt.id];
                    if (eventData.atlas != null) {
                        UnityEngine.Object.Destroy (eventData.atlas.gameObject);
                        eventData.atlasSceneChangeAction = EventData.SceneChangeAction.UnitysDefault;
                        eventData.atlas = null;
                    }
                    eventData.textures.Clear();
                }
            }
        }

        /// <summary>
        /// Atlases replaced by UpdateEvent stay alive until this runs, from OnLoadNewScene or
        /// ClearOldCachedEvents.
        /// </summary>
        private void DestroyUnusedAtlases ()
        {
            for (int i = 0; i < atlasesToDestroy.Count; ++i) {
                UnityEngine.Object.Destroy (atlasesToDestroy[i].gameObject);
            }
            atlasesToDestroy.Clear ();
        }

        private List<UIAtlas> atlasesToDestroy = new List<UIAtlas> ();

        private const string currentEventKey = "current";
        private const string atlasFilename = "atlas.png";
		private const string atlasJsonFilename = "atlas.json";
    }
}
