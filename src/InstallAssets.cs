/*
 * Runs the startup loading screen: it extracts asset files from the application archive to the
 * content folder, loads asset bundles already downloaded for the current texture quality, then
 * opens the menu scene. Awake starts crash reporting, the Adjust analytics and purchase SDKs and
 * the platform layer, and prepares the labels; Start launches Process as a coroutine. Process and
 * Update share subLabelText and dotifyString: Process writes status text and stops the dot
 * animation on failure, and Update copies the text to descLabel each frame. Extraction is skipped
 * when a stored version file matches Game.version, and files that have not changed are skipped by
 * CRC.
 */
using System.Collections;
using System.IO;
using com.adjust.sdk;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

public class InstallAssets : MonoBehaviour {
  static SceneLoader.OnDoneLoadingDelegate sx;
  [SerializeField] private UISprite progressBar;
  [SerializeField] private TurboLabel label;
  [SerializeField] private TurboLabel descLabel;
  [SerializeField] private TurboLabel errorLabel;
  [SerializeField] private UIButton skipButton;
  [SerializeField] private GameObject fadeRoot;
  /// <summary>
  /// Update raises the main label by this many units while the description text is empty.
  /// </summary>
  [SerializeField] private float noDescYOffset = 20f;

  private string subLabelText = string.Empty;
  private string[] loadingStrings;
  private int loadingStringIndex;
  private float time;
  private float lifeTime;
  /// <summary>
  /// Stays 0 until FadeIn sets it to 1, so the screen stays up for at least one second of lifeTime
  /// before the menu loads.
  /// </summary>
  private float minLifeTime;
  private int numLoadingDots;
  /// <summary>
  /// Cleared when installation fails, so Update stops overwriting the failure message with the
  /// loading dots.
  /// </summary>
  private bool dotifyString = true;
  private Transform labelPos;
  private Vector3 labelDefaultPos;
  private bool isFadedIn;

  void Awake() {
    try {
      Debug.Log("InstallAssets is waking up!");
      BugReportUtil.InitializeCrashReporting();

      // Initialize adjust analytics platform.
      string adjustAppToken = "YOUR_ADJUST_APP_TOKEN";

      AdjustEnvironment environment = AdjustEnvironment.Production;
      com.adjust.sdk.purchase.ADJPEnvironment purchaseEnvironment = com.adjust.sdk.purchase.ADJPEnvironment.Production;
      AdjustLogLevel logLevel = AdjustLogLevel.Suppress;

      AdjustConfig adjustConfig = new AdjustConfig(adjustAppToken, environment, true);
      adjustConfig.setLogLevel(logLevel);
      Adjust.start(adjustConfig);

      // Also initialize adjust purchase tool.
      com.adjust.sdk.purchase.ADJPConfig adjustPurchaseConfig = new com.adjust.sdk.purchase.ADJPConfig(adjustAppToken,
          purchaseEnvironment);
      com.adjust.sdk.purchase.AdjustPurchase.Init(adjustPurchaseConfig);

      Platform.Initialize();

      skipButton.gameObject.SetActive(false);
      descLabel.text = string.Empty;
      errorLabel.text = string.Empty;
      labelPos = label.transform;
      labelDefaultPos = label.transform.localPosition;

      fadeRoot.SetActive(true);

      string baseString = Language.GetTranslatedText("GENERAL_LOADING");
      // Four strings, indexed by numLoadingDots (0 to 3) in Update.
      loadingStrings = new[] { baseString, (baseString + " ."), (baseString + " .."), (baseString + " ...") };

      subLabelText = Language.GetTranslatedText("INSTALL_ASSETS_INSTALLING_ASSETS");
    } catch (System.Exception ex) {
      // Any exception thrown during setup is passed to Bailout.Bail.
      Bailout.Bail(ex);
    }
  }

  // Use this for initialization
  private void Start() {
    Debug.Log("InstallingAssets is starting up!");
    StartCoroutine(RadicalRoutine.Create(Process()).enumerator);
  }

  private IEnumerator Process() {
    subLabelText = string.Empty;
    progressBar.fillAmount = 0f;
    // Yields one frame before the file work starts.
    yield return null;

    // Cleanup any old, possibly corrupt temp files
    Paths.ClearOldTempFiles();

    FadeIn();

    string zipfile = Paths.AppDataPath;
    string crcDictPath = Path.Combine(Paths.AppTemporaryDataPath, "files.crc");
    // Cached CRC per archive entry name, loaded from a previous run if present, so existing files
    // need not be hashed again.
    MutableDictionary crcDict = File.Exists(crcDictPath) ? new MutableDictionary(crcDictPath) : new MutableDictionary();
    string versionPath = Path.Combine(Paths.AppTemporaryDataPath, "version.bin");
    bool doFileCheck = true;
    // The version file is written only after a full extraction pass, so a match with Game.version
    // skips the whole file check. A read error leaves doFileCheck true, and the check runs.
    if (File.Exists(versionPath)) {
      try {
        string version = File.ReadAllText(versionPath);
        if (version == Game.version) {
          doFileCheck = false;
        } else {
          subLabelText = Language.GetTranslatedText("INSTALL_ASSETS_CHECKING_FILES");
        }
      } catch (System.Exception ex) {
        Debug.LogException(ex);
      }

      yield return null;
    } else {
      subLabelText = Language.GetTranslatedText("INSTALL_ASSETS_INSTALLING_ASSETS");
    }

    if (doFileCheck) {
      float timeZipStart = Time.realtimeSinceStartup;
      int filesExported = 0;
      int filesSkipped = 0;
      int index = 0;
      using (var zip = new ZipFile(zipfile)) {
        Debug.Log("Opening streaming assets jar file took " + (Time.realtimeSinceStartup - timeZipStart) + " seconds");

        float zipCount = zip.Count;

        foreach (ZipEntry entry in zip) {
          index++;

          // Only file entries whose name contains "assets" are extracted; anything under
          // "assets/bin" is counted as skipped.
          if (!entry.IsFile || !entry.Name.Contains("assets") || entry.Name.Contains("assets/bin")) {
            filesSkipped++;
            continue;
          }

          string file = entry.Name;
          string outputFolder = Paths.AppContentDataPath + "/../";
          string zipurl = "file://" + Paths.AppDataPath;
          // The entry name is appended to the parent of the content folder and normalized, so the
          // entry "assets/a.txt" lands at <parent of content folder>/assets/a.txt.
          string outputFile = Path.GetFullPath(outputFolder + file);
          Directory.CreateDirectory(Path.GetDirectoryName(outputFile));

          // An existing file is compared by CRC, taken from the cache or computed from disk and
          // then cached. A match skips the entry without counting it; a mismatch deletes the file
          // so it is written again.
          if (File.Exists(outputFile)) {
            int zipCrc = (int)entry.Crc;
            int crc = 0;

            if (crcDict.HasKey(file)) {
              crc = (int)crcDict[file];
            } else {
              using (FileStream fs = new FileStream(outputFile, FileMode.Open)) {
                crc = (int)CRC32.Compute(fs);
                crcDict[file] = crc;
              }
            }

            if (zipCrc == crc) {
              continue;
            } else {
              subLabelText = Language.GetTranslatedText("INSTALL_ASSETS_INSTALLING_ASSETS");
              File.Delete(outputFile);
            }
          }

          // Read file with compression through unity's www class
          float progress = ((float)(index - filesSkipped) / (zipCount - filesSkipped));
          progressBar.fillAmount = progress;
          // The entry is read through a jar: URL pointing inside the archive, and the coroutine
          // waits until the request completes.
          string wwwUrl = "jar:" + zipurl + "!/" + file;
          WWW www = new WWW(wwwUrl);

          yield return www;

          if (!string.IsNullOrEmpty(www.error)) {
            Debug.LogError("Error installing asset: " + www.error);
            dotifyString = false;
            label.text = Language.GetTranslatedText("INSTALL_ASSETS_FAILED_TO_INSTALL");
            errorLabel.text = string.Empty + www.error;
            progressBar.fillAmount = 0f;
            // Ending the coroutine here stops the whole startup: the CRC cache and version file
            // are not written, and the menu scene is never loaded.
            yield break;
          }

          try {
            using (FileStream fs = File.Create(outputFile)) {
              fs.Write(www.bytes, 0, www.bytes.Length);
            }
          } catch (System.Exception ex) {
            Debug.LogException(ex);
            dotifyString = false;
            label.text = Language.GetTranslatedText("INSTALL_ASSETS_FAILED_TO_INSTALL");
            errorLabel.text = string.Empty + ex.Message;
            progressBar.fillAmount = 0f;
            yield break;
          }

          filesExported++;
        }
      }

      Debug.Log("Decompressed " + filesExported + " streaming assets from jar file in " + (Time.realtimeSinceStartup - timeZipStart) + " seconds");
      // save crcDict, now that zip is unpacked
      try {
        // If either write fails, both files are deleted so the next launch checks all files again.
        crcDict.SaveToFile(crcDictPath);
        File.WriteAllText(versionPath, Game.version);
      } catch (System.Exception ex) {
        Debug.LogException(ex);
        Paths.DeleteSafely(crcDictPath);
        Paths.DeleteSafely(versionPath);
      }

      progressBar.fillAmount = 1f;
      yield return null;
    }

    subLabelText = string.Empty;
    yield return null;

    // only try to load asset bundles if we've downloaded them before we launch the game

    var currentTextureQuality = Config.instance.textureQuality;
    // Old bundles for the current quality are removed; High quality also removes the Medium ones.
    GameResources.DeleteOldAssetBundles(currentTextureQuality);
    if (currentTextureQuality == Config.TextureQuality.High) {
      GameResources.DeleteOldAssetBundles(Config.TextureQuality.Medium);
    }

    // Only bundles that are downloaded and not yet loaded are loaded, one at a time and polled
    // each frame. With three bundles, i = 1 and loader progress 0.5, the bar shows 1.5 / 3 = 0.5.
    for (int i = 0; i < GameResources.assetBundles.Length; i++) {
      string assetBundle = GameResources.assetBundles[i];

      if (!GameResources.IsAssetBundleDownloaded(assetBundle, currentTextureQuality)) {
        continue;
      }

      if (GameResources.IsAssetBundleLoaded(assetBundle, currentTextureQuality)) {
        continue;
      }

      if(currentTextureQuality == Config.TextureQuality.High) {
        subLabelText = Language.GetTranslatedText("INSTALL_ASSETS_LOADING_HD_PACK");
      }

      GameResources.AssetBundleLoader loader = GameResources.LoadAssetBundle(assetBundle, currentTextureQuality);
     
      while (!loader.isDone) {
        loader.Poll();
        progressBar.fillAmount = (i + loader.progress) / GameResources.assetBundles.Length;
        yield return null;
      }
    }

    progressBar.fillAmount = 1f;
    // The loop body runs at least once, then keeps waiting until no scene is loading and lifeTime
    // has reached minLifeTime.
    do {
      yield return null;
    } while (SceneLoader.isLoading || lifeTime < minLifeTime);
    LoadNextScene();
  }

  /// <summary>
  /// Runs Startup.Initialize and shows a pending PvP push notification. It then loads the menu
  /// scene with the loading screen off and pushes "MainMenu" once loading is done. If a scene is
  /// already loading, nothing is loaded. Exceptions go to Bailout.Bail.
  /// </summary>
  private void LoadNextScene() {
    try {
      Startup.Initialize();

      PushNotificationListener listener = MonoSingleton<Analytics>.instance.pushNotificationListener;
      if(listener != null && listener.isNextNotificationPvp) {
        listener.ShowNotification(listener.nextNotification);
      }
      
      if (SceneLoader.isLoading) {
        return;
      }

      SceneLoader.loadingScreenEnabled = false;
      SceneLoader.Load(Scenes.menuScene, delegate {
        MonoSingleton<MenuSystem>.instance.Push("MainMenu");
      }, null, null);
    } catch (System.Exception ex) {
      Bailout.Bail(ex);
    }
  }

  private void Update() {
    time += Time.deltaTime;
    lifeTime += Time.deltaTime;
    descLabel.text = subLabelText;
    // With no description text, the main label moves up by noDescYOffset; otherwise it returns to
    // its original position.
    if(string.IsNullOrEmpty(descLabel.text)) {
      labelPos.localPosition = new Vector3(labelDefaultPos.x, labelDefaultPos.y + noDescYOffset, labelDefaultPos.z);
    } else {
      labelPos.localPosition = labelDefaultPos;
    }

    // Every 0.25 s the dot count advances 0, 1, 2, 3 and wraps back to 0. Resetting time to 0
    // means the loop body runs at most once per frame.
    while (dotifyString && (time >= 0.25f)) {
      time = 0.0f;
      if (++numLoadingDots > 3) {
        numLoadingDots = 0;
      }
      label.text = loadingStrings[numLoadingDots];
    }
  }

  private void FadeIn() {
    // Starts only when no TweenAlpha exists and the screen is not already faded in, so repeat
    // calls do nothing. The tween runs for one second toward alpha 0 on fadeRoot.
    if (fadeRoot.GetComponent<TweenAlpha>() == null && !isFadedIn) {
      isFadedIn = true;
      minLifeTime = 1f;

      TweenAlpha ta = TweenAlpha.Begin(fadeRoot, 1f, 0.0f);
    }
  }

  /// <summary>
  /// Plays the existing tween backwards over one second, and only if FadeIn has run.
  /// </summary>
  private void FadeOut() {
    TweenAlpha ta = fadeRoot.GetComponent<TweenAlpha>();

    if (ta != null && isFadedIn) {
      isFadedIn = false;
      ta.duration = 1f;
      ta.PlayReverse();
    }
  }
}
