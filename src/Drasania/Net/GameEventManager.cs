/*
 * Downloads, caches on disk and serves the image files of timed game events. Each Poll refreshes
 * the cached event list through a FileCacheListener. When the list changes, OnRefreshFinished
 * drops the old state and UpdateEvent queues every listed file. UpdateWWW then runs one WWW
 * request at a time for the head of downloadQueue and moves failures to failedDownloadsQueue,
 * which Poll feeds back at most one item per call. Once an event has no outstanding downloads, its
 * files are packed into atlas PNG and JSON pairs. GetAtlas and GetTexture load these lazily and
 * keep them in the event's EventData until the next list change.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Drasania.Net { 
    public class GameEventManager : Pollable {
        /// <summary>
        /// One file to fetch: the event category it belongs to, its file name within the event, the
        /// source URL, and the full path it is written to under that category's folder.
        /// </summary>
        private class FileDownload
        {
            public string category;
            public string name;
            public string url;
            public string path;
            
            public FileDownload(string category, string name, string url, string path)
            {
                this.category = category;
                this.name = name;
                this.url = url;
                this.path = path;
            }
        }
        
        public GameEventManager() {
            // The cache and listener are created once here. Poll hands this listener to every
            // Refresh call, and its callback is OnRefreshFinished.
            cachedGameEvents = new CachedGameEvents(cacheDirectory);
            fileCacheListener = new FileCacheListener(new FileCacheListener.OnRefreshFinished(OnRefreshFinished));
            // MinValue is the initial value; a successful download in UpdateWWW resets the
            // timestamp back to it.
            lastRedownloadTime = DateTime.MinValue;
        }
        
        public CachedGameEvents cachedGameEvents { get; private set; }
        
        /// <summary>
        /// Resolves to a GameEvents folder under the app's temporary data path and creates it on
        /// every read, so callers can write into it straight away.
        /// </summary>
        private static string cacheDirectory {
            get {
                string directoryPath = Path.Combine(Paths.AppTemporaryDataPath, "GameEvents");
                Directory.CreateDirectory(directoryPath);
                return directoryPath;
            }
        }
        
        /// <summary>
        /// One subfolder per event category. Like cacheDirectory, it is created on each call, so
        /// the delete path in OnRefreshFinished recreates the folder just before removing it.
        /// </summary>
        private static string GetEventDirectory(string category) {
            string r = Path.Combine(cacheDirectory, category);
            Directory.CreateDirectory(r);
            return r;
        }
        
        private static string GetTextureCacheId(string eventId, string name) {
            return "eventId" + eventId + "|name" + name;
        }
        
        private FileCacheListener fileCacheListener;
        /// <summary>
        /// Set when a failed download is moved back for retry, or when a failed atlas build starts
        /// retries; Poll checks it against retryDownloadAfterSeconds.
        /// </summary>
        private DateTime lastRedownloadTime;
        
        /// <summary>
        /// Retry window, in seconds, passed to TimeUtil.IsUpToDate before another failed download
        /// is moved back into downloadQueue.
        /// </summary>
        private const float retryDownloadAfterSeconds = 10.0f;
        
        /// <summary>
        /// Per-category state for one event. files is the same list object as the event's own files
        /// list. downloads holds this event's tracked FileDownloads, including failed ones waiting
        /// for a retry, and BuildAtlas only runs once it is empty. atlases and textures are lazy
        /// caches filled by GetAtlas and GetTexture.
        /// </summary>
        private class EventData
        {
            public string category;
            public DateTime startDate;
            public DateTime endDate;
            public GameEvent gameEvent;

            public Dictionary<string, UIAtlas> atlases = new Dictionary<string, UIAtlas>();
            public Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
            public List<FileDownload> downloads = new List<FileDownload>();
            public List<string> files = new List<string>();
        }
        
        /// <summary>
        /// Atlas layouts keyed first by event category and then by atlas name. BuildAtlas needs an
        /// entry for the event's category; without one its lookup throws and the build counts as
        /// failed.
        /// </summary>
        private Dictionary<string, Dictionary<string, GameEventAtlasDefinition>> atlasDefinitions = new Dictionary<string, Dictionary<string, GameEventAtlasDefinition>>();
        
        /// <summary>
        /// Registers or replaces a definition. A second one with the same category and name
        /// overwrites the first.
        /// </summary>
        public void AddAtlasDefinition(GameEventAtlasDefinition atlas) {
            if (!atlasDefinitions.ContainsKey(atlas.category)) {
                atlasDefinitions[atlas.category] = new Dictionary<string, GameEventAtlasDefinition>();
            }
            atlasDefinitions[atlas.category][atlas.name] = atlas;
        }
        
        private Dictionary<string, EventData> eventDataDict = new Dictionary<string, EventData>();
        private List<CachedJamEvent> updatedEvents = new List<CachedJamEvent>();
        /// <summary>
        /// Pending downloads in order. The head is the file the current WWW request is fetching,
        /// and it is only dequeued when that request ends.
        /// </summary>
        private Queue<FileDownload> downloadQueue = new Queue<FileDownload>();
        /// <summary>
        /// Downloads waiting for a retry slot. Poll moves them back to downloadQueue one per call.
        /// </summary>
        private Queue<FileDownload> failedDownloadsQueue = new Queue<FileDownload>();
        
        public bool HasEvent(string category) {
            return eventDataDict.ContainsKey(category);
        }
        
        /// <summary>
        /// Both bounds are inclusive, and server time is used when it is available. An unknown
        /// category is never active.
        /// </summary>
        public bool IsEventActive(string category) {
            if (HasEvent(category)) {
                EventData eventData = eventDataDict[category];
                DateTime currentTime = TimeUtil.serverTimeIfAvailable;
                return currentTime >= eventData.startDate && currentTime <= eventData.endDate;
            }
            return false;
        }
        
        /// <summary>
        /// Only a successful refresh whose file was actually updated rebuilds state. Retrying,
        /// unchanged results and every other status leave everything as it is.
        /// </summary>
        private void OnRefreshFinished(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage) {
            switch (status) {
                case FileCacheStatus.Retrying:
                    break;
                case FileCacheStatus.Success:
                    if (fileStatus != FileCacheFileStatus.Updated) {
                        break;
                    }
                    
                    GameEvents gameEvents = cachedGameEvents.Get();

                    foreach (var eventPair in eventDataDict) {
                        // Every event loses its loaded atlases. Events no longer in the new list
                        // also lose their folder on disk. Events still present keep their files,
                        // so those files are not downloaded again.
                        DiscardTextures(eventPair.Value);
                        if (!gameEvents.events.Any(ge => ge.Equals(eventPair.Value.gameEvent))) {
                            string eventDir = GetEventDirectory(eventPair.Value.category);
                            Paths.DeleteFilesInFolder(eventDir);
                            Directory.Delete(eventDir, true);
                        }
                    }
            
                    // All per-event state is rebuilt from the new list, so the in-flight request
                    // and both queues are dropped with it. Otherwise UpdateWWW would dequeue a
                    // head of downloadQueue that no longer matches the running request.
                    eventDataDict.Clear();
                    if (www != null) {
                        www.Dispose();
                    }
                    www = null;
                    downloadQueue.Clear();
                    failedDownloadsQueue.Clear();
            
                    // Each event in the new list gets fresh EventData and queues its files.
                    foreach (var cachedEvent in gameEvents.events) {
                        UpdateEvent(cachedEvent);
                    }
            
                    break;
            }
        }
        
        /// <summary>
        /// Overwrites any entry with the same category, so when two events share a category only
        /// the last one registered remains. Every listed file goes through DownloadFile, which does
        /// not look at the disk; only DownloadMissingFiles skips files that are already present.
        /// </summary>
        private void UpdateEvent(GameEvent evnt) {
            EventData eventData = new EventData {
                category = evnt.category,
                files = evnt.files,
                startDate = evnt.startDate,
                endDate = evnt.endDate,
                gameEvent = evnt
            };

            eventDataDict[evnt.category] = eventData;
            
            foreach (string file in eventData.files) {
                DownloadFile(eventData, evnt, file, false);
            }
        }
        
        /// <summary>
        /// The URL is looked up by file name plus the platform's texture quality text; for example,
        /// file icon.png with quality text q gives the key icon.png-q. A file with no URL for that
        /// key is not queued, and the output path ignores the quality.
        /// </summary>
        private void DownloadFile(EventData eventData, GameEvent evnt, string name, bool isRetry) {
            string outputDirectory = GetEventDirectory(eventData.category);
            string filePath = Path.Combine(outputDirectory, name);
            
            string quality = Platform.GetTextureQualityText();
            
            string key = name + "-" + quality;
            string url;
            if (evnt.fileUrls.TryGetValue(key, out url)) {
                AddDownload(new FileDownload(eventData.category, name, url, filePath), isRetry);
            }
        }
        
        /// <summary>
        /// Re-queues each listed file that is neither on disk nor already tracked in its event's
        /// downloads. It indexes eventDataDict directly, so every category in the cached list must
        /// already have EventData from UpdateEvent, or this throws. With isRetry true, the files
        /// wait in failedDownloadsQueue.
        /// </summary>
        public void DownloadMissingFiles(bool isRetry) {
            var gameEvents = cachedGameEvents.Get();
            
            foreach (GameEvent evnt in gameEvents.events) {
                string outputDirectory = GetEventDirectory(evnt.category);
                EventData eventData = eventDataDict[evnt.category];
                
                foreach (string file in evnt.files) {
                    string filePath = Path.Combine(outputDirectory, file);
                    if (!File.Exists(filePath) && !eventData.downloads.Any(dl => dl.path == filePath)) {
                        DownloadFile(eventData, evnt, file, isRetry);
                    }
                }
            }
        }
        
        /// <summary>
        /// A file is identified by its category and name. If it is already in either queue the call
        /// does nothing, so repeated DownloadMissingFiles calls do not stack duplicates.
        /// </summary>
        private void AddDownload(FileDownload download, bool isRetry) {
            if (downloadQueue.Any(d => d.category == download.category && d.name == download.name)) {
                return; // Already downloading
            }
            
            if (failedDownloadsQueue.Any(d => d.category == download.category && d.name == download.name)) {
                return;
            }
            
            EventData eventData = eventDataDict[download.category];

            if (isRetry) {
                failedDownloadsQueue.Enqueue(download);
            } else {
                downloadQueue.Enqueue(download);                
            }

            // Tracked on the event so FinishedFileDownload can tell when the event's last file has
            // arrived.
            eventData.downloads.Add(download);
        }
        
        private WWW www;
        
        /// <summary>
        /// Must be called repeatedly. Each call refreshes the event list, lets the listener fire
        /// OnRefreshFinished, advances the single download by one step, and then may release one
        /// failed download.
        /// </summary>
        public void Poll() {
            cachedGameEvents.Refresh(fileCacheListener);
            fileCacheListener.Poll();
            updatedEvents.Clear();
            
            UpdateWWW();
            
            // A failed download is released only while TimeUtil.IsUpToDate returns false for
            // lastRedownloadTime and the retry window, and each release restamps the time.
            if (failedDownloadsQueue.Count > 0 && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRedownloadTime, retryDownloadAfterSeconds)) {
                lastRedownloadTime = DateTime.UtcNow;
                FileDownload download = failedDownloadsQueue.Dequeue();
                downloadQueue.Enqueue(download);
            }
        }
        
        /// <summary>
        /// Advances at most one step per call. It either starts a request for the head of
        /// downloadQueue, or dequeues that head once the running request errors or completes. The
        /// error is checked before isDone, so a finished request that has an error counts as
        /// failed.
        /// </summary>
        private void UpdateWWW() {
            try {
                if (www != null) {
                    string error = www.error;
                    bool isSuccess = www.isDone;
                    
                    if (error != null) {
                        // Report error
                        Debug.LogWarning(error);
                        // Failed to download
                        FileDownload failedDownload = downloadQueue.Dequeue();
                        failedDownloadsQueue.Enqueue(failedDownload);
                        www = null;
                    } else if (isSuccess) {
                        // Successful download
                        FileDownload singleDownload = downloadQueue.Dequeue();
                        lastRedownloadTime = DateTime.MinValue;
                        FinishedFileDownload(singleDownload);
                        www = null;
                    }
                } else if(downloadQueue.Count > 0) {
                    www = new WWW(downloadQueue.Peek().url);
                }
            } catch (Exception e) {
                // If the exception came from starting a request, the head stays queued and the
                // next call tries it again. If it came from FinishedFileDownload, that download
                // has already been dequeued.
                www = null;
                BugReportUtil.SendReport("GameEventManager_DownloadResource", "Failed to download resource", e, null);
            }
        }
        
        /// <summary>
        /// Writes the bytes, then removes the download from its event. When that was the event's
        /// last tracked file, the atlases are built. If the build fails and the failed queue is
        /// empty, the timestamp is set to now and every missing file is re-queued as a retry.
        /// </summary>
        private void FinishedFileDownload(FileDownload download) {
            File.WriteAllBytes(download.path, www.bytes);
            
            EventData eventData = eventDataDict[download.category];
            eventData.downloads.Remove(download);
            
            if (eventData.downloads.Count == 0 && !BuildAtlas(eventData)) {
                if (failedDownloadsQueue.Count == 0) {
                    lastRedownloadTime = DateTime.UtcNow;
                }
                DownloadMissingFiles(true);
            }
            
        }
        
        /// <summary>
        /// For each atlas definition of the event's category, this deletes the old PNG and JSON,
        /// loads every event file named among the definition's sprites, packs them into one
        /// texture, and writes that texture along with the sprite rectangles. It returns false on
        /// an exception or an unreadable image; atlases written before the failing one stay on
        /// disk.
        /// </summary>
        private bool BuildAtlas(EventData eventData) {
            try {
                // The packing limit is the device's maximum held between 1024 and 4096; for
                // example, a device limit of 16384 packs into at most 4096.
                int maxTextureSize = Mathf.Clamp(SystemInfo.maxTextureSize, 1024, 4096);
            
                string outputDirectory = GetEventDirectory(eventData.category);
                Dictionary<string, GameEventAtlasDefinition> atlasDefs = atlasDefinitions[eventData.category];
                foreach (KeyValuePair<string, GameEventAtlasDefinition> pair in atlasDefs) {
                    string textureFilePath = Paths.Combine(new string[] { outputDirectory, pair.Key + ".png" });
                    string metadataFilePath = Paths.Combine(new string[] { outputDirectory, pair.Key + ".json" });
                    Paths.DeleteSafely(textureFilePath);
                    Paths.DeleteSafely(metadataFilePath);
                
                    List<Texture2D> textures = new List<Texture2D>();
                    MutableDictionary.Array metadataArray = new MutableDictionary.Array();
                
                    bool atlasLoaded = false;
                    
                    // A texture and its metadata entry are appended together, and only on a
                    // successful load, so index i of both lists refers to the same file; the
                    // rectangle loop below depends on this.
                    for (int i = 0; i < eventData.files.Count; i++) {
                        string fileName = eventData.files[i];
                        if (pair.Value.spriteNames.Contains(fileName)) {
                            string filePath = Paths.Combine(new string[] { outputDirectory, fileName });
                            Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                        
                            if (texture.LoadImage(File.ReadAllBytes(filePath))) {
                                textures.Add(texture);
                            
                                MutableDictionary mutableDictionary = new MutableDictionary();
                                mutableDictionary["name"] = fileName;
                                metadataArray.Add(mutableDictionary);
                            } else {
                                Debug.LogError("Failed to load image " + filePath);
                                // The unreadable file is deleted and the flag is set, so this
                                // atlas is abandoned. Because the file is now missing, the
                                // DownloadMissingFiles call that follows a false return fetches it
                                // again.
                                Paths.DeleteSafely(filePath);
                                atlasLoaded = true;
                            }
                        }
                    }
                
                    if (atlasLoaded) {
                        return false;
                    }
                
                    Texture2D texture2D = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                    // Padding is one pixel. The returned rectangles are in 0 to 1 texture units,
                    // one per input texture, in the same order.
                    Rect[] rectArray = texture2D.PackTextures(textures.ToArray(), 1, maxTextureSize, false);
                
                    for (int i = 0; i < rectArray.Length; i++) {
                        MutableDictionary mutableDictionary = (MutableDictionary)metadataArray[i];
                        Rect rect = rectArray[i];
                        mutableDictionary["x"] = rect.x;
                        // Packed rectangles measure y from the bottom, so y is flipped to measure
                        // from the top; for example, a sprite at y 0 with height 0.25 is stored
                        // with y 0.75.
                        mutableDictionary["y"] = 1.0f - rect.y - rect.height;
                        mutableDictionary["w"] = rect.width;
                        mutableDictionary["h"] = rect.height;
                    }
                
                    File.WriteAllBytes(textureFilePath, texture2D.EncodeToPNG());
                
                    MutableDictionary atlasMetadata = new MutableDictionary();
                    atlasMetadata["sprites"] = metadataArray;
                    atlasMetadata.SaveToFile(metadataFilePath);
                }
                return true;
            } catch (Exception e) {
                Debug.LogException(e);
                return false;
            }
        }
        
        /// <summary>
        /// Loads a single event file as a texture. A missing file triggers a normal re-queue, while
        /// an unreadable one is deleted and re-queued as a retry; both cases return null.
        /// </summary>
        private Texture2D BuildTexture(string category, string name) {
            string outputDirectory = GetEventDirectory(category);
            string filePath = Path.Combine(outputDirectory, name);
            if (!File.Exists(filePath)) {
                // Don't delete here, file cache will delete if necessary
                DownloadMissingFiles(false);
                return null;
            }
            
            Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            try {
                if (!texture.LoadImage(File.ReadAllBytes(filePath))) {
                    throw new Exception("Failed to load image " + filePath);
                }
            } catch (Exception e) {
                Debug.LogException(e);
                Paths.DeleteSafely(filePath);
                DownloadMissingFiles(true);
                return null;
            }
            return texture;
        }

        /// <summary>
        /// Returns the cached texture, or builds and caches it. Null means the category is unknown
        /// or the file is not usable yet, so the caller can ask again after later Polls; failed
        /// builds are not cached.
        /// </summary>
        public Texture2D GetTexture(string category, string name) {
            EventData eventData = null;
            if (!eventDataDict.TryGetValue(category, out eventData)) {
                return null;
            }
            
            Texture2D texture = null;
            if (eventData.textures.TryGetValue(name, out texture)) {
                return texture;
            }
            
            if ((texture = BuildTexture(category, name)) != null) {
                eventData.textures.Add(name, texture);
            }
            
            return texture;
        }
        
        /// <summary>
        /// Loads a built atlas pair lazily and caches the resulting UIAtlas per event. Its
        /// GameObject survives scene loads and is destroyed only by DiscardTextures on the next
        /// list change.
        /// </summary>
        public UIAtlas GetAtlas(string category, string atlasName) {
            EventData eventData = null;
            if (!eventDataDict.TryGetValue(category, out eventData)) {
                return null;
            }
            
            if (eventData.atlases.ContainsKey(atlasName)) {
                return eventData.atlases[atlasName];
            }
            
            string outputDirectory = GetEventDirectory(eventData.category);
            string textureFilePath = Path.Combine(outputDirectory, atlasName + ".png");
            string metadataFilePath = Path.Combine(outputDirectory, atlasName + ".json");
            
            if (!File.Exists(textureFilePath) || !File.Exists(metadataFilePath)) {
                // Don't delete here, file cache will delete if necessary
                DownloadMissingFiles(false);
                return null;
            }
            
            try {
                Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                if (!texture.LoadImage(File.ReadAllBytes(textureFilePath))) {
                    throw new Exception("Failed to read atlas " + textureFilePath);
                }
                
                Shader shader = Shader.Find("Unlit/Transparent Colored");
                Material material = new Material(shader);
                material.mainTexture = texture;
                
                string gameObjectName = "EventAtlas-" + category + "-" + atlasName;
                GameObject gameObject = new GameObject(gameObjectName);
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
                
                UIAtlas atlas = gameObject.AddComponent<UIAtlas>();
                atlas.spriteMaterial = material;
                
                MutableDictionary metadata = new MutableDictionary(metadataFilePath);
                MutableDictionary.Array spriteArray = (MutableDictionary.Array)metadata["sprites"];
                List<UISpriteData> spriteList = new List<UISpriteData>();
                foreach(MutableDictionary spriteMetadata in spriteArray) {
                    UISpriteData data = new UISpriteData();
                    
                    data.name = (string)spriteMetadata["name"];
                    // Metadata holds 0 to 1 fractions, which are scaled to pixels of the loaded
                    // texture; for example, x 0.25 on a 2048-wide atlas becomes 512, rounded by
                    // Convert.ToInt32.
                    data.x = System.Convert.ToInt32(spriteMetadata["x"].floatValue * texture.width);
                    data.y = System.Convert.ToInt32(spriteMetadata["y"].floatValue * texture.height);
                    data.width = System.Convert.ToInt32(spriteMetadata["w"].floatValue * texture.width);
                    data.height = System.Convert.ToInt32(spriteMetadata["h"].floatValue * texture.height);
                    spriteList.Add(data);
                }
                atlas.spriteList = spriteList;
                
                atlas.SetTextureQuality();
                eventData.atlases.Add(atlasName, atlas);
                return atlas;
            } catch(Exception e) {
                Debug.LogException(e);
                // A pair that fails to load is deleted, so the next call does not read it again.
                Paths.DeleteSafely(textureFilePath);
                Paths.DeleteSafely(metadataFilePath);
                DownloadMissingFiles(false);
                return null;
            }
        }
        
        /// <summary>
        /// Atlas GameObjects are destroyed, while loaded textures are only dropped from the cache.
        /// </summary>
        private void DiscardTextures(EventData eventData) {
            foreach (var pair in eventData.atlases) {
                UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
            eventData.textures.Clear();
            eventData.atlases.Clear();
        }
    }
}
