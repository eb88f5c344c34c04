/*
 * Downloads one asset bundle with UnityWebRequest through Unity's cache, and tracks the attempt as
 * a Status. The URL is built from the bundle's entry in a version table, the platform and a
 * texture-quality label. Download starts the request. The caller must then call Poll repeatedly.
 * Poll checks for an error or completion, stores the AssetBundle on success, and on failure
 * restarts the download after a delay. Abort cancels the request and ends retries, because status
 * is no longer Failure.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

public class AssetBundleDownload
{
    public enum Status
    {
        Idle,
        Download,
        Success,
        Failure,
        Aborted
    }

    private const string bundleBaseUri = "https://bundles.example";

    public string assetBundle;
    public Config.TextureQuality quality;
    public CachedAssetBundle cachedAssetBundle;

    private UnityWebRequest www;
    private float failTime;
    private float retrySeconds;

    public AssetBundleDownload()
    {
        status = Status.Idle;
    }

    /// <summary>
    /// Reads the live request only while downloading. After a failure or abort www is null, but
    /// status is no longer Download, so that case is never reached.
    /// </summary>
    public float progress
    {
        get
        {
            switch (status)
            {
                case Status.Download:
                    return www.downloadProgress;
                case Status.Success:
                    return 1;
                default:
                    return 0;
            }
        }
    }

    public Status status { get; private set; }

    public AssetBundle downloadedAssetBundle { get; private set; }

    /// <summary>
    /// D3 pads the version to at least three digits: 2 becomes "002" and 1234 stays "1234".
    /// isRelease picks the "release." or "test." prefix.
    /// </summary>
    public static string GetAssetBundleFilename( string assetBundle, int version, string platform, string quality, bool isRelease )
    {
        // "release.002.AndroidPlayer.carousel.medium"

        if( isRelease )
            return "release." + version.ToString( "D3" ) + "." + platform + "." + assetBundle + "." + quality;
        else
            return "test." + version.ToString( "D3" ) + "." + platform + "." + assetBundle + "." + quality;
    }

    public static string GetAssetBundleUrl( string assetBundle, Config.TextureQuality quality )
    {
        bool isRelease = true;
        int version = Game.assetBundlesVersions[assetBundle];
        string qualityText = Platform.GetTextureQualityText( quality );
        string filename = GetAssetBundleFilename( assetBundle, version, Platform.platform, qualityText, isRelease );

        string url = bundleBaseUri + "/asset-bundles/" + filename;
        return url;
    }

    public void Download( string assetBundle, Config.TextureQuality quality, CachedAssetBundle cachedAssetBundle )
    {
        this.assetBundle = assetBundle;
        this.quality = quality;
        this.cachedAssetBundle = cachedAssetBundle;

        string url = GetAssetBundleUrl( assetBundle, quality );

        // The CachedAssetBundle lets Unity serve a cached copy for a matching name and hash.
        // Passing 0 as the CRC skips the checksum check.
        www = UnityWebRequest.GetAssetBundle( url, cachedAssetBundle, 0 );
        www.Send();

        status = Status.Download;
    }

    public void Poll()
    {
        // Retries with the arguments stored by the last Download. With retrySeconds 10 and a
        // failure at t=100, the first Poll after t=110 starts a new request.
        if( status == Status.Failure && failTime + retrySeconds < Time.realtimeSinceStartup )
            Download( assetBundle, quality, cachedAssetBundle );

        if( www == null )
            return;

        string error = www.error;

        if( !String.IsNullOrEmpty( error ) )
        {
            // A transport or HTTP error gets a short 10-second retry delay.
            Failure( error, 10 );
        }
        else if( www.isDone )
        {
            if( www.downloadHandler.isDone )
            {
                DownloadHandlerAssetBundle handler = (DownloadHandlerAssetBundle)www.downloadHandler;
                if( handler.assetBundle == null )
                {
                    // A null bundle means the data could not be loaded. The cached version is
                    // cleared so the retry, five minutes later, downloads it again.
                    Failure( "corrupt file", 60 * 5 );
                    Caching.ClearCachedVersion( cachedAssetBundle.name, cachedAssetBundle.hash );
                }
                else
                {
                    Debug.Log( "Finished asset bundle download " + www.url );
                    downloadedAssetBundle = handler.assetBundle;
                    www = null;
                    status = Status.Success;
                }
            }
            else
            {
                // The request finished but the handler did not. This is treated as a mismatch and
                // retried after 300 seconds.
                Failure( "version/crc/hash mismatch", 60 * 5 );
            }
        }
    }

    /// <summary>
    /// Aborts and drops the request, so later Polls return early until the retry time passes. It
    /// records when the failure happened and the delay for that retry.
    /// </summary>
    private void Failure( string error, float retrySeconds )
    {
        www.Abort();
        www = null;
        status = Status.Failure;

        failTime = Time.realtimeSinceStartup;
        this.retrySeconds = retrySeconds;
    }

    public void Abort()
    {
        if( www != null )
        {
            www.Abort();
            www = null;
        }
        status = Status.Aborted;
    }
}
