using System.Collections;
using System;
using System.IO;
using UnityEngine;


/// <summary>
/// Shows a nation's flag on a UITexture. The image comes from a static in-memory copy, then from a
/// disk file up to 14 days old, then from the server.
/// </summary>
public class CountryFlag : MonoBehaviour
{
    public enum Aspect
    {
        UseTextureSettings,
        ChangeWidth,
        ChangeHeight
    }
    /// <summary>
    /// Fourteen days expressed in seconds: 14 × 86400 = 1,209,600.
    /// </summary>
    private static readonly float timeLimitOnStorageCache = (float)TimeSpan.FromDays(14).TotalSeconds;

    // This set of variables and static directory path are used to cache the downloaded country flag within a successive session
    // Most cases are on reshowing the sub user info page due to a screen rotation/screen size change, e.g. due to keyboard
    // This is the cache method in addition to the local storage-based cache
    private static string cachedFlagNationId = null;
    private static Texture2D cachedFlagTexture = null;

    public Aspect aspect;


    private UITexture sprite;
    private string flagsUrl;

    [NonSerialized]
    public Drasania.Net.Nation nation;

    private string flagsSuffix = ".png";

    public static string CacheDirectory
    {
        get
        {
            var dirPath = Path.Combine(Paths.AppTemporaryDataPath, "Flags");
            // Creating the directory is a no-op if it already exists, so callers can always write
            // into the returned path.
            Directory.CreateDirectory(dirPath);
            return dirPath;
        }
    }


    private string fileProtocol
    {
        get
        {
            return "file://";
        }
    }

    private void Start()
    {
        flagsUrl = MonoSingleton<TurboNet>.instance.TurbonetUrl + "/flags/png250px/";
        if (sprite == null)
        {
            sprite = GetComponent<UITexture>();
            if (sprite == null)
            {
                return;
            }
        }
        // The texture stays hidden until an image has loaded, so no empty or stale image shows.
        sprite.enabled = false;
        // With no nation assigned, the player's own profile nation is used.
        if (nation == null)
        {
            PublicProfile profile = PublicProfile.GetMe();
            nation = profile.nation;
        }

        if (nation != null)
        {
            StartCoroutine(DisplayImage(nation));
        }
    }

    public IEnumerator DisplayImage(Drasania.Net.Nation nation)
    {
        // Only one flag is kept in memory; showing another nation replaces it.
        if (cachedFlagTexture != null && cachedFlagNationId == nation.id)
        {
            ApplyTexture(cachedFlagTexture);
            yield break;
        }

        bool fromCache = IsCachedUpToDate(nation);
        WWW loader;
        if (fromCache)
        {
            loader = new WWW(fileProtocol + GetFlagLocalPath(nation));
        }
        else
        {
            loader = new WWW(GetFlagURL(nation));
        }
        yield return loader;

        if (loader.error != null)
        {
            Debug.LogError("URL: " + loader.url + "\n" + loader.error);
            yield break;
        }
        
        string localPath = GetFlagLocalPath(nation);

        byte[] bytes = loader.bytes;

        //There appears to be a delay with iOS so sometimes the texture doesn't load properly right away.
        //To get around this we'll use set our own texture instead of using the one that's provided.
        var texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
        // On a failed decode, any disk copy is removed so the retry downloads it again. This retry
        // loops every 10 seconds with no limit.
        if (!texture.LoadImage(bytes))
        {
            string path = fromCache ? localPath : loader.url;
            Debug.LogWarning("Failed to load flag image at path: " + path);
            if (File.Exists(localPath))
            {
                // Destroy the image, we wait before trying again due to potential api problems.
                File.Delete(localPath); 
            }

            yield return new WaitForSeconds(10f);
            StartCoroutine(DisplayImage(nation));
            yield break;
        }

        ApplyTexture(texture);

        // Only freshly downloaded bytes are written back. Deleting first keeps longer old data
        // from being left at the end, because OpenWrite does not truncate.
        if (!fromCache && string.IsNullOrEmpty(loader.error))
        {
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }

            using (var fileStream = File.OpenWrite(localPath))
            {
                fileStream.Write(bytes, 0, bytes.Length);
            }
        }
        cachedFlagTexture = texture;
        cachedFlagNationId = nation.id;
    }

    private void ApplyTexture(Texture2D texture)
    {
        sprite.mainTexture = texture;
        sprite.enabled = true;

        if (aspect == Aspect.ChangeWidth)
        {
            // Keeps the image's aspect; for example a 250×150 texture at height 60 gives width
            // 100.
            sprite.width = Mathf.RoundToInt(sprite.height * texture.width / (float)texture.height);
        }
        else if (aspect == Aspect.ChangeHeight)
        {
            sprite.height = Mathf.RoundToInt(sprite.width * texture.height / (float)texture.width);
        }
    }

    private string GetFlagURL(Drasania.Net.Nation nation)
    {
        // flagsUrl already ends in a slash, so this produces a double slash in the URL.
        return flagsUrl + "/" + nation.id.ToLower() + flagsSuffix;
    }

    private string GetFlagLocalPath(Drasania.Net.Nation nation)
    {
        var directory = CacheDirectory.Replace("\\", "/");
        return directory + "/" + nation.id.ToLower() + flagsSuffix;
    }

    private bool IsCachedUpToDate(Drasania.Net.Nation nation)
    {
        var localPath = GetFlagLocalPath(nation);
        return File.Exists(localPath) &&
            TimeUtil.IsUpToDate(DateTime.Now, File.GetLastWriteTime(localPath), timeLimitOnStorageCache);
    }
}
