using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prime31;
using UnityEngine;
using Drasania.Net;

/// <summary>
/// Polled each frame; owns the in-memory avatar cache, the retry queue for failed downloads and the
/// listeners waiting on results.
/// </summary>
public class AvatarManager : Pollable
{
    private static readonly TimeSpan timeLimitOnStorageCacheSinceLastAccess = TimeSpan.FromMinutes(5);   // how long to keep avatar texture in storage cache since last access
    private static readonly TimeSpan timeLimitTilNextDownload = TimeSpan.FromHours(2);                  // how often should we re-download avatar
    private static readonly TimeSpan intervalBetweenDownloadAttempts = TimeSpan.FromSeconds(8);         // when using retry queue, time between download attempts
    private static readonly int maxCachedAvatars = 50;                                                  // max number of avatars in storage

    public bool isRetryEnabled = true;                  // keep retrying avatars that have failed to download
    public bool isRetrying { get { return redownloadQueue.Count > 0; } }    // true if avatar download queue has at least one item
    private DateTime lastRedownload = DateTime.UtcNow;  // last time item was downloaded from retry queue
    private Queue<AvatarDownload> redownloadQueue = new Queue<AvatarDownload>();    // network retry queue
    private HashSet<string> redownloadUserIds = new HashSet<string>();              // userids are added here to make sure no user is added more than once to redownload queue
    private AvatarDownload currentRedownload = null;    // top item from redownload queue that is in the middle of downloading

    /// <summary>
    /// Static, so the cache and its recency list outlive any single manager; cache and cacheKeys
    /// must always hold the same user ids.
    /// </summary>
    private static Dictionary<string, AvatarDownload> cache = new Dictionary<string, AvatarDownload>(); // key: userId, value: avatar texture
    /// <summary>
    /// Recency list for the cache: first node is the most recently requested user, last node is
    /// evicted first.
    /// </summary>
    private static LinkedList<string> cacheKeys = new LinkedList<string>();

    // cached avatar for storing and comparing against default avatar texture
    private class CachedAvatar
    {
        public Texture2D avatar { get; private set; }
        public Config.TextureQuality quality { get; private set; }

        public CachedAvatar(string path)
        {
            avatar = GameResources.LoadTexture(path);
            quality = Config.instance.textureQuality;
        }
    }

    private static CachedAvatar m_cachedDefaultAvatar;
    public static Texture2D defaultAvatar
    {
        get
        {
            // Reloads when quality changed, so callers get the texture matching the current
            // setting rather than a stale resolution.
            if (m_cachedDefaultAvatar == null || Config.instance.textureQuality != m_cachedDefaultAvatar.quality)
            {
                m_cachedDefaultAvatar = new CachedAvatar("Profile/default_avatar");
            }
            return m_cachedDefaultAvatar.avatar;
        }
    }

    private static CachedAvatar m_cachedDefaultAvatarAce;
    public static Texture2D defaultAvatarAce
    {
        get
        {
            if (m_cachedDefaultAvatarAce == null || Config.instance.textureQuality != m_cachedDefaultAvatarAce.quality)
            {
                m_cachedDefaultAvatarAce = new CachedAvatar("Profile/default_avatar_ace");
            }
            return m_cachedDefaultAvatarAce.avatar;
        }
    }

    private static CachedAvatar m_cachedDefaultAvatarSteve;
    public static Texture2D defaultAvatarSteve
    {
        get
        {
            if (m_cachedDefaultAvatarSteve == null || Config.instance.textureQuality != m_cachedDefaultAvatarSteve.quality)
            {
                m_cachedDefaultAvatarSteve = new CachedAvatar("Profile/default_avatar_steve");
            }
            return m_cachedDefaultAvatarSteve.avatar;
        }
    }

    // true if there are listeners and every avatar listener is waiting for a download in progress
    public bool isDownloading
    {
        get
        {
            if (listeners.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < listeners.Count; i++)
            {
                var avatar = listeners[i].avatar;
                if (avatar == null)
                {
                    continue;
                }
                if (avatar.state != AvatarDownload.State.Downloading)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public struct Size
    {
        public int width;
        public int height;

        public Size(int w, int h)
        {
            width = w;
            height = h;
        }
    }

    /// <summary>
    /// Requested download size follows texture quality: High 300x300, Medium 150x150, anything else
    /// 75x75.
    /// </summary>
    public static Size pictureSize
    {
        get
        {
            switch (Config.instance.textureQuality)
            {
                case Config.TextureQuality.High:
                    return new Size(300, 300);
                case Config.TextureQuality.Medium:
                    return new Size(150, 150);
                default:
                    return new Size(75, 75);
            }
        }
    }

    /// <summary>
    /// One user's avatar: texture restored from disk or downloaded, plus the request state that the
    /// manager and listeners poll.
    /// </summary>
    private class AvatarDownload : Pollable
    {
        public DateTime lastAccess { get; set; }
        public LinkedListNode<string> positionInCache { get; set; }
        public Profile profile { get; private set; }
        public bool hasChosenAvatar { get; private set; }
        public State state { get; private set; }
        public DateTime lastDownload { get; private set; }
        /// <summary>
        /// Null texture means no avatar is known, and callers get an Avatar with a null texture.
        /// </summary>
        private Texture2D texture; // non-null if download is completed succesfully or avatar has been restored from cache
        private WWW www;
        private Client client;
        private TwitterRequestHandler twitterRequests = new TwitterRequestHandler();

        public enum State
        {
            Idle,         // no texture data available, ready to start download
            Error,        // download finished with error
            Downloading,  // download is in progress
        };

        public string picturePath
        {
            get
            {
                return GetPicturePath(profile.userId);
            }
        }

        /// <summary>
        /// Path under the social pictures folder, e.g. user "abc" maps to abc.png there; also used
        /// by upload and removal.
        /// </summary>
        public static string GetPicturePath(string userId)
        {
            return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, userId + ".png"));
        }

        public AvatarDownload(Profile profile)
        {
            this.profile = profile;
            state = State.Idle;
            lastDownload = DateTime.MinValue;

            // restore from storage cache
            var path = picturePath;
            if (File.Exists(path))
            {
                // Uses the file's write time as the last download time, so a picture saved under
                // two hours ago is not re-downloaded.
                lastDownload = File.GetLastWriteTimeUtc(path);
                byte[] pngData = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                // If the stored bytes fail to decode, texture stays null while lastDownload still
                // reflects the file.
                if (tex.LoadImage(pngData))
                {
                    texture = tex;
                }
            }
        }

        public Avatar GetAvatar()
        {
            return new Avatar(texture, hasChosenAvatar);
        }

        /// <summary>
        /// Dropping the client and going Idle marks the download finished; Idle with a texture is
        /// what listeners treat as success.
        /// </summary>
        public void SetTexture(Texture2D texture)
        {
            FixAlpha(texture);
            this.texture = texture;
            client = null;
            state = State.Idle;
        }

        public void Download()
        {
            // Repeated calls during a download are ignored, so several callers share a single
            // request.
            if (state == State.Downloading) return;
            state = State.Downloading;
            // Set when the request starts, not when it finishes, so the two-hour re-download
            // window counts from the attempt.
            lastDownload = DateTime.UtcNow;

            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["userId"] = profile.userId;
            client = TurboNet.instance.InstantiateClient();
            client.SendRequest("getuseravatar", parameters, (responseData, success, status) =>
            {
                if (success)
                {
                    var imageUrl = responseData.GetValue<string>("imageUrl", null);
                    // Forces the image url to https when the game server connection itself is
                    // https.
                    if (imageUrl != null && client.isHttps)
                    {
                        imageUrl = imageUrl.Replace("http:", "https:");
                    }

                    hasChosenAvatar = responseData.GetValue<bool>("hasChosenAvatar", false);
                    // The server-side picture takes priority; Facebook and Twitter are only tried
                    // when the user has not chosen one.
                    if (hasChosenAvatar)
                    {
                        if (imageUrl == null)
                        {
                            // user has requested to delete current avatar
                            texture = null;
                            state = State.Idle;
                        }
                        else
                        {
                            // Only the local player's raw url, without the size suffix, is kept in
                            // PlayerPrefs.
                            if (profile.userId == PublicProfile.GetMe().userId)
                            {
                                PlayerPrefs.SetString("myRawAvatarUrl", imageUrl);
                                PlayerPrefs.Save();
                            }

                            // Appends a size suffix, e.g. High quality gives "=s300"; the larger
                            // side is used when width and height differ.
                            var size = Mathf.Max(pictureSize.width, pictureSize.height);
                            imageUrl = imageUrl + "=s" + size;
                            www = new WWW(imageUrl);
                        }
                    }
                    else if (profile.facebookId != null)
                    {
                        Size size = AvatarManager.pictureSize;
                        // Facebook answers with a redirect; the www is later picked up by
                        // UpdateWWW during Poll.
                        www = new WWW("https://graph.facebook.com/v2.2/" + profile.facebookId + "/picture?redirect=true&width=" + size.width + "&height=" + size.height);
                    }
                    else if (profile.twitterId != null && TurboNet.instance.IsLoggedIn<TwitterCredentials>())
                    {
                        // Twitter lookup runs on this download's own handler, polled from Poll,
                        // and needs the local player logged in to Twitter.
                        twitterRequests.SendRequest(HTTPRequestHandler.Method.GET, "users/show.json?user_id=" + profile.twitterId, null, (success2, dictionary, list, error, errorCode) =>
                        {
                            if (success2 && dictionary != null)
                            {
                                try
                                {
                                    var url = dictionary.GetRequiredValue<string>("profile_image_url");
                                    // normally http://pbs.twimg.com/profile_images/000000000/00aa11_normal.jpg
                                    // and if full is wanted http://pbs.twimg.com/profile_images/000000000/00aa11.jpg
                                    url = url.Replace("_normal.", ".");
                                    www = new WWW(url);
                                }
                                catch (Exception ex)
                                {
                                    Debug.LogException(ex);
                                    // Any failure in reading the Twitter reply ends as Idle with
                                    // no texture, not Error, so it is not retried.
                                    texture = null;
                                    state = State.Idle;
                                }
                            }
                            else
                            {
                                texture = null;
                                state = State.Idle;
                            }
                        });
                    }
                    else
                    {
                        // No source for a picture: Idle with a null texture, which callers treat
                        // as use the default avatar.
                        texture = null;
                        state = State.Idle;
                    }
                }
                else
                {
                    // Only a failed game server request reaches Error, which puts the avatar on
                    // the retry queue.
                    state = State.Error;
                }
            });
        }

        /// <summary>
        /// Client and Twitter handler must be polled for their callbacks to run; UpdateWWW then
        /// finishes any image request.
        /// </summary>
        public void Poll()
        {
            if (client != null)
            {
                client.Poll();
            }
            twitterRequests.Poll();
            UpdateWWW();
        }

        private void UpdateWWW()
        {
            if (www == null) return;
            var isError = !string.IsNullOrEmpty(www.error);
            if (www.isDone || isError)
            {
                // Cleared before handling so every path below processes a finished request exactly
                // once.
                var wwwRef = www;
                www = null;
                // problem occurred while downloading the image
                if (isError)
                {
                    Debug.LogWarning(profile.name + " avatar download error=" + wwwRef.error + " url=" + wwwRef.url);
                    // A 404 means there is no image to fetch, so it ends as Idle without a texture
                    // instead of Error and is not retried.
                    if (wwwRef.error.StartsWith("404 "))
                    {
                        // no avatar image downloadable from given url, which is fine (user has no avatar image url)
                        texture = null;
                        state = State.Idle;
                    }
                    else
                    {
                        state = State.Error;
                    }
                    return;
                }
                // Set before decoding, so a bad or too-small image still ends Idle, keeping the
                // previous texture, with no retry.
                state = State.Idle;

                var bytes = wwwRef.bytes;
                var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                try
                {
                    if (tex.LoadImage(bytes))
                    {
                        // Images under 50 pixels wide are rejected and the texture created here is
                        // not assigned.
                        if (tex.width < 50)
                        {
                            Debug.LogWarning(profile.name + " avatar image is too small");
                            return;
                        }
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(tex);
                        Debug.LogWarning(profile.name + " avatar download no image at url=" + wwwRef.url);
                        return;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning(e.ToString());
                    return;
                }

                // FixAlpha runs inside SetTexture before the texture is stored.
                SetTexture(tex);

                // save to storage for later new sessions
                try
                {
                    // The undecoded downloaded bytes are written, so the file matches what the
                    // server sent; the constructor reloads it next session.
                    File.WriteAllBytes(picturePath, bytes);
                }
                catch (IOException ex)
                {
                    Debug.LogWarning("Unable to save avatar: " + ex.Message);
                    // A failed save marks Error even though the texture is already set, so the
                    // avatar goes to the retry queue.
                    state = State.Error;
                    return;
                }

                if (Application.platform == RuntimePlatform.Android)
                {
                    // Stop gallery app from showing the images as pictures in the gallery view
                    var filename = Paths.Combine(Paths.SocialPicturesPath, ".nomedia");
                    // Written only once; the file's content does not matter, only its presence in
                    // the folder.
                    if (!File.Exists(filename))
                    {
                        try
                        {
                            File.WriteAllText(filename, "DERP");
                        }
                        catch (IOException ex)
                        {
                            Debug.LogWarning("Unable to write .nomedia file: " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forces every pixel opaque; the texture is only re-uploaded with Apply when a pixel
        /// actually changed.
        /// </summary>
        private void FixAlpha(Texture2D texture)
        {
            if (texture == null) return;

            // avatars should not have alpha
            Color32[] pixels = texture.GetPixels32();
            bool wasChanged = false;
            for (int i = 0; i < pixels.Length; ++i)
            {
                if (pixels[i].a != 255)
                {
                    pixels[i].a = 255;
                    wasChanged = true;
                }
            }
            if (wasChanged)
            {
                texture.SetPixels32(pixels);
                texture.Apply();
            }
        }
    }

    // when a caller asks for an AvatarDownload, it's given a Listener
    // that Listener watches the state of the AvatarDownload and calls
    // the callback
    // and
    // when clearing or uploading an avatar through the client
    // Listener watches www request and calls callback
    private class Listener
    {
        /// <summary>
        /// Settable so a 302 redirect can swap in a new request for the same listener.
        /// </summary>
        public WWW www { get; set; }
        public AvatarDownload avatar { get; private set; }
        public Action<Avatar> callback { get; private set; }

        public Listener(AvatarDownload avatar, Action<Avatar> callback)
        {
            this.avatar = avatar;
            this.callback = callback;
        }

        public Listener(WWW www, Action<Avatar> callback)
        {
            this.www = www;
            this.callback = callback;
        }

        public Listener(Action<Avatar> callback)
        {
            this.callback = callback;
        }

        public bool isWWW { get { return www != null; } }
        public bool isAvatar { get { return avatar != null; } }
    }

    private List<Listener> listeners = new List<Listener>();
    TwitterRequestHandler twitterRequests = new TwitterRequestHandler();

    /// <summary>
    /// Wraps the id in a new Profile, so no Facebook or Twitter id is available as a fallback
    /// source.
    /// </summary>
    public void GetAvatar(string userId, Action<Avatar> callback)
    {
        GetAvatar(new Profile(userId), callback);
    }

    /// <summary>
    /// Asynchronous get avatar.
    /// This call can initiate download, retrieval of avatar from cache or more importantly it's going to give user *SOME* avatar
    /// </summary>
    /// <param name="profile">Profile of the user for which we want avatar.</param>
    /// <param name="callback">Callback function which gets called when avatar is ready.</param>
    public void GetAvatar(Profile profile, Action<Avatar> callback)
    {
        AvatarDownload avatar = null;
        string userId = profile.userId;
        // Placeholder and AI opponent ids never touch the cache or network and get their default
        // texture at once.
        if (userId == null || userId == "not_logged_in_player")
        {
            callback(new Avatar(defaultAvatar, false));
        }
        else if (CareerOpponent.IsCareerOpponent(userId))
        {
            callback(new Avatar(defaultAvatarSteve, false));
        }
        else if (CareerOpponent.IsMissionOpponent(userId))
        {
            callback(new Avatar(defaultAvatarAce, false));
        }
        else
        {
            // A hit moves the existing node to the front, so eviction in AddToCache drops the
            // least recently requested user.
            if (cache.ContainsKey(userId))
            {
                avatar = cache[userId];
                // put it to the front of linked list because it was accessed
                cacheKeys.Remove(avatar.positionInCache);
                cacheKeys.AddFirst(avatar.positionInCache);
            }
            else
            {
                AddToCache(avatar = new AvatarDownload(profile));
            }
            // Refreshes the time Poll uses to drop entries idle for more than five minutes.
            avatar.lastAccess = DateTime.UtcNow;

            // Callback runs right away either way; when the picture is stale or the last attempt
            // failed it runs a second time after the download ends.
            if (avatar.state == AvatarDownload.State.Idle && TimeUtil.IsUpToDate(DateTime.UtcNow, avatar.lastDownload, timeLimitTilNextDownload))
            {
                // return avatar that was downloaded within given time limit (no need to re-download)
                // this call may return null texture (meaning default texture should be used)
                callback(avatar.GetAvatar());
            }
            else
            {
                // give the currently known avatar right away
                callback(avatar.GetAvatar());

                // download latest user avatar texture from server
                listeners.Add(new Listener(avatar, callback));
                avatar.Download();
            }
        }
    }

    /// <summary>
    /// Adding past 50 entries evicts the tail, the least recently requested; the evicted entry's
    /// file stays on disk.
    /// </summary>
    private static void AddToCache(AvatarDownload avatar)
    {
        string userId = avatar.profile.userId;
        cache[userId] = avatar;
        avatar.positionInCache = cacheKeys.AddFirst(userId);
        if (cacheKeys.Count > maxCachedAvatars)
        {
            cache.Remove(cacheKeys.Last.Value);
            cacheKeys.RemoveLast();
        }
    }

    private string facebookPicturePath
    {
        get
        {
            return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, "facebook"));
        }
    }

    private string twitterPicturePath
    {
        get
        {
            return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, "twitter"));
        }
    }

    public static void SetPicture(Texture2D newTexture, UITexture uiTexture)
    {
        SetPicture(newTexture, null, uiTexture);
    }

    public static void SetPicture(Texture2D newTexture, UISprite oldSprite, UITexture uiTexture = null)
    {
        // With only a sprite, reuses or creates a sibling UITexture named after it with
        // "_texture", matching its position, size and layer and drawn one depth above.
        if (uiTexture == null && oldSprite != null)
        {
            Transform parent = oldSprite.transform.parent;
            if (parent != null)
            {
                Transform oldTex = parent.Find(oldSprite.name + "_texture");
                if (oldTex != null)
                {
                    uiTexture = oldTex.GetComponent<UITexture>();
                }
                else
                {
                    GameObject go = new GameObject(oldSprite.name + "_texture");
                    GameObjectTools.AddChild(parent, go.transform);
                    go.transform.localPosition = oldSprite.transform.localPosition;
                    go.layer = oldSprite.gameObject.layer;
                    uiTexture = go.AddComponent<UITexture>();
                    uiTexture.width = oldSprite.width;
                    uiTexture.height = oldSprite.height;
                    uiTexture.material = new Material(oldSprite.material);
                    uiTexture.depth = oldSprite.depth + 1;
                }
            }
        }
        if (uiTexture != null)
        {
            // A null texture shows the default avatar instead.
            uiTexture.mainTexture = newTexture ?? defaultAvatar;
        }
    }

    public void GetFacebookAvatar(string facebookId, Action<Avatar> callback)
    {
        // Reads from a "facebook" subfolder; this method only reads that folder and never writes
        // the downloaded picture to it.
        var path = Path.Combine(facebookPicturePath, facebookId + ".png");
        if (File.Exists(path))
        {
            byte[] pngData = File.ReadAllBytes(path);
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            if (tex.LoadImage(pngData))
            {
                callback(new Avatar(tex, false));
                return;
            }
        }

        Size size = pictureSize;

        // uses unity www, it's ok to use since we don't need the downloaded avatars persisted
        WWW www = new WWW("https://graph.facebook.com/v2.2/" + facebookId + "/picture?redirect=true&width=" + size.width + "&height=" + size.height);
        // Redirects and completion are handled in Poll through the listener.
        listeners.Add(new Listener(www, callback));
    }

    public void GetTwitterAvatar(string twitterId, Action<Avatar> callback)
    {
        // Without Twitter login the callback gets an empty Avatar and no request is made.
        if (!TurboNet.instance.IsLoggedIn<TwitterCredentials>())
        {
            // if user doesn't have twitter credentials, then user is not logged in twitter
            callback(new Avatar());
            return;
        }

        var path = Path.Combine(twitterPicturePath, twitterId + ".png");
        if (File.Exists(path))
        {
            byte[] pngData = File.ReadAllBytes(path);
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);

            if (tex.LoadImage(pngData))
            {
                callback(new Avatar(tex, false));
                return;
            }
        }

        // ask for user object
        twitterRequests.SendRequest(HTTPRequestHandler.Method.GET, "users/show.json?user_id=" + twitterId, null, (success, dictionary, list, error, errorCode) =>
        {
            if (success && dictionary != null)
            {
                try
                {
                    var url = dictionary.GetRequiredValue<string>("profile_image_url");
                    // normally http://pbs.twimg.com/profile_images/000000000/00aa11_normal.jpg
                    // and if full is wanted http://pbs.twimg.com/profile_images/000000000/00aa11.jpg
                    url = url.Replace("_normal.", ".");

                    WWW www = new WWW(url);
                    listeners.Add(new Listener(www, callback));
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    callback(new Avatar()); //default null
                }
            }
            else
            {
                callback(new Avatar()); //default null
            }
        });
    }

    /// <summary>
    /// Callback-only listener: Poll calls it next time with an empty Avatar.
    /// </summary>
    public void GetGameCircleAvatar(Action<Avatar> callback)
    {
        // currently we do not have avatar image for game circle just the alias to display
        listeners.Add(new Listener(callback));
    }

    public void GetGooglePlayAvatar(Action<Avatar> callback)
    {
        if (PlayGameServices.isSignedIn())
        {
            GPGPlayerInfo playerInfo = PlayGameServices.getLocalPlayerInfo();

            // try to get the high-res avatar first
            var url = playerInfo.avatarUrlHiRes ?? playerInfo.avatarUrl;
            if (!string.IsNullOrEmpty(url))
            {
                WWW www = new WWW(url);
                listeners.Add(new Listener(www, callback));
                return;
            }
        }

        // user is not logged into g+ => is anonymous
        listeners.Add(new Listener(callback));
    }

    public void GetGameCenterAvatar(Action<Avatar> callback)
    {
        listeners.Add(new Listener(callback));
    }

    /// <summary>
    /// Authenticated client created on first upload or clear and reused; Poll polls it.
    /// </summary>
    AuthenticatedClient client;

    public void UploadAvatar(Texture2D texture, Action onSuccess, Action<string> onFailure)
    {
        client = client ?? TurboNet.instance.InstantiateAuthenticatedClient();
        var data = texture.EncodeToPNG();
        client.UploadAvatar(data,
            () =>
            {
                try
                {
                    // Any failure updating cache or disk removes the local copy entirely;
                    // onSuccess is still called since the upload succeeded.
                    string userId = client.user.userId;
                    string path = AvatarDownload.GetPicturePath(userId);

                    if (cache.ContainsKey(userId))
                    {
                        // Only updates an existing cache entry; an uncached user just gets the
                        // file written.
                        cache[userId].SetTexture(texture);
                    }
                    File.WriteAllBytes(path, data);
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                    RemoveUserAvatar();
                }
                if (onSuccess != null)
                {
                    onSuccess();
                }
            },
            (status, error) =>
            {
                if (onFailure != null)
                {
                    onFailure(error);
                }
            });
    }

    public void ClearAvatar(Action onSuccess, Action<string> onFailure)
    {
        client = client ?? TurboNet.instance.InstantiateAuthenticatedClient();
        client.ClearAvatar(
            () =>
            {
                RemoveUserAvatar();
                if (onSuccess != null)
                {
                    onSuccess();
                }
            },
            (status, error) =>
            {
                if (onFailure != null)
                {
                    onFailure(error);
                }
            });
    }

    private void RemoveUserAvatar()
    {
        var user = TurboNet.instance.user;
        if (user != null)
        {
            if (cache.ContainsKey(user.userId))
            {
                cache.Remove(user.userId);
                // Removes by value, a linear search over at most 50 keys.
                cacheKeys.Remove(user.userId);
            }
            var path = AvatarDownload.GetPicturePath(user.userId);
            Paths.DeleteSafely(path);
        }
    }

    public void Poll()
    {
        // Nothing is polled while a scene loads; downloads and callbacks wait until loading ends.
        if (SceneLoader.isLoading)
        {
            return;
        }

        twitterRequests.Poll();
        if (client != null)
        {
            client.Poll();
        }

        // check if any download has got finished
        var it = cacheKeys.First;
        while (it != null)
        {
            var keyp = it;
            it = it.Next;
            var key = keyp.Value;
            var avatar = cache[key];
            avatar.Poll();
            if (avatar.state == AvatarDownload.State.Error)
            {
                // The user id set keeps a failed avatar from being queued more than once.
                if (isRetryEnabled && !redownloadUserIds.Contains(key))
                {
                    // download failed, put the avatar once to retry queue
                    redownloadUserIds.Add(key);
                    redownloadQueue.Enqueue(avatar);
                }
            }
            else
            {
                // Only Idle entries expire; Downloading and Error entries stay until they finish
                // or the retry succeeds.
                if (avatar.state == AvatarDownload.State.Idle && !TimeUtil.IsUpToDate(DateTime.UtcNow, avatar.lastAccess, timeLimitOnStorageCacheSinceLastAccess))
                {
                    cacheKeys.Remove(keyp);
                    cache.Remove(key);
                }
            }
        }

        if (redownloadQueue.Count > 0)
        {
            // Starts one retry at a time, at least eight seconds after the previous start.
            if (currentRedownload == null && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRedownload, intervalBetweenDownloadAttempts))
            {
                currentRedownload = redownloadQueue.Peek();
                currentRedownload.Download();
                lastRedownload = DateTime.UtcNow;
            }

            if (currentRedownload != null)
            {
                // we are in the middle of downloading a re-download item from retry queue
                var state = currentRedownload.state;
                var userId = currentRedownload.profile.userId;
                // Also drops the item if it left the cache, since it is no longer polled there and
                // could stay stuck.
                if (state == AvatarDownload.State.Idle || !cache.ContainsKey(userId))
                {
                    // redownload is succesful or user avatar has been removed from cache
                    redownloadUserIds.Remove(userId);
                    redownloadQueue.Dequeue();
                    // MinValue lets the next queued item start on the very next Poll.
                    lastRedownload = DateTime.MinValue;
                    currentRedownload = null;
                }
                else if (state == AvatarDownload.State.Error)
                {
                    // redownload failed, put the avatar request to the end of the queue to give other items a chance for download
                    redownloadQueue.Dequeue();
                    redownloadQueue.Enqueue(currentRedownload);
                    currentRedownload = null;
                }
            }
        }

        for (int i = 0; i < listeners.Count; i++)
        {
            var listener = listeners[i];
            if (listener.isAvatar)
            {
                var avatar = listener.avatar;
                if (!cache.ContainsValue(avatar))
                {
                    // entries dropped from the cache are no longer polled by the loop above
                    avatar.Poll();
                }
                if (avatar.state == AvatarDownload.State.Idle)
                {
                    // download went succesfully
                    listener.callback(avatar.GetAvatar());
                    // Decrementing i keeps the loop from skipping the element that shifts into
                    // this slot.
                    listeners.RemoveAt(i--);
                }
                else if (avatar.state == AvatarDownload.State.Error)
                {
                    // download went wrong
                    // While retrying is on, the listener stays without a callback until the
                    // download succeeds.
                    if (!isRetryEnabled)
                    {
                        listener.callback(new Avatar());
                        listeners.RemoveAt(i--);
                    }
                }
            }
            else if (listener.isWWW)
            {
                var www = listener.www;
                if (www.isDone)
                {
                    // Follows a 302 by replacing the request with one for the Location header; the
                    // listener stays until a non-redirect response.
                    if (www.responseHeaders != null && www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 302 Found")
                    {
                        listener.www = new WWW(www.responseHeaders["LOCATION"]);
                    }
                    else
                    {
                        if (www.error != null)
                        {
                            listener.callback(new Avatar());
                        }
                        else
                        {
                            listener.callback(new Avatar(www.texture, false));
                        }
                        listeners.RemoveAt(i--);
                    }
                }
            }
            else
            {
                listener.callback(new Avatar());
                listeners.RemoveAt(i--);
            }
        }
    }

    /// <summary>
    /// Fetches profile avatar from social networks and upload it to turbo.net
    /// </summary>
    public void UploadSocialAvatar(Action onFinish)
    {
        // this should be called every time turbo.net is authenticated
        // twitter, google+ and gamecenter do not store picture
        // facebook needs uploading at least after turbo.net session token is re-initiated with facebook account
        // => instead of checking whether the avatar is uploaded always after logging with facebook
        // => we're checking that here everytime TN is authenticated
        TurboNet turboNet = TurboNet.instance;

        // Nothing to do when not authenticated or the player already chose an avatar.
        if (!turboNet.IsAuthenticated() || PrivateProfile.instance.hasChosenAvatar)
        {
            onFinish();
            return;
        }

        var publicProfile = PublicProfile.GetMe();
        Action<Avatar> setAvatar = (avatar) =>
        {
            if (avatar.texture == null)
            {
                // avatar is empty so not found => do nothing
                onFinish();
                return;
            }
            else
            {
                // avatar found => upload it to turbo.net
                UploadAvatar(avatar.texture, () =>
                {
                    Debug.Log("Avatar uploaded");
                    PrivateProfile.instance.hasChosenAvatar = true;
                    PrivateProfile.instance.Save(true);
                    onFinish();
                },
                (error) =>
                {
                    Debug.LogWarning("Avatar upload failed:" + error);
                    onFinish();
                });
            }
        };

        // check whether user hasn't chosen avatar
        Action<Avatar> checkChosenAvatar = (avatar) =>
        {
            // Copies a social picture only if the game server reports no chosen avatar; only
            // the final answer from GetAvatar is acted on.
            if (!avatar.hasChosenAvatar)
            {
                User user = TurboNet.instance.user;
                if (user.IsLoggedIn<FacebookCredentials>())
                {
                    GetFacebookAvatar(user.GetCredentials<FacebookCredentials>().facebookId, setAvatar);
                }
                else if (user.IsLoggedIn<TwitterCredentials>())
                {
                    GetTwitterAvatar(user.GetCredentials<TwitterCredentials>().twitterId, setAvatar);
                }
                else if (user.IsLoggedIn<GameCircleCredentials>())
                {
                    GetGameCircleAvatar(setAvatar);
                }
                else if (user.IsLoggedIn<GooglePlayCredentials>())
                {
                    // Google Play picture is not copied; finishes without uploading.
                    onFinish();
                }
                else if (user.IsLoggedIn<GameCenterCredentials>())
                {
                    GetGameCenterAvatar(setAvatar);
                }
                else
                {
                    onFinish();
                }
            }
            else
            {
                onFinish();
            }
        };

        // when GetAvatar also downloads, its first answer is only the currently known avatar
        int listenerCount = listeners.Count;
        Avatar firstAvatar = default(Avatar);
        Action<Avatar> onAnswer = (avatar) => firstAvatar = avatar;
        GetAvatar(publicProfile, (avatar) => onAnswer(avatar));
        onAnswer = checkChosenAvatar;
        if (listeners.Count == listenerCount)
        {
            checkChosenAvatar(firstAvatar);
        }
    }

    /// <summary>
    /// Deletes the oldest social network avatars from storage.
    /// </summary>
    public static void PruneCache()
    {
        try
        {
            if (Directory.Exists(Paths.SocialPicturesPathNoCreate))
            {
                var dirInfo = new DirectoryInfo(Paths.SocialPicturesPathNoCreate);
                var fileInfos = dirInfo.GetFiles("*.png").ToList();
                // Keeps at most 50 pngs in the top folder; the facebook and twitter subfolders are
                // not included.
                int toRemove = fileInfos.Count - maxCachedAvatars;
                if (toRemove > 0)
                {
                    // sort last accessed, latest first
                    fileInfos.Sort((x, y) => y.LastAccessTime.CompareTo(x.LastAccessTime));
                    for (int i = 0; i < toRemove; ++i)
                    {
                        // delete the last entries
                        fileInfos[fileInfos.Count - 1 - i].Delete();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any file system failure is logged and pruning stops; it never throws to the caller.
            Debug.LogException(ex);
        }
    }
}
