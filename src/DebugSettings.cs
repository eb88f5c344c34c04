/*
 * Holds one lazily created set of debug and tuning switches for the game as public fields on a
 * single component. Reading instance builds a new GameObject with this component when none exists.
 * ClearAllSettings resets every field to its initializer by destroying the current object and
 * creating a fresh one, and in play mode that object survives scene loads. Most fields carry a
 * group name through GroupAttribute alongside the inspector headers, and hasInstance checks for
 * the object without creating it.
 */
using System;

using UnityEngine;

public class DebugSettings : MonoBehaviour {
    public const string PrefabPath = "Assets/Resources/DebugSettings.prefab";

    /// <summary>
    /// Holds only the group name passed to its constructor and has no behaviour of its own; the
    /// name is read back from the field's attributes, not from the inspector header.
    /// </summary>
    public class GroupAttribute : System.Attribute {
        public string group;

        public GroupAttribute(string group) {
            this.group = group;
        }
    }

    /// <summary>
    /// Serializable so Unity can store and display arrays of it; each entry pairs a group name with
    /// a DebugLog level.
    /// </summary>
    [System.Serializable]
    public struct LogGroup {
        public string group;
        public DebugLog.Level level;
    }
    
    public enum OverrideTextureQuality { DontOverride, High, Medium, Low }
    public enum OverrideDecorationQuality { DontOverride, High, Low }
    public enum ScriptEditedType { DoNothing, Stop, StopAndRestart }

    /// <summary>
    /// Headers only label inspector sections, while GroupAttribute carries the group separately, so
    /// the two can differ. The Debug header appears twice, and zoomInOnRestart is tagged Game under
    /// the second Debug header.
    /// </summary>
    [Header ("Debug")]
    [Group ("Debug")]
    public OverrideTextureQuality textureQuality = OverrideTextureQuality.DontOverride;
    [Group ("Debug")]
    public OverrideDecorationQuality decorationQuality = OverrideDecorationQuality.DontOverride;
    [Group ("Debug")]
    public bool useRawUserFiles = false;
    [Group ("Debug")]
    public bool showRidersLeftSide = true;
    [Group ("Debug")]
    public bool showBackgroundSkewLine = false;
    [Group ("Debug")]
    public bool enableTricks = false;
    [Group ("Debug")]
    public bool debugPhysicsSceneView = false;
    [Group ("Debug")]
    public bool enableTutorialSigns = true;
    [Group ("Debug")]
    public bool enableSwrve = true;
    [Group ("Debug")]
    public int helpshiftNotificationCount = 0;
    [Group ("Debug")]
    public bool debugAdjust = false;
    [Group ("Debug")]
    public bool isIphoneX = false;

    /// <summary>
    /// The header text is Game PC, but the fields under it use the group name Game.
    /// </summary>
    [Header ("Game PC")]
    [Group ("Game")]
    public int trick = -1;
    [Group ("Game")]
    public bool hideForeground = false;
    [Group ("Game")]
    public bool showBikeAction = false;
    [Group ("Game")]
    public bool showOpponentArrowGizmo = false;
    [Group ("Game")]
    public bool showRampHeights = false;
    [Group ("Game")]
    public bool unlockHeadStart = false;
    [Group ("Game")]
    public float headStartSeconds = 0;
    [Group ("Game")]
    public bool unlockGuideLine = false;
    /// <summary>
    /// HideInInspector keeps these public fields out of the inspector, though Unity still
    /// serializes them.
    /// </summary>
    [HideInInspector]
    public bool startTrackLapsOverride = false;
    [HideInInspector]
    public bool allowTracksWithoutReplay = false;
    [Group ("Game")]
    public bool saveAllReplays = false;
    [HideInInspector]
    public string startTrack = string.Empty;
    [HideInInspector]
    public int startTrackLaps = 2;
    [Group ("Game")]
    public GameSystem.GameMode gameMode = GameSystem.GameMode.Career;
    [Group ("Game")]
    public float cheatersEpsilonOverride = -1.0f;
    [Group ("Game")]
    public float winAfterTime = 0.0f;
    [Group ("Game")]
    public float loseAfterTime = 0.0f;
    [Group ("Game")]
    public bool pauseOnInactive = true;
    [Group ("Game")]
    public bool pausePhysicsAfterCrashReset = false;
    [Group ("Game")]
    public bool pokeRagdollOnCrash = true;
    [Group ("Game")]
    public bool deadRagdoll = false;
    [Group ("Game")]
    public bool alwaysPlayCloseToEndBangs = false;
    [Group ("Game")]
    public bool enableOpponents = true;

    [Group ("Bike")]
    public int bikeNumber = 0;
    [Group ("Bike")]
    public bool bikeFullyUpgraded = false;
    [Group ("Bike")]
    public int jump = 0;
    [Group ("Bike")]
    public int pump = 0;
    [Group ("Bike")]
    public int pedal = 0;

    [HideInInspector]
    public string environment = string.Empty;

    [Header ("Purchases")]
    [Group ("Purchases")]
    public bool freeInAppPurchases = false;
    [Group ("Purchases")]
    public bool logPurchases = false;
    [Group ("Purchases")]
    public int editorSubscriptionExpireSeconds = 0;

    [Header ("Career")]
    [Group ("Career")]
    public bool unlockAllMenuItems = false;
    [Group ("Career")]
    public bool unlockAllTimeAttackTracks = false;
    [Group ("Career")]
    public bool forceShowPermanentItems = false;
    [Group ("Career")]
    public bool enableSkipCardButtons = false;
    [Group ("Career")]
    public bool enableFreeCoins = true;
    [Group ("Career")]
    public float myNormalizedRank = -1f;
    [Group ("Career")]
    public bool downloadOpponentsOnCompletedTracks = false;
    [Group ("Career")]
    public bool disableBossTaunts = false;
    [Group ("Career")]
    public bool disableLevelUpPopup = false;

    [Header ("Debug")]
    [Group ("Debug")]
    public bool showPositionDiffs = false;
    [Group ("Debug")]
    public bool drawRestartDebugLines = false;
    [Group ("Debug")]
    public bool drawCameraDebugLines = false;
    [Group ("Debug")]
    public bool changeTimescale = false;
    [Group ("Debug")]
    public bool showTouches = false;
    [Group ("Debug")]
    public bool drawSpriteAABB = false;
    [Group ("Debug")]
    public bool disableMenuCardAnimations = false;
    [Group ("Debug")]
    public bool completeMenuItemOnPlay = false;
    [Group ("Debug")]
    public bool shuffleLeaderboards = false;
    [Group ("Debug")]
    public bool infiniteLeaderboards = false;
    [Group ("Debug")]
    public bool showLocalNotificationsInEditor = false;
    [Group ("Debug")]
    public float menuAnimationSpeed = 1f;
    [Group ("Debug")]
    public float timeScale = 1f;
    [Group ("Debug")]
    public int followReplayBikeNumber = -1;
    [Group ("Game")]
    public bool zoomInOnRestart = true;
    [Group ("Debug")]
    public bool enableTrackBackside = true;
    [Group ("Debug")]
    public bool logPrefixes = true;
    /// <summary>
    /// Starts as an empty array rather than null, so Length and iteration work before anything is
    /// assigned.
    /// </summary>
    [Group ("Debug")]
    public LogGroup[] logGroups = new LogGroup[0];
    [Group ("Debug")]
    public string gameServicesPlayerId = "testare1";
    [Group ("Debug")]
    public bool printLoadedTextures = false;
    /// <summary>
    /// These three fields carry no GroupAttribute, unlike their neighbours, so they belong to no
    /// group.
    /// </summary>
    public bool verboseTwitterLogging = false;
    public bool insertLeaderboardFacebookTestData = false;
    public bool insertLeaderboardTwitterTestData = false;
    [Group ("Debug")]
    public bool debugAssetBundleLoading = false;
    [Group ("Debug")]
    public bool useLocalAssetBundle = false;

    [Header ("HUD")]
    [Group ("HUD")]
    public bool showHud = true;
    [Group ("HUD")]
    public float dpi = 0f;

    [Header ("TurboNet")]
    [Group ("TurboNet")]
    public string turbonetUrl = string.Empty;
    [Group ("TurboNet")]
    public string turbonetGame = "bmx2-release";
    [Group ("TurboNet")]
    public string facebookAccessToken = string.Empty;
    [Group ("TurboNet")]
    public bool dummyFollowings = false;
    [Group ("TurboNet")]
    public bool turboNetPollingEnabled = true;
    [Group ("TurboNet")]
    public bool httpBadResponseBody = false;
    [Group ("TurboNet")]
    public bool httpResponse500 = false;
    [Group ("TurboNet")]
    public float httpFailureRate = 0f;
    [Group ("TurboNet")]
    public float httpDelay = 0f;
    [Group ("TurboNet")]
    public bool autoLogin = true;
    [Group ("TurboNet")]
    public bool syncWithTurboCloud = true;
    [Group ("TurboNet")]
    public string currentUserId = null;
    [Group ("TurboNet")]
    public string currentPassword = null;
    [Group ("TurboNet")]
    public string storedUserId = null;
    [Group ("TurboNet")]
    public string storedPassword = null;

    [Header("Jam")]
    [Group ("Jam")]
    public bool alwaysRegisterForEvents = false;
    [Group ("Jam")]
    public int numJamTracks = 0;
    [Group ("Jam")]
    public bool forceShowJamTutorials = false;
    [Group ("Jam")]
    public bool getNewJamQuestImmediately = false;

    /// <summary>
    /// Fields under this header carry no group attribute.
    /// </summary>
    [Header("Misc")]
    public bool verboseSwrveLog = false;
    public string unlockAchievementId = null;

    [Header("UpgradePopup")]
    [Group ("UpgradePopup")]
    public int minSessionLosingStreak = 0;
    [Group ("UpgradePopup")]
    public int minTotalLosingStreak = 0;

    [Header("Shop")]
    [Group ("Shop")]
    public int minimumAmountOfBikeSkins = 0;
    [Group ("Shop")]
    public bool unlockAllVirtualItems = false;
    [Group ("Shop")]
    public bool alwaysShowPremiumCard = false;
    [Group ("Shop")]
    public bool activatePremium = false;

    /// <summary>
    /// Tagged Purchases although it sits under the Shop header in the inspector.
    /// </summary>
    [Group ("Purchases")]
    public bool testDeferredPurchases = false;
    /// <summary>
    /// Private and written only by OnPurchaseDeferred, so Unity neither shows nor serializes these
    /// fields.
    /// </summary>
    private string deferredPurchaseProductId;
    private float deferredPurchaseTime;
    /// <summary>
    /// The PvP fields have a group but no header, so the inspector lists them under the Shop
    /// section.
    /// </summary>
    [Group ("PvP")]
    public int pvpTimeAdded = 0;
    [Group ("PvP")]
    public int pvpTimeUsed = 0;
    [Group ("PvP")]
    public bool levelUpButton = false;

    [Header("Sound")]
    [Group ("Sound")]
    public bool showSoundToggler = false;
    [Group ("Sound")]
    public bool wheelsSound = true;
    [Group ("Sound")]
    public bool riderOuchSound = true;
    [Group ("Sound")]
    public bool riderImpactSound = true;
    [Group ("Sound")]
    public bool raceSound = true;
    [Group ("Sound")]
    public bool riderVoiceSound = true;
    [Group ("Sound")]
    public bool bikeImpactSound = true;
    [Group ("Sound")]
    public bool bikeRocketSound = true;
    [Group ("Sound")]
    public bool windSound = true;
    [Group ("Sound")]
    public bool menuMusicSound = true;
    [Group ("Sound")]
    public bool speakerVoiceSound = true;
    [Group ("Sound")]
    public bool replaySound = true;
    [Group ("Sound")]
    public bool menuSound = true;
    [Group ("Sound")]
    public bool bossSpeech = true;
    /// <summary>
    /// The volumes are plain floats with no range attribute, so values above 1, such as pedalVolume
    /// at 1.8, are accepted as they are.
    /// </summary>
    [Group ("Sound")]
    public float masterVolume = 1.0f;
    [Group ("Sound")]
    public float windVolume = 0.8f;
    [Group ("Sound")]
    public float riderVoiceVolume = 1.0f;
    [Group ("Sound")]
    public float bikeImpactVolume = 0.6f;
    [Group ("Sound")]
    public float bikeRocketVolume = 0.8f;
    [Group ("Sound")]
    public float menuMusicVolume = 0.8f;
    [Group ("Sound")]
    public float gameAmbientVolume = 0.4f;
    [Group ("Sound")]
    public float speakerVoiceVolume = 0.6f;
    [Group ("Sound")]
    public float gameSoundVolume = 0.5f;
    [Group ("Sound")]
    public float wheelSpinVolume = 0.9f;
    [Group ("Sound")]
    public float wheelFrictionVolume = 0.2f;
    [Group ("Sound")]
    public float pedalVolume = 1.8f;
    [Group ("Sound")]
    public float menuVolume = 1.0f;
    [Group ("Sound")]
    public float menuInteractionVolume = 1.0f;

    [Header("Localization")]
    [Group ("Localization")]
    public SystemLanguage language = SystemLanguage.English;
    [Group ("Localization")]
    public bool overrideLanguage = false;

    [Header("Rocket")]
    [Group ("Rocket")]
    public float rocketStrength = 100.0f;
    [Group ("Rocket")]
    public float rocketDuration = 2.0f;
    [Group ("Rocket")]
    public float rocketPowerStrength = 10000.0f;
    [Group ("Rocket")]
    public float rocketPowerDuration = 0.05f;

    [Header("Screen Record")]
    [Group ("Screen Record")]
    public bool recordMovie = false;
    [Group ("Screen Record")]
    public bool saveWatchedReplays = false;
    [Group ("Screen Record")]
    public bool screenshotMode = false;
    [Group ("Screen Record")]
    public int screenshotSuperSize = 1;
    [Group ("Screen Record")]
    public bool landscapeScreenshot = false;
    /// <summary>
    /// These two fields carry no group attribute.
    /// </summary>
    public bool hideBikes = false;
    public bool keyboardHidesButtons = false;

    [Header("Advertisement")]
    [Group ("Advertisement")]
    public bool alwaysShowAds = false;
    [Group ("Advertisement")]
    public bool userSelectsAdManagers = false;
    [Group ("Advertisement")]
    public bool activateAllAdLocations = false;

    /// <summary>
    /// This header's field has no group attribute.
    /// </summary>
    [Header("Xperia Playground")]
    public bool useMouseAsDynamicPerspectiveInput = false;

    [Header("Country detection")]
    [Group ("Country detection")]
    public bool saveCountryCode = false;
    [Group ("Country detection")]
    public int countryCodeRefreshIntervalSeconds = 10080;

    [Header("Time Utility")]
    [Group ("Time Utility")]
    public bool enableFakeServerTime = false;
    [Group ("Time Utility")]
    public string startAppFromDate = DateTime.Now.ToString();

    [Header("Analytics")]
    [Group ("Analytics")]
    public bool trackEventsWithFlurryOnDebug = false;
    [Group ("Analytics")]
    public bool logFlurryEvents = false;

    /// <summary>
    /// Hidden and null by default, unlike the hidden string fields above, which start empty.
    /// </summary>
    [HideInInspector]
    public string playerSkin = null;
    [HideInInspector]
    public string opponentSkin = null;
    [HideInInspector]
    public ScriptEditedType scriptEditedResponse = ScriptEditedType.Stop;

    /// <summary>
    /// Static, so every caller shares one object; Unity's overloaded null comparison also treats a
    /// destroyed component as null.
    /// </summary>
    private static DebugSettings m_instance;

    /// <summary>
    /// Creates the object on first read, or again after it was destroyed, so callers never get null
    /// back.
    /// </summary>
    public static DebugSettings instance {
        get {
            if (m_instance == null) {
                ClearAllSettings();
            }
            return m_instance;
        }
    }

    /// <summary>
    /// Lets callers test for the object without the side effect of creating one through instance.
    /// </summary>
    public static bool hasInstance { get { return m_instance != null; } }

    /// <summary>
    /// Destroys any existing object before creating a new one, so there is at most one and every
    /// field returns to its initializer.
    /// </summary>
    public static void ClearAllSettings() {
        Destroy();
        var gameObject = new GameObject();
        m_instance = gameObject.AddComponent<DebugSettings>();
        m_instance.Init();
    }

    /// <summary>
    /// DontDestroyOnLoad works only in play mode, so in the editor outside play the object is
    /// simply named.
    /// </summary>
    void Init() {
        gameObject.name = "DebugSettings";
        if (Application.isPlaying) {
            DontDestroyOnLoad(gameObject);
        }
    }

    /// <summary>
    /// The body is empty; the call's effect comes from reaching it through instance, whose getter
    /// builds the object if none exists.
    /// </summary>
    public void Startup() {
        // needed to make sure DebugSettings is awake when we need it in the game!
    }

    /// <summary>
    /// realtimeSinceStartup is unaffected by timeScale, so the recorded time stays in real seconds
    /// even when timeScale is changed.
    /// </summary>
    public void OnPurchaseDeferred(string productId) {
        deferredPurchaseProductId = productId;
        deferredPurchaseTime = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// DestroyImmediate removes the object at once, so ClearAllSettings can create its replacement
    /// in the same call, in edit mode as well.
    /// </summary>
    public static void Destroy() {
        if (m_instance != null) {
            DestroyImmediate(m_instance.gameObject);
            m_instance = null;
        }
    }

    /// <summary>
    /// Converts the language field on every read; overrideLanguage is not consulted here.
    /// </summary>
    public LanguageCode languageCode {
        get { return Language.LanguageNameToCode(language); }
    }
}
