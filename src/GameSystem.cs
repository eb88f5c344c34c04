using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drasania.Net;
using UnityEngine;

public class GameSystem : MonoSingleton<GameSystem>
{
	private string originalEnvironment;
	public enum GameMode
	{
		Career = 1,
		ReplayAttack,
		Mission,
		Jam,
		Editor,
		Gumbler,
		GumblerJam,
		Quickplay
	}

	[SerializeField]
	PlayerBike bikePrefab;
	public ReplayBike replayBikePrefab;
	[SerializeField]
	Level levelPrefab;
	public BikeActionTinyWheelsForwardJump bikeAction = new BikeActionTinyWheelsForwardJump();

	public HUD hud;

	public BikeCamera bikeCamera;
	public GameObjectPreloader gameObjectPreloader;
	public Texture endscreenScreenshot;

	private ParallaxLayer parallax;
	private ReplayBike replayPlayerBike;

	bool m_isPaused = false;
	bool m_pauseOnInactive = true;
	float timeSinceLastButtonPress;
	const string debugGroup = "gamesystem";

	public TrackDescriptor currentTrackDescriptor { get; private set; }

	private ParticlesCloseToEnd particlesCloseToEnd;

	public int restartsThisRace { get; private set; }
	public bool isWatchingReplay { get { return settings != null && settings.isWatchingReplay; } }
	public bool willRestartAfterReplayIsRecorded { get; private set; }

	private bool didShowEndScreenMenu;
	private Dictionary<string, string> flurryRaceProperties;

	public bool hasRestarted { get; private set; }
	public bool isLevelLoaded { get; private set; }

	public GameSystemSettings settings { get; private set; }
	public OpponentDetails[] opponents { get; private set; }

	public OpponentDetails opponent {
		get {
			if( opponents.Length == 0 )
				return null;
			return opponents[0];
		}
	}

	public bool didPlayerWin { get; private set; }
	public float? timeToBeat { get; private set; }
	public TrackItems.SupermanTrigger supermanTrigger { get; private set; }

	public TrackItems.TutorialTriggerItem activeTutorialTrigger { get; private set; }
	public List<TrackItems.TutorialTriggerItem> tutorialTriggers { get; private set; }
	int nextTutorialTriggerIndex;

	private long raceDistanceScore {
		get {
			return (long)(MonoSingleton<LogicSystem>.instance.furthestRaceDistance * 1000f);
		}
	}

	#region Control levels

	public float volume; // 0 muted, 1 max volume

	public bool isRestartingLevel { get; private set; }

	/// <summary>
	/// Automatically add throttle when the race is started and the bike is near the starting line.
	/// </summary>
	public bool isAutoPedalEnabled { get; private set; }

	public bool pauseOnInactive { get { return m_pauseOnInactive; } set {
			if( value )
				timeSinceLastButtonPress = 0;
			m_pauseOnInactive = value;
		} }

	public bool isPaused {
		get {
			return m_isPaused;
		}
		set {
			MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
			PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
			GameSoundManager gameSoundManager = MonoSingleton<GameSoundManager>.instance;
			if( value != m_isPaused ) {
				if( value ) {
					gameSoundManager.PlayPause();
					MonoSingleton<Analytics>.instance.SendCachedEvents( currentTrackDescriptor );
				} else {
					gameSoundManager.PlayUnpause();
				}
			}

			if( !value && !m_isPaused )
				return;
			if( m_isPaused && value ) {
				// Trying to pause again
				if( menuSystem.IsActive() || popupSystem.IsActive() )
					return; // But some menu or popup is blocking us
			}

			if( playerBike != null )
				playerBike.isPaused = value;
			if( replayBikes != null ) {
				foreach( ReplayBike replayBike in replayBikes ) {
					replayBike.isPaused = value;
				}
			}

			timeSinceLastButtonPress = 0;
			m_isPaused = value;
			if( m_isPaused ) {
				SetTimeScale( 0f );
			} else {
				if( DebugSettings.instance.changeTimescale ) {
					SetTimeScale( DebugSettings.instance.timeScale );
				} else {
					SetTimeScale( 1f );
				}
			}
			Screen.sleepTimeout = value ? SleepTimeout.NeverSleep : SleepTimeout.SystemSetting;

			if( gameMode != GameMode.Gumbler && gameMode != GameMode.GumblerJam ) {
				if( value ) {
					DisableAutoPedal();
					// Showing the pause menu
					Debug.Log( "Pause." );

					if( gameMode == GameMode.Editor ) {
						TrackEditor.EditTrack();
					}
					else if( isWatchingReplay ) {
						EndScreenTools.ExitToMenu();
					} else if( popupSystem.IsEmpty() ) {
						preloadedPauseMenu.Show();
					}

					menuSystem.onBecomeEmptyDelegate += AllMenusDisappeared;
					popupSystem.menuStack.onBecomeEmptyDelegate += AllPopupsDisappeared;
					controls.Reset();
					hud.ShowHUD( false );
				} else {
					Debug.Log( "Unpause." );
				}
			}

			MonoSingleton<TurboNet>.instance.useLowResources = !value;
		}
	}

	public bool isReplayRacePaused {
		set {
			if( !isReplayingRace )
				return;

			MonoSingleton<TurboNet>.instance.useLowResources = value;
			if( replayBikes != null ) {
				foreach( ReplayBike replayBike in replayBikes ) {
					replayBike.isPaused = value;
				}
			}
			if( value ) {
				SetTimeScale( 0f );
			} else {
				if( DebugSettings.instance.changeTimescale ) {
					SetTimeScale( DebugSettings.instance.timeScale );
				} else {
					SetTimeScale( 1f );
				}
			}
			m_isPaused = value;
		}
	}

	public bool isJam { get { return gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam; } }
	public bool isQuickplay { get { return gameMode == GameMode.Quickplay; } }
	public bool isTimeAttack { get { return gameMode == GameMode.ReplayAttack; } }

	public bool isPlayingCareer {
		get {
			MainMenuItem menuItem = MainMenuItemList.activeMainMenuItem;
			return ( gameMode == GameMode.Career && ( menuItem is DivisionItem || menuItem is BossItem ) )
				|| ( gameMode == GameMode.Mission && menuItem is MissionItem );
		}
	}

	public void DisableAutoPedal() {
		isAutoPedalEnabled = false;
	}

	public bool isHeadStartAllowedOnTrack {
		get {
			if( !isPlayingCareer )
				return false;
			return Divisions.instance.currentDivision != Divisions.tutorial;
		}
	}

	public bool isHintAllowedOnTrack {
		get {
			if( !isHeadStartAllowedOnTrack )
				return false;
			return !( MainMenuItemList.activeMainMenuItem is MissionItem );
		}
	}
	#endregion

	void AllMenusDisappeared() {
		MonoSingleton<MenuSystem>.instance.onBecomeEmptyDelegate -= AllMenusDisappeared;
		if( MonoSingleton<MenuSystem>.instance.IsEmpty()
			&& MonoSingleton<PopupSystem>.instance.IsEmpty() ) {
			hud.ShowHUD( true );
		}
	}

	void AllPopupsDisappeared() {
		MonoSingleton<PopupSystem>.instance.menuStack.onBecomeEmptyDelegate -= AllPopupsDisappeared;
		if( MonoSingleton<MenuSystem>.instance.IsEmpty()
			&& MonoSingleton<PopupSystem>.instance.IsEmpty() ) {
			hud.ShowHUD( true );
		}
	}

	void OnApplicationPause( bool pause ) {
		if( pause ) {
			if( MonoSingleton<MenuSystem>.instance.IsEmpty()
				&& MonoSingleton<PopupSystem>.instance.IsEmpty()
				&& !isWatchingReplay
				&& !SceneLoader.isLoading
				&& MonoSingleton<LogicSystem>.instance.isRaceClockRunning
				&& !MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine
				&& gameMode != GameMode.Editor ) {

				isPaused = true;
			}
			if( gameMode == GameMode.Career && MainMenuItemList.activeMainMenuItem is DivisionItem ) {
				DivisionItem item = MainMenuItemList.activeMainMenuItem as DivisionItem;
				if( item.division.areAttemptsDirty ) {
					MonoSingleton<GameProgress>.instance.Save( false );
				}
			}
		}
	}

	void OnApplicationFocus( bool focus ) {
		OnApplicationPause( !focus );
	}

	protected override void Init() {
		base.enabled = false;
		gameMode = GameMode.Career;
		restartsThisRace = 0;
		isLevelLoaded = false;
		playedUserIds = null;
		isEasyMode = false;
		isPaused = false;
		controls = new Controls( hud );
		timeSinceLastButtonPress = 0;
		volume = Config.instance.enableSound ? 1 : 0;

		// Do this earlier than anything else so emoji support gets initialized sooner.
		MonoSingleton<GameProgress>.EnsureExistance();
	}

	#region Direct control

	public void SetTimeScale( float timeScale ) {
		Time.timeScale = timeScale;
		if( timeScale == 0f ) {
			Time.fixedDeltaTime = 0.016666668f; // 60fps
		} else {
			Time.fixedDeltaTime = Mathf.Max( Time.timeScale / 60f, 0.001f );
		}
	}

	private FpsStats m_fpsRecorder;
	private FpsStats fpsRecorder {
		get {
			return m_fpsRecorder ?? (m_fpsRecorder = new FpsStats());
		}
	}

	#endregion

	#region Preloaded classes and menus
	private PauseMenu preloadedPauseMenu;
	private EndScreenMenu preloadedEndScreenMenu;
	public MiniShop preloadedMiniShop;
	public NewBikeMenu preloadedNewBikeMenu;
	public CelebrationMenu preloadedCelebrationMenu;
	private UpgradePopup upgradePopup;
	#endregion

	public Bike GetBike( int index ) {
		return allBikes[index];
	}

	public ReplayBike GetReplayBike( int index ) {
		return replayBikes[index];
	}

	public void RestartBike( PlayerBike bike, Vector2 position, bool atStart ) {
		DisableAutoPedal();
		bike.ResetBike( position, atStart ? level.GetBikeStartRotation() : Quaternion.identity );
		bike.UpdatePhysics();
		bikeAction.Reset( playerBike, controls );
	}

	public PlayerBike playerBike { get; private set; }

	[System.NonSerialized]
	public List<Bike> allBikes = new List<Bike>();
	[System.NonSerialized]
	public List<ReplayBike> replayBikes = new List<ReplayBike>();
	[System.NonSerialized]
	public Dictionary<Profile, Bike> profileToBike = new Dictionary<Profile, Bike>();

	public MutableDictionary environmentInfo { get; private set; }
	public IList<string> playedUserIds { get; private set; }
	public bool isEasyMode { get; private set; }

	/// <summary>
	/// Tells if the player is racing against him/herself.
	/// </summary>
	public bool isPlayingAgainstMyself {
		get { return settings.isPlayingAgainstMyself; }
	}
	public GameMode gameMode { set; get; }
	public bool isRacingAce { get; private set; }

	public RaceLeaderboard raceLeaderboard { get; private set; }

	public Level level { get; private set; }
	public Controls controls { get; private set; }

	public int replayBikeCount {
		get { return replayBikes.Count; }
	}

	private bool shouldPreloadCelebrationMenu {
		get {
			BossItem boss = MainMenuItemList.activeMainMenuItem as BossItem;
			DivisionItem div = MainMenuItemList.activeMainMenuItem as DivisionItem;
			bool workingTowardsBoss = boss != null;
			bool workingTowardsLevelup = div != null && div.division.CountCompletedTracks() == div.division.tracks.Count - 1;
			bool workingTowardsSpecialLevelup = PublicProfile.GetMe().level >= 39 && !MonoSingleton<PrivateProfile>.instance.HasSeen( "level_40_celebration" );
			return workingTowardsBoss || workingTowardsLevelup || workingTowardsSpecialLevelup;
		}
	}

	static bool shouldShowBackflipInformation {
		get {
			MissionItem mission = MainMenuItemList.activeMainMenuItem as MissionItem;
			return mission != null && mission.mission.trackDesc.numBackflipsRequired > 0 && !MonoSingleton<GameProgress>.instance.hasUnlockedBackflips;
		}
	}

	void FixedUpdate() {
		if( !isLevelLoaded )
			return;
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;

		// Update the input controller first so we always have the latest state of the user action.
		controls.Update();
		DisableHUDButtonsForExternalControls();

		if( !isAutoPedalEnabled && isTouchingScreen && !hud.gameHandicap.isHovering	&& !controls.state.pause && !controls.state.restart
			&& MonoSingleton<MenuSystem>.instance.IsEmpty()
			&& MonoSingleton<PopupSystem>.instance.IsEmpty()
			&& !MonoSingleton<MenuSystem>.instance.IsTransitioning()
			&& !MonoSingleton<PopupSystem>.instance.IsTransitioning()
			&& !SceneLoader.isLoading
			&& logicSystem.countdownTime == 0 ) {
			isAutoPedalEnabled = true;
			logicSystem.FinishCountdown();
		}

		if( MonoSingleton<PopupSystem>.instance.IsEmpty()
			&& MonoSingleton<MenuSystem>.instance.IsEmpty() ) {
			if( controls.state.pause ) {
				isPaused = true;
				if( gameMode == GameMode.Gumbler || gameMode == GameMode.GumblerJam ) {
					return; // Don't save when pausing these modes
				}
				PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
				if( privateProfile.isDirty ) {
					privateProfile.Save( false );
				}
				return;
			} else if( controls.state.restart ) {
				if( OnClickRestart() ) {
					return; // Only skip the rest of the updates if we actually restarted.
				}
			}
		}

		if( isPaused ) {
			if( MonoSingleton<DynamicPerspective>.instance.isSupported ) {
				// Allow the camera to follow the player bike when he is supposed to crash.
				bikeCamera.UpdateCamera();
			}
			return;
		}

		float replayTime = logicSystem.replayTime;
		if( playerBike != null && !logicSystem.isLevelFinished ) {

			if( isAutoPedalEnabled && !logicSystem.hasCrossedFinishLine ) {
				if( playerBike.hasCrashed ) {
					controls.state.throttle = false;
				} else {
					controls.state.throttle = !controls.state.brake && !controls.state.idle;
				}
			}

			if( !playerBike.hasCrashed && !playerBike.isDoingTrick && !logicSystem.hasCrossedFinishLine ) {
				bikeAction.Update( playerBike, controls );
			}

			if( controls.state.trick ) {
				if( logicSystem.trackRamp.isGateOpen ) {
					playerBike.OnPressTrick();
				}
			} else if( playerBike.isDoingTrick && !playerBike.isEndingTrick ) {
				playerBike.EndTrick();
			}
			playerBike.UpdatePhysics();
			playerBike.SaveReplayFrame( replayTime );
			playerBike.soundController.UpdateSounds( playerBike.isThrottling );
		}

		for( int index = 0; index < replayBikes.Count; index++ ) {
			ReplayBike replayBike = replayBikes[index];
			replayBike.LoadFrame( replayTime );
		}

		bikeCamera.UpdateCamera();

		if( !logicSystem.trackRamp.isGateOpen && playerBike != null ) {
			playerBike.StopWheels();
		}

		logicSystem.Tick();
	}

	private bool OnClickRestart() {
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
		if( logicSystem.isAllowedToRestart == true ) {
			isPaused = false;
			PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
			privateProfile.IncrementHasSeen( "restart_tutorial", 5 );
			RestartLevel();
			return true;
		}
		return false;
	}

	protected override void OnDestroy() {
		base.OnDestroy();
		if( currentTrackDescriptor != null ) {
			currentTrackDescriptor.environment = originalEnvironment;
		}
		SetTimeScale( 1f );
		fpsRecorder.StopRecording( currentTrackDescriptor, gameMode );
		if( MonoSingleton<TurboNet>.hasInstance ) {
			MonoSingleton<TurboNet>.instance.useLowResources = false;
		}
		if( MonoSingleton<MenuSystem>.hasInstance ) {
			MonoSingleton<MenuSystem>.instance.onBecomeEmptyDelegate -= EndRaceMenusDisappeared;
		}
	}

	private bool isTouchingScreen
	{
		get {
			bool isTouchingScreen = Input.touchCount > 0;
			return isTouchingScreen;
		}
	}

	void PrintGameInfo() {
	}

	void Update()
	{
		if (!isLevelLoaded)
			return;
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;

		PrintGameInfo();

		if( Input.GetKeyUp( KeyCode.Escape ) && !SceneLoader.isLoading &&
			!MonoSingleton<MenuSystem>.instance.IsActive() && !MonoSingleton<PopupSystem>.instance.IsActive() ) {
			isPaused = true;
			return;
		}

		if( isPaused ) {
			controls.Update();
			DisableHUDButtonsForExternalControls();

			bool isTransitioningScreen = MonoSingleton<MenuSystem>.instance.IsTransitioning() || MonoSingleton<PopupSystem>.instance.IsTransitioning();
			bool shouldUnpause = ( !isTouchingScreen || isTransitioningScreen ) && !controls.state.isAnyUnpauseButtonPressed || ( playerBike != null && playerBike.isRagdollEnabled ) || isWatchingReplay;
			if( shouldUnpause && MonoSingleton<MenuSystem>.instance.IsEmpty() && MonoSingleton<PopupSystem>.instance.IsEmpty() ) {
				isPaused = false;
				if( controls.state.pause ) {
					isPaused = true; // Stay pasued
					PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
					if( privateProfile.isDirty ) {
						privateProfile.Save( true );
					}
				} else if( controls.state.restart ) {
					OnClickRestart();
				}
			}
			return;
		}

		fpsRecorder.Update( Time.deltaTime, (float)Time.timeScale );

		if( playerBike != null ) {
			if( !playerBike.hasCrashed ) {
				if( logicSystem.isRaceClockRunning && !logicSystem.isLevelFinished ) {
					if( !controls.state.throttle && !playerBike.isUsingRocket && !controls.state.up && !controls.state.down && playerBike.riderVelocity.sqrMagnitude < 25f )
						timeSinceLastButtonPress += Time.deltaTime;
					else
						timeSinceLastButtonPress = 0;
					if( timeSinceLastButtonPress > 10f && pauseOnInactive && DebugSettings.instance.pauseOnInactive
						&& !logicSystem.hasCrossedFinishLine && gameMode != GameMode.Editor ) {
						isPaused = true;
					}
				}

				if( controls.state.powerup && logicSystem.canUseRocket && !logicSystem.hasCrossedFinishLine && ( MonoSingleton<VirtualItemList>.instance.rockets.UseRocket() == true ) ) {
					if( logicSystem.isRaceClockRunning == false ) {
						logicSystem.FinishCountdown();
						isAutoPedalEnabled = true;
					}
					playerBike.UseRocket();
					logicSystem.didUseRocket = true;
					logicSystem.rocketsUsed++;
					hud.UpdateRocketCount();

					// Increment total rockets used
					TurboVariables turboVariables = MonoSingleton<TurboVariables>.instance;
					int totalRocketsUsed = turboVariables.GetPersistentVariable<int>("total_rockets_used", 0);
					turboVariables.SetPersistentVariable( "total_rockets_used", totalRocketsUsed + 1 );

					if( gameMode == GameMode.Career ) {
						MonoSingleton<Analytics>.instance.CacheCareerUsedRocket();
					}
				}
			} else {
				// If the player has crashed, he/she is unable to do stunts
				bikeAction.Reset( playerBike, controls );
			}
		}

		Bike bikeToJudge = bikeCamera.bike;
		Controls.InputController input;
		if( ( bikeToJudge as ReplayBike ) != null ) {
			input = Controls.FromReplay( (bikeToJudge as ReplayBike).replay ).state;
		} else {
			input = controls.state;
		}

		if( logicSystem.isRaceClockRunning && bikeToJudge != null && tutorialTriggers.Count > 0 ) {
			if( nextTutorialTriggerIndex < tutorialTriggers.Count ) {
				TrackItems.TutorialTriggerItem nextTarget = tutorialTriggers[nextTutorialTriggerIndex];
				if( activeTutorialTrigger == null ) {
					activeTutorialTrigger = nextTarget;
					nextTutorialTriggerIndex++;
				}
			}
			if( activeTutorialTrigger != null ) {
				activeTutorialTrigger.Update( input, bikeToJudge, level.track );
				if( activeTutorialTrigger.isCompleted ) {
					activeTutorialTrigger = null;
				}
			}
		}

		level.SetCameraViewSize( bikeCamera.camera );
		particlesCloseToEnd.UpdateParticles();
	}

	private void ResetLevelTriggers() {
		nextTutorialTriggerIndex = 0;
		activeTutorialTrigger = null;
		foreach( TrackItems.TutorialTriggerItem item in tutorialTriggers ) {
			if( item.trigger != null && item.trigger is TutorialIndicator ) {
				TutorialIndicator indicator = item.trigger as TutorialIndicator;
				indicator.Reset();
			}
		}
	}

	void DisableHUDButtonsForExternalControls() {
		if( controls.state.throttle && !hud.touchController.throttle ) {
			// User used keys to throttle, so disable all touch controls until touch input is used.
			if( hud.isShowingRaceButtons ) {
				hud.ShowRaceButtons( false );
			}
			if( isAutoPedalEnabled ) {
				DisableAutoPedal();
			}
		}
	}

	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	void UpdateEditorSaveBikeState()
	{
	}

	#region Level and track loading
	public static void StartLevel( GameMode gameMode, TrackDescriptor trackDesc, CareerOpponent opponent, GameSystemSettings settings ) {
		OpponentDetails[] opponents = new OpponentDetails[] { opponent.ToOpponentDetails(trackDesc) };
		StartLevel( gameMode, trackDesc, settings, opponents );
	}

	public static void StartLevel( GameMode gameMode, TrackDescriptor trackDesc, GameSystemSettings settings, params OpponentDetails[] opponents )
    {
		if (!Environments.EnvironmentExists(trackDesc.environment))
		{
			Alert.Show( Language.GetTranslatedText( "ALERT_MISSING_ENVIRONMENT_TITLE" ), Language.GetTranslatedText( "ALERT_MISSING_ENVIRONMENT_MESSAGE" ), Alert.Type.YesNo, delegate( MessagePopup popup, string action ) {
				if( action == "Yes" ) {
					Application.OpenURL( Game.appStoreUrl );
				}
			} );
			return;
		}
		if( MonoSingleton<GameSystem>.hasInstance ) {
			MonoSingleton<GameSystem>.instance.enabled = false;
		}
		if (Scenes.IsCurrentScene(Scenes.menuScene))
		{
			MonoSingleton<MenuSystem>.instance.Stash();
			MonoSingleton<PopupSystem>.instance.Stash();
		}
		MonoSingleton<Analytics>.instance.SendSwrveEvents();

		// Set all opponents back to start
		foreach( OpponentDetails opponent in opponents ) {
			opponent.Rewind();
		}

		if( gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam ) {
			MonoSingleton<TurboNet>.instance.jamEventManager.ClearOldCachedEvents( null );
		}

		JamEvent evnt = settings.evnt;
		if( gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam ) {
			string[] except = null;
			if( evnt != null && evnt.exists ) {
				except = new string[] { evnt.id };
			}
			MonoSingleton<TurboNet>.instance.jamEventManager.ClearOldCachedEvents( except );
		}

		SceneLoader.Arguments arguments = new SceneLoader.Arguments
		{
			track = trackDesc,
			gameMode = gameMode,
			evnt = evnt,
			gameSettings = settings,
			gameOpponents = opponents,
		};

		MonoSingleton<JamQuestManager>.instance.isChangeQuestEnabled = false;
		MonoSingleton<NinjaDownloader>.instance.isDownloadEnabled = false;
		MonoSingleton<QuickplayManager>.instance.CancelDownload();

		if( gameMode == GameMode.Jam && !GamePrefs.adjustPlayedJam ) {
			AdjustSDK.playedJam.Track();
			GamePrefs.adjustPlayedJam = true;
			GamePrefs.Save();
		}

		SceneLoader.Load( Scenes.gameScene, delegate() {
			GameSystem gameSystem = FindObjectOfType( typeof( GameSystem ) ) as GameSystem;
			gameSystem.gameMode = gameMode;
			gameSystem.LoadLevel( trackDesc, settings, opponents );
			gameSystem.controls.status = Controls.Status.Disabled;
		}, delegate {
			BossItem boss = MainMenuItemList.activeMainMenuItem as BossItem;
			if (boss != null && !settings.isPlayingOnLeaderboard)
            {
                BossDialoguePopup.ShowRaceStartScreen( boss );
			}
			else if (shouldShowBackflipInformation) {
				RaceInformationPopup.ShowRaceStartScreen( "MISSION_PROGRESSION_BACKFLIPS_TITLE", "TUTORIALBUBBLE_BACKFLIP_DESCRIPTION" );
            } else {
                MonoSingleton<GameSystem>.instance.controls.status = Controls.Status.Enabled;
                MonoSingleton<GameSoundManager>.instance.PlaySpeakerIntro(1.5f);
            }

			EndScreenMenu eMenu = MonoSingleton<GameSystem>.instance.preloadedEndScreenMenu;
			if( eMenu != null ) {
				eMenu.TakeScreenshot(); // depends on controls.status to be set properly
			}
			MonoSingleton<LogicSystem>.instance.startedCountdown = true;

			MonoSingleton<Analytics>.instance.TrackSwrveEventTrackStarted( "track.any.started" );

			if( MainMenuItemList.activeMainMenuItem is DivisionItem ) {
				MonoSingleton<Analytics>.instance.TrackSwrveEventTrackStarted( "track.division.started" );
			}
			else if( MainMenuItemList.activeMainMenuItem is BossItem ) {
				MonoSingleton<Analytics>.instance.TrackSwrveEventTrackStarted( "track.boss.started" );
			}
			else if( MainMenuItemList.activeMainMenuItem is MissionItem ) {
				MonoSingleton<Analytics>.instance.TrackSwrveEventTrackStarted( "track.mission.started" );
			}
			else if( MainMenuItemList.activeMainMenuItem is JamItem ) {
				MonoSingleton<Analytics>.instance.TrackSwrveEventTrackStarted( "track.jam.started" );
			}
		}, arguments );
	}

	public static MemoryStream ReadReplayBlobFile( string replayFile ) {
		if( replayFile == null || !File.Exists( replayFile ) ) {
			return null;
		}
		MemoryStream stream = null;
		using( FileStream fileStream = File.OpenRead( replayFile ) ) {
			// Find where the 'unpacked' data begins and decompress it
			int unpackedSize = (int)ZipUtil.GetFileSize( "blob", fileStream, true );

			if( unpackedSize > 0 ) {
				stream = new MemoryStream( unpackedSize );

				fileStream.Seek( 0, SeekOrigin.Begin ); // Just make sure the next file we open is not in the middle
				bool success = ZipUtil.UnpackFile( "blob", fileStream, stream, false );
				stream.Seek( 0, SeekOrigin.Begin );
				if( !success ) {
					stream.Close();
					return null;
				}
			}
		}
		return stream;
	}

	/// <summary>
	/// Loads the environment file with the given name and returns it.
	/// </summary>
	/// <returns>The environment.</returns>
	/// <param name="environment">Environment.</param>
	MutableDictionary LoadEnvironment( string environment ) {
		try {
			MutableDictionary _environmentInfo = new MutableDictionary( Paths.AppContentDataPath + "/Environments/" + environment + ".json" );
			return _environmentInfo;
		} catch( System.Exception e ) {
			throw new System.Exception( "Can't find environment \"" + environment + "\": " + e.ToString() );
		}
	}

	public void LoadLevel( TrackDescriptor trackDesc, GameSystemSettings settings, params OpponentDetails[] opponents ) {
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		DebugSettings debugSettings = DebugSettings.instance;
		GameABTests.UpdateHandicap();
		if( !debugSettings.enableOpponents ) {
			opponents = new OpponentDetails[0];
		}

		this.settings = settings;
		this.opponents = opponents;

		try {
			GameSoundManager gameSoundManager = MonoSingleton<GameSoundManager>.instance;

			/// TurboVariable
			MonoSingleton<TurboVariables>.instance.SetTempVariable( "restart_count", 0 );
			MonoSingleton<AdManager>.instance.numStartedRaces++;

			/// Environment Things
			string environment = Environments.GetLoadedEnvironment( trackDesc.environment );
			if( !string.IsNullOrEmpty( debugSettings.environment ) && debugSettings.environment != "default" ) {
				environment = debugSettings.environment;
			}
			originalEnvironment = trackDesc.environment;
			trackDesc.environment = environment;
			environmentInfo = LoadEnvironment( environment );

			string existingEnv = Environments.GetExistingEnvironment( originalEnvironment );

			if( environment != existingEnv ) {
				MutableDictionary env = LoadEnvironment( existingEnv );
				environmentInfo["ramp"] = env["ramp"];
			}

			SponsorSelector.Context context = SponsorSelector.Context.Default;
			if( environment == "mountain" || environment == "desert" ) {
				context = SponsorSelector.Context.Billboards;
			}

			SponsorSelector.SelectSponsor( context );

			/// General jobs before any track data is loaded
			currentTrackDescriptor = trackDesc;

			level = Instantiate( levelPrefab );
			level.name = "Track Layer";
			int backgroundVariantSeed = trackDesc.nameKey.GetHashCode(); // keep variant the same for all players
			level.LoadTrack( environmentInfo, trackDesc, gameMode, backgroundVariantSeed, settings.evnt );

			GameObject parallaxGO = new GameObject( "ParallaxLayer" );
			parallax = parallaxGO.AddComponent<ParallaxLayer>();
			parallax.Setup( bikeCamera, level.track, environmentInfo );

			level.PopulateTrack( environmentInfo );
			gameObjectPreloader.PreloadObject( level.finishLine.endGate.gameObject );

			particlesCloseToEnd = ParticlesCloseToEnd.Create( level.track );

			Material shadowMaterial = null;

			if( debugSettings.recordMovie ) {
				// Only for movie cutscenes
            } else if ( !isWatchingReplay && settings.areBikesEnabled ) {
				// Load player bike
				PublicProfile activeProfile = PublicProfile.GetMe();
				playerBike = Instantiate( bikePrefab );
				playerBike.name = bikePrefab.name;

				PlayerInformation playerInfo = activeProfile.playerInfo;
				if( gameMode == GameMode.Editor ) {
					VirtualItems.VirtualBikeItem editorBike = MonoSingleton<VirtualItemList>.instance.editorBike;
					playerInfo.bike = PlayerInformation.Bike.FromVirtualBike( editorBike, editorBike.skin );
					playerInfo.bikeStats = PlayerInformation.BikeStats.FromVirtualBike( editorBike );
				} else {
					if( debugSettings.bikeNumber > 0 ) {
						VirtualItems.VirtualBikeItem debugBike = MonoSingleton<VirtualItemList>.instance.bikes[debugSettings.bikeNumber - 1];
						playerInfo.bike = PlayerInformation.Bike.FromVirtualBike( debugBike, debugBike.skin );
					}
				}

				playerBike.replayRecorder = new ReplayRecorder( playerBike, playerInfo );
				playerBike.Setup( level, environmentInfo, playerInfo );
				allBikes.Add( playerBike );
				profileToBike[activeProfile] = playerBike;
			}

			if( settings.areBikesEnabled ) {
				LoadReplays( trackDesc, environmentInfo, shadowMaterial );
			}
			UpdateBikesZPositions();

			float centerZ = 0;
			if( playerBike != null ) {
				centerZ = ( playerBike.bikeTransform.localPosition.z );
			} else {
				centerZ = ( replayBikes[0].bikeTransform.localPosition.z );
			}

			if( settings.areItemsEnabled && !trackDesc.isPremiumTrack ) {
				level.CreateItems( centerZ );
			}

			if( isHintAllowedOnTrack && replayBikes.Count > 0 ) {
				Replay fastestReplay = null;
				foreach( ReplayBike replayBike in replayBikes ) {
					if( fastestReplay == null || replayBike.replay.finishTime < fastestReplay.finishTime ) {
						fastestReplay = replayBike.replay;
					}
				}
				level.CreateReplayLine( fastestReplay, centerZ );
			}

			TrackItems.SupermanTrigger supermanTrigger;
			List<TrackItems.TutorialTriggerItem> tutorialTriggers;
			level.FindTriggerItems( out supermanTrigger, out tutorialTriggers );

			this.supermanTrigger = supermanTrigger;
			this.tutorialTriggers = tutorialTriggers;

			level.BuildTutorialDotLines( tutorialTriggers );

			FindTimeToBeat();
			level.SetCameraViewSize(bikeCamera.GetComponent<Camera>());

			raceLeaderboard = new RaceLeaderboard( currentTrackDescriptor.boardId.id );

			ReplayRecorder playerReplayRecorder = playerBike == null ? null : playerBike.replayRecorder;
			gameSoundManager.SetupRaceSounds( environmentInfo, playerReplayRecorder );
			if( playerReplayRecorder != null ) {
				bool shouldCompress = gameMode != GameMode.Editor;
				playerReplayRecorder.OpenFileForWriting( currentTrackDescriptor.filename, shouldCompress );
			}

			hud.gameHandicap.Init();
			hud.gameHandicap.gameObject.SetActive( isHintAllowedOnTrack || isHeadStartAllowedOnTrack );

			ResetLevel();

			//Temporary Fix
			if( playerBike != null )
				MonoSingleton<LogicSystem>.instance.startedCountdown = true;
			
			bikeCamera.Setup( level.track, parallax, playerBike);
			hasRestarted = false;

			hud.CreateOpponentArrow( playerBike, replayBikes.Count );
			if( isHintAllowedOnTrack || isHeadStartAllowedOnTrack ) {
				hud.gameHandicap.RefreshState();
			}

			PreloadPauseMenu( trackDesc );
			PreloadEndScreenMenu( trackDesc );
			PreloadMiniShop();
			if (MainMenuItemList.activeMainMenuItem is BossItem) {
				PreloadNewBikeMenu();
			}
			if (shouldPreloadCelebrationMenu) {
				PreloadCelebrationMenu();
			}

			TopBar.EnsureExistence();
			isLevelLoaded = true;
			base.enabled = true;

			for (int i = 0; i < allBikes.Count; i++)
			{
				allBikes[i].SetPlayerStartNumber(allBikes.Count - i - 1);
			}

			hud.LevelLoaded();
			hud.startUi.SetBikesToFollow( allBikes );
			if (gameMode != GameMode.Editor) {
				GameAchievements.NewLevel();
				IncreaseAttempts();
				TrackRaceStart();
				fpsRecorder.StartRecording();
			}

			// no idea why we need this, but we sure do.
			GameObject goo = GameResources.LoadPrefab("TrackUserInfo") as GameObject;
			goo.SetActive(false);

			if (MonoSingleton<MenuSystem>.hasInstance == true && MonoSingleton<MenuSystem>.instance.IsEmpty())
			{
				hud.ShowHUD(true);
			}

			if (gameMode == GameMode.Career)
			{
				var downloader = MonoSingleton<TurboNet>.instance.humanOpponentDownloader;
				downloader.DownloadReplayOnTrack(currentTrackDescriptor.trackIndex + 1, this.isRacingAce);
			}

			// Show upgrade popup.
			if( gameMode == GameMode.Career &&
				(MainMenuItemList.activeMainMenuItem is DivisionItem || MainMenuItemList.activeMainMenuItem is BossItem) ) {
				upgradePopup = MonoSingleton<PopupSystem>.instance.CreatePopup<UpgradePopup>();
				upgradePopup.Init( currentTrackDescriptor );
				upgradePopup.destroyOnPopOut = false;
				upgradePopup.onPop = () => {
					controls.status = Controls.Status.Enabled;
				};
				upgradePopup.gameObject.SetActive( false );
			}

			VirtualItemList vil = MonoSingleton<VirtualItemList>.instance;
			vil.bestUnlockedBikeAtRaceStart = vil.bestUnlockedBike;

			GameResources.FreeMemoryForGameplay();

			LogicSystem logic = MonoSingleton<LogicSystem>.instance;
			logic.trackRamp.SetupConstraints(playerBike, level);
		} catch( System.Exception e ) {
			Debug.LogException( e );
			string message = "Something went wrong when loading " + gameMode + " track " + trackDesc.name + " (" + trackDesc.filename + ").";
			BugReportUtil.SendReport( "LoadLevel", message, e );
			SceneLoader.loadingScreenEnabled = false;
			if( gameMode == GameMode.Gumbler || gameMode == GameMode.GumblerJam ) {
				SceneLoader.Load( Scenes.menuScene, delegate() {
					Alert.Show( "Error", e.Message, Alert.Type.Ok, delegate( MessagePopup popup, string action ) {
					} );
				} );
			} else {
				SceneLoader.Load( Scenes.menuScene, delegate () {
					MonoSingleton<MenuSystem>.instance.Push( "MainMenu" );
					string alertMessage = Language.GetTranslatedText( "ALERT_LOADGAME_ERROR" );
					if( e is ReplayRecorderException ) {
						alertMessage = Language.GetTranslatedText( "ALERT_SAVEREPLAY_ERROR" );
					}
					Alert.ShowAndReportError( alertMessage, e );
				} );
			}
		}
	}

	void LoadReplays( TrackDescriptor trackDesc, MutableDictionary environmentInfo, Material shadowMaterial ) {
		string replayLoadError = null;
		for( int i = 0; i < opponents.Length; i++ ) {
			OpponentDetails opponent = opponents[i];

			ReplayBike replayBike = null;
			string error = null;

			if( DebugSettings.instance.recordMovie ) {
				replayBike = LoadMovieOpponentReplay();
			} else if( gameMode == GameMode.Career || gameMode == GameMode.Mission ) {
				try {
					replayBike = ReplayBike.LoadFromZipFile( opponent.replayZipFile, opponent.replayFilename, replayBikePrefab );
					replayBike.CopyCareerOpponentPlayerInfo( opponent.profile );
				} catch( System.Exception ex ) {
					if( MainMenu.hasEnteredOnce )
						throw;
					error = ex.Message ?? ex.ToString();
				}
			} else if( gameMode == GameMode.Quickplay ) {
				try {
					if( opponent.stream != null ) {
						replayBike = ReplayBike.LoadFromStream( opponent.stream, replayBikePrefab );
					} else if( !string.IsNullOrEmpty( opponent.replayZipFile ) ) {
						replayBike = ReplayBike.LoadFromZipFile( opponent.replayZipFile, opponent.replayFilename, replayBikePrefab );
						replayBike.CopyCareerOpponentPlayerInfo( opponent.profile );
					} else {
						replayBike = ReplayBike.LoadFromFile( opponent.replayFilename, replayBikePrefab );
					}
				} catch( System.Exception ex ) {
					error = ex.Message ?? ex.ToString();
				}
			} else if( gameMode == GameMode.ReplayAttack || gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam || gameMode == GameMode.Gumbler || gameMode == GameMode.Editor ) {
				try {
					replayBike = ReplayBike.LoadFromStream( opponent.stream, replayBikePrefab );
				} catch( System.Exception ex ) {
					error = ex.Message ?? ex.ToString();
				}
			} else {
				Debug.LogError( "REPLAY LOADING IS NOT IMPLEMENTED FOR THIS GAME MODE." );
			}

			if( error != null ) {
				Debug.LogWarning( "Failed to load replay. " + error );
				replayLoadError = replayLoadError ?? error;
			}

			// Attempt to remove itself so that if any replays exist, all players will race.
			if( replayBike == null ) {
				List<OpponentDetails> replayBikesList = new List<OpponentDetails>( opponents );
				replayBikesList.RemoveAt( i );
				opponents = replayBikesList.ToArray();
				i--;
				continue;
			}

			replayBike.Setup( level.track, environmentInfo, replayBike.playerInformation );
			replayBikes.Add( replayBike );
			allBikes.Add( replayBike );
			profileToBike[opponent.profile] = replayBike;
		}

		if( isWatchingReplay && opponents.Length == 0 ) {
			// At this point we should have removed all the bad replays to make sure we display something
			throw new System.Exception( "Failed to load any replay. " + replayLoadError );
		}
	}
	#endregion

	#region Bike positioning
	public void UpdateBikesZPositions() {
		int totalPositions = Mathf.Max( allBikes.Count, 2 );

		// Make sure we have an even number of positions so we don't get a bike in the dead middle of the track.
		totalPositions += ( totalPositions % 2 );

		for( int bikeIndex = 0; bikeIndex < totalPositions; bikeIndex++ ) {
			if( bikeIndex >= allBikes.Count ) {
				continue;
			}
			Bike bike = allBikes[bikeIndex];
			Vector3 localPosition = bike.bikeTransform.localPosition;
			localPosition.z = GetBikeZPosition( bikeIndex, totalPositions );
			bike.bikeTransform.localPosition = localPosition;
		}
	}

	public float GetBikeZPosition( int index, int numPositions ) {
		float minZ = -level.track.driveAreaWidth;
		float maxZ = 0;
		float position = ( index + 1f ) / ( numPositions + 1f );

		float zPosition = Mathf.Lerp( minZ, maxZ, position );

#if !UNITY_EDITOR && !UNITY_STANDALONE_OSX
		// These particular numbers were found with a ratio of Desired * 2.28 = (loaded-screen-width-with-screenshot / loaded-screen-width-without-screenshot).
		if( currentTrackDescriptor.environment == "favela" && numPositions == 4 ) {
			float offset = 1.85f;
			if( index == 1 ) {
				zPosition -= offset;
			} else if( index == 2 ) {
				zPosition += offset;
			}
		}
#endif

		return zPosition;
	}

	#endregion

	#region Replays
	#region Attack Replays

	private ReplayBike LoadMovieOpponentReplay() {
		return null;
	}

	#endregion

	#region Player Replays
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	void LoadMoviePlayerReplay()
	{
	}
	#endregion
	#endregion

	void FindTimeToBeat() {
		// Find the time oposing bike should beat
		ReplayBike fastestReplay = null;
		if( replayBikes.Count > 0 ) {
			foreach( ReplayBike replayBike in replayBikes ) {
				if( fastestReplay == null || replayBike.finishTime < fastestReplay.finishTime ) {
					fastestReplay = replayBike;
				}
			}
		}
		if( fastestReplay ) {
			timeToBeat = fastestReplay.finishTime;
		} else {
			timeToBeat = null;
		}
	}

	void ResetLevel() {
		didPlayerWin = false;
		didShowEndScreenMenu = false;
		willRestartAfterReplayIsRecorded = false;

		DisableAutoPedal();
		if( playerBike != null ) {
			bikeAction.Reset( playerBike, controls );
		}

		int followReplayBike = DebugSettings.instance.followReplayBikeNumber;
		if( followReplayBike >= 0 ) {
			if( followReplayBike < replayBikes.Count ) {
				bikeCamera.FollowBike( replayBikes[DebugSettings.instance.followReplayBikeNumber] );
			} else {
				DebugLog.Log( debugGroup, DebugLog.Level.Verbose, "Debug setting wants to follow replay bike {0} but there are {1} replays. Following player instead.", followReplayBike, replayBikes.Count );
			}
		} else if( playerBike != null ) {
			// Default is following player
			bikeCamera.FollowBike( playerBike );
		} else if( settings.areBikesEnabled ) {
			// Or replay bike
			ReplayBike replayBike = replayBikes[0];
			if( settings.shouldFollowTheFastestReplay && settings.isWatchingReplay ) {
				float lowestTime = float.MaxValue;
				for( int i = 0; i < replayBikes.Count; i++ ) {
					float time = replayBikes[i].replay.finishTime;
					if( RaceTimeUtil.IsValid( time ) && time < lowestTime ) {
						lowestTime = time;
						replayBike = replayBikes[i];
					}
				}
			}
			bikeCamera.FollowBike( replayBike );
		}

		for( int i = 0; i < replayBikes.Count; i++ ) {
			replayBikes[i].RestartFromBeginning();
		}
		UpdateHandicap();
		FindTimeToBeat();

		// Start record/replay session if a race has begun (this fixes the pause state not getting updated in certain scenarios)
		if( playerBike != null ) {
			if( playerBike.replayRecorder != null ) {
				playerBike.replayRecorder.RestartRace();
			}
			if( playerBike.bmxBike.engine != null
				&& playerBike.bmxBike.brakes != null
				&& playerBike.bmxBike.gyro != null ) {
				RestartBike( playerBike, level.GetBikeStartPosition( playerBike ), true );
			}
			controls.state.Clear();
		}

		MonoSingleton<LogicSystem>.instance.ResetSystem();
		if( playerBike != null ) {
			playerBike.bmxBike.bike.SatisfyConstraints();
			playerBike.bmxBike.bike.ClearVelocity();
		}
		timeSinceLastButtonPress = 0;

		// Sound related things.
		GameSoundManager gameSoundManager = MonoSingleton<GameSoundManager>.instance;
		gameSoundManager.FollowTransform( bikeCamera.soundCaptureTransform );
		gameSoundManager.ResetSounds();
		gameSoundManager.ResetAmbient( environmentInfo );

		isPaused = false;
		if( raceLeaderboard != null ) {
			raceLeaderboard.RefreshLeaderboardIfNeeded( 10 * 60 ); // check for updates after 10 min
		}

		level.Reset();

		SetTimeScale( 1f );
		ResetLevelTriggers();

		MonoSingleton<TurboNet>.instance.useLowResources = true;
	}

	public void UpdateHandicap() {
		float headStartTime = 0f;
		if( isHeadStartAllowedOnTrack || ( DebugSettings.instance.headStartSeconds > 0 ) ) {
			headStartTime = hud.gameHandicap.headStartTime;
		}
		for( int index = 0; index < replayBikes.Count; index++ ) {
			replayBikes[index].slowDownSeconds = headStartTime;
		}
		level.SetReplayLineActive( isHintAllowedOnTrack && hud.gameHandicap.isGuideLineUnlocked && hud.gameHandicap.isHandicapEnabled );

		FindTimeToBeat();
	}

	#region Ghost Replays
	public void UseRecordedAsReplay() {
		settings.isPlayingAgainstMyself = true;
		if( replayPlayerBike == null ) {
			LoadReplayPlayerBike();
		}
		if( replayPlayerBike == null ) {
			return;
		}

		if( replayBikes != null && replayBikes.Count >= 2 ) {
			// Make sure we don't race against more than 1 replay and so we don't
			// sometimes race against ourselves and sometimes against other replays.
			int replayBikeIndex = replayBikes.FindIndex( ( ReplayBike bike ) => bike != replayPlayerBike );
			ReplayBike otherReplayBike = replayBikes[replayBikeIndex];
			RemoveReplayBike( otherReplayBike );
		}

		PublicProfile me = PublicProfile.GetMe();
		bool noOpponents = opponents == null || opponents.Length == 0;

		// If we have no opponents or the current opponent is the same as ourselves, replace it with our ghost bike
		if( noOpponents || opponents[0].profile.userId != me.userId ) {
			if( noOpponents ) {
				opponents = new OpponentDetails[1];
			}

			Profile profile = new Profile( me );
			opponents[0] = new OpponentDetails( profile );
			// the name field is only used for non-careers. We always want to display our own name in HeadToHead
			opponents[0].name = profile.name = Language.GetTranslatedText( "GENERAL_PLAYER_DEFAULT_NAME_REFLECTIVE" );

			profileToBike[profile] = replayPlayerBike;
			if( noOpponents ) {
				// Add opponent to list if it doesnt exist as we display the head to head boxes
				// in the time trial screen using this list, probably a bad idea.
				hud.startUi.AddRider( profile, 0, isOpponent: true );
			} else {
				hud.startUi.SetRiderProfile( profile, 0 );
			}
		}

		Vector3 localPosition = replayPlayerBike.bikeTransform.localPosition;
		localPosition.z = GetBikeZPosition( 1, 2 ); // always put it in the front
		replayPlayerBike.bikeTransform.localPosition = localPosition;

		replayPlayerBike = null;
	}
	#endregion

	void TrackRaceStart() {
		TrackRaceRestart();
	}
	void TrackRaceRestart() {
		if( gameMode == GameMode.Career ) {
			MonoSingleton<Analytics>.instance.SendCareerTrackAttempt( currentTrackDescriptor );
		}
	}

	void IncreaseAttempts() {
		if( !currentTrackDescriptor.hasLeaderboard ) {
			return;
		}
		if( gameMode == GameMode.Career ) {
			DivisionItem division = MainMenuItemList.activeMainMenuItem as DivisionItem;
			if( division != null && !division.division.IsTrackCompleted( currentTrackDescriptor ) ) {
				GameProgress.TrackProgress trackProgress = division.division.GetTrackProgress( currentTrackDescriptor );
				if( GamePrefs.canShowUpgradePopup ) {
					trackProgress.validRestartsSinceShowingUpgradePopup++;
				}
				trackProgress.careerAttempts++;
				division.division.SetAttemptsDirty();
				DebugLog.Log( "human-opponent", DebugLog.Level.Verbose, "careerAttempts={0}", trackProgress.careerAttempts );
			}

			BossItem boss = MainMenuItemList.activeMainMenuItem as BossItem;
			if( boss != null && !boss.isCompleted ) {
				boss.progress.restarts++;

				if( GamePrefs.canShowUpgradePopup ) {
					boss.progress.validRestartsSinceShowingUpgradePopup++;
				}
			}
		} else if( gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam ) {
			PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
			privateProfile.jamAttempts.IncreaseAttempts( currentTrackDescriptor );
			privateProfile.totalJamAttempts++;
			privateProfile.isDirty = true;

			MonoSingleton<TurboNet>.instance.jamManager.SetAttemptsDirty();
		}
	}

	public static void SaveProgress() {
		MonoSingleton<Wallet>.instance.Save(true);
		MonoSingleton<TurboVariables>.instance.SaveIfDirty();
		MonoSingleton<GameProgress>.instance.Save(true);
		PublicProfile.GetMe().Save(true);
		MonoSingleton<PrivateProfile>.instance.Save(true); // Also save pending rewards
	}

	public void RestartLevel() {
		if( MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine && !MonoSingleton<LogicSystem>.instance.isLevelFinished ) {
			if( !willRestartAfterReplayIsRecorded ) {
				EndScreenTools.WaitForReplayRecording(this, EndScreenTools.RestartTrack);
				willRestartAfterReplayIsRecorded = true;
			}
			return;
		}

		// there are two ways to restart: after reaching the finish line, and before.
		float movedPastStartDistance = 0;
		restartsThisRace++;
		isRestartingLevel = true;

		if (playerBike != null)
		{
			movedPastStartDistance = playerBike.riderPosition.x - level.GetBikeStartPosition(playerBike).x;
		}

		hud.RestartLevel();
		hud.ShowHUD( true );
		hud.startUi.SetBikesToFollow( allBikes );

		GameAchievements.Restarted();
		if( movedPastStartDistance > 60 || MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine ) {
			if( gameMode != GameMode.Editor ) {
				IncreaseAttempts();
				TrackRaceRestart();
				MonoSingleton<Analytics>.instance.SendCachedEvents( currentTrackDescriptor );
				if( upgradePopup != null && GamePrefs.canShowUpgradePopup ) {
					upgradePopup.IncrementSessionLosingStreak();
				}
				MonoSingleton<AdManager>.instance.ShowAd( "restart_race", null );
			}
		}

		if( replayPlayerBike != null ) {
			RemoveReplayBike( replayPlayerBike );
			replayPlayerBike = null;
		}
		try {
			ResetLevel();
		} catch( ReplayRecorderException ex ) {
			Debug.LogException( ex );
			string message = "Something went wrong when loading " + gameMode + " track " + currentTrackDescriptor.name + " (" + currentTrackDescriptor.filename + ").";
			BugReportUtil.SendReport( "ResetLevel", message, ex );
			SceneLoader.loadingScreenEnabled = false;
			SceneLoader.Load( Scenes.menuScene, delegate () {
				MonoSingleton<MenuSystem>.instance.Push( "MainMenu" );
				Alert.ShowAndReportError( Language.GetTranslatedText( "ALERT_SAVEREPLAY_ERROR" ), ex );
			} );
			return;
		}
		bikeCamera.RestartFromBeginning();

		if( playerBike != null ) {
			bikeCamera.FollowBike( playerBike );
			bool playerVisible = !DebugSettings.instance.hideBikes;
			playerBike.gameObject.SetActive( playerVisible );
			profileToBike[PublicProfile.GetMe()] = playerBike;
		}

		Screen.sleepTimeout = SleepTimeout.SystemSetting;
		controls.status = Controls.Status.Enabled;
		hasRestarted = true;

		bool showedUpgradePopup = false;
		if( upgradePopup != null ) {
			showedUpgradePopup = upgradePopup.ShowPopupIfNeeded();
			if( showedUpgradePopup ) {
				controls.status = Controls.Status.Disabled;
			}
		}
		if( isHintAllowedOnTrack || isHeadStartAllowedOnTrack ) {
			hud.gameHandicap.RefreshState( !showedUpgradePopup );
		}

		particlesCloseToEnd.ResetParticles();
		fpsRecorder.StartRecording();
		System.GC.Collect();

		if( preloadedEndScreenMenu == null ) {
			PreloadEndScreenMenu( currentTrackDescriptor );
		}

		isRestartingLevel = false;
	}

	/// Taken from: http://answers.unity3d.com/questions/507097/memory-probing.html
	[System.Diagnostics.Conditional("TURBO_DEBUG")]
	void PrintLoadedTextures()
	{
		if (DebugSettings.instance.printLoadedTextures)
		{
			UnityEngine.Object[] textures = Resources.FindObjectsOfTypeAll(typeof(Texture));
			Debug.LogWarning(textures.Length + " textures loaded:\n");
			int numNamedTextures = 0;
			for (int i = 0; i < textures.Length; ++i)
			{
				Texture texture = textures[i] as Texture;
				if (string.IsNullOrEmpty(texture.name))
					continue;
				Debug.LogWarning(texture.name + "\n");
				numNamedTextures++;
			}
			Debug.LogWarning(numNamedTextures + " textures with names\n");
		}

	}

	#region Active Rider Controls
	void RemoveReplayBike( ReplayBike replayBike ) {
		replayBikes.Remove( replayBike );
		allBikes.Remove( replayBike );
		Destroy( replayBike.gameObject );
	}

	public bool isBackflipMission {
		get { return currentTrackDescriptor.numBackflipsRequired > 0; }
	}

	public bool didCompleteBackflipMission {
		get { return GameAchievements.numBackflips >= currentTrackDescriptor.numBackflipsRequired; }
	}

	public void CheckIfPlayerWon( float playerTime ) {
		TurboVariables variables = MonoSingleton<TurboVariables>.instance;

		// Find placement and store it
		int placement = 1;
		if( replayBikes != null && replayBikes.Count > 0 ) {
			foreach( ReplayBike replayBike in replayBikes ) {
				if( replayBike.finishTime < playerTime ) {
					placement++;
				}
			}
		}
		variables.SetTempVariable( "race_placement", placement );

		MainMenuItem menuItem = MainMenuItemList.activeMainMenuItem;
		if( menuItem is MissionItem ) {
			MissionItem mission = menuItem as MissionItem;
			// All races are pretty much ghost races where we need to be faster 
			// than the 'opponent' of the mission. Fastest replay is what we beat to win/lose.
			mission.mission.Check();
			didPlayerWin = mission.mission.isCompleted;
		}
		else if( menuItem is DivisionItem ) {
			didPlayerWin = ( timeToBeat == null || playerTime <= timeToBeat.Value );
		}
		else {
			didPlayerWin = ( replayBikes.Count == 0 ) || replayBikes.Any( b => playerTime < b.finishTime );
		}

		if( isBackflipMission && !didCompleteBackflipMission ) {
			didPlayerWin = false;
		}

		if( menuItem is JamItem ) {
			variables.SetTempVariable( "jam_race_placement", placement );
			int jamPlayedToday = variables.GetPersistentVariable<int>( "jam_played_today", 0 ) + 1;
			variables.SetPersistentVariable( "jam_played_today", jamPlayedToday );

			JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
			foreach( JamRound.Level level in jamRound.levels ) {
				if( level.boardId.id == currentTrackDescriptor.boardId.id ) {
					string trackKey = string.Format( "jam_level_{0}_played_today", level.index );
					int playedPerTrackToday = variables.GetPersistentVariable<int>( trackKey, 0 ) + 1;
					variables.SetPersistentVariable( trackKey, playedPerTrackToday );
					break;
				}
			}
		}

		if( gameMode == GameMode.Career && didPlayerWin ) {
			DivisionItem divItem = menuItem as DivisionItem;
			TurboNet turboNet = MonoSingleton<TurboNet>.instance;
			if( divItem != null && !divItem.division.IsTrackCompleted( currentTrackDescriptor ) ) {
				turboNet.humanOpponentDownloader.UpdateMyRank( divItem.division, playerTime );
			}
			if( !this.isRacingAce ) {
				turboNet.humanOpponentDownloader.DownloadReplayOnTrack( currentTrackDescriptor, this.isRacingAce );
			}
			if( upgradePopup != null ) {
				upgradePopup.ClearLosingStreak();
			}
		}

		GameAchievements.FinishRace( didPlayerWin, playerTime );

		GameSoundManager gameSoundManager = MonoSingleton<GameSoundManager>.instance;
		if( didPlayerWin ) {
			gameSoundManager.PlayCrossedFinishlineWon();
			gameSoundManager.StopAmbientSound( 1f, delegate() {
				gameSoundManager.PlayAmbientWon();
			} );
			gameSoundManager.PlaySpeakerWon();
		} else {
			gameSoundManager.StopAmbientSound( 0.5f, delegate() {
				gameSoundManager.PlayAmbientLost();
			} );
			gameSoundManager.PlaySpeakerLost();
		}
	}
	public void CrossedFinishLine() {
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		controls.status = Controls.Status.OnlyRestart;
		if( gameMode != GameMode.Editor ) {
			fpsRecorder.StopRecording( currentTrackDescriptor, gameMode );
		}
	}

	public static void CompleteItem( MainMenuItem menuItem, bool won ) {
		MonoSingleton<Analytics>.instance.TrackSwrveEventTrackFinished( "track.any", won );

		// Don't apply anything if we completed a track with a faulty load time
		if( GameSystemSettings.isPlayingOnLeaderboardNoReward ) {
			return;
		}

		menuItem.appliedRewards.Clear();
		if( menuItem is MissionItem ) {
			MissionItem missionItem = menuItem as MissionItem;
			missionItem.OnFinishedTrack( won );
		} else if( menuItem is DivisionItem ) {
			DivisionItem divisionItem = menuItem as DivisionItem;
			MonoSingleton<Analytics>.instance.TrackSwrveEventTrackFinished( "track.career." + divisionItem.id, won );
			MonoSingleton<Analytics>.instance.TrackSwrveEventTrackFinished( "track.career.any", won );
			divisionItem.OnFinishedTrack( won );
		} else if( menuItem is BossItem ) {
			BossItem bossItem = menuItem as BossItem;
			MonoSingleton<Analytics>.instance.TrackSwrveEventTrackFinished( "track.career." + bossItem.id, won );
			MonoSingleton<Analytics>.instance.TrackSwrveEventTrackFinished( "track.career.any", won );
			bossItem.OnFinishedTrack( won );
		} else if (menuItem is JamItem) {
			JamItem jam = menuItem as JamItem;
			JamQuestManager questManager = MonoSingleton<JamQuestManager>.instance;
			Quests.JamQuest quest = questManager.currentQuest;
			if( quest != null ) {
				quest.Check();
				if( MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.preloadedEndScreenMenu != null ) {
					MonoSingleton<GameSystem>.instance.preloadedEndScreenMenu.jamQuest = quest;
				}
				if( quest.isCompleted ) {
					questManager.CompleteQuest(); // checks and completes jam quest
					jam.Complete(); // completes the race the player just finished
				}
			}
			jam.ApplyPermanentRewards();
			questManager.isChangeQuestEnabled = true;
		}
		else if (menuItem is QuickplayItem) {
			QuickplayItem quickplay = menuItem as QuickplayItem;
			if (won) {
				quickplay.Complete();
			}
			quickplay.RemoveCachedReplay();

		} else if( menuItem is PremiumTracksItem ) {
			PremiumTracksItem premiumItem = menuItem as PremiumTracksItem;
			premiumItem.OnFinishedTrack( won );
		} else if (won) {
			menuItem.Complete();
		}
	}

	public void FinishRace ()
	{
		LogicSystem logicSystem = MonoSingleton<LogicSystem> .instance;
		TurboNet turboNet = MonoSingleton<TurboNet> .instance;
		if( playerBike != null ) {
			ReplayRecorder replayRecorder = playerBike.replayRecorder;
			if( replayRecorder != null && replayRecorder.isWriteFileOpen ) {
				playerBike.replayRecorder.finishTime = logicSystem.playerTime.Value;
				playerBike.replayRecorder.primaryScore = RaceTimeUtil.TimeToScore( logicSystem.playerTime ) ?? 0;
				playerBike.replayRecorder.secondaryScore = 0;
				replayRecorder.CloseFile();
			}

			if (gameMode == GameMode.Editor)
			{
				isPaused = true;
				return;
			}
			else
			{
				if (didPlayerWin && isPlayingCareer)
				{
					hud.gameHandicap.ResetHandicap();
				}
				SendHighScore( logicSystem.playerTime );
				MonoSingleton<Analytics>.instance.UpdateAllSwrveUserProperties(); // Force Update Place.
				MonoSingleton<Analytics>.instance.SendCachedEvents( currentTrackDescriptor );

				// Copy the loaded replay to the user's replay directory
				if( DebugSettings.instance.saveAllReplays && replayRecorder.hasRecordedReplay ) {
					Directory.CreateDirectory( Paths.UserReplaysPath );

					int finishTime = (int)( replayRecorder.finishTime * 1000 );
					string dateString = System.DateTime.Now.ToString( "yyyy-MM-dd_HH-mm-ss" );
					string filename = string.Format( "{0}_{1}_{2:000000}.replay", currentTrackDescriptor.filename, dateString, finishTime );
					string path = Path.Combine( Paths.UserReplaysPath, filename );

					File.Copy( replayRecorder.rawReplayFilePath, path );
					using( FileStream file = File.OpenWrite( path ) ) {
						file.SetLength( replayRecorder.savedRecordingSize );
					}
				}

				// Try to clean up the cached replay from previous game
				if( gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam ) {
					if( didPlayerWin ) {
						try {
							string boardId = currentTrackDescriptor.boardId.id;
							for( int index = 0; index < opponents.Length; index++ ) {
								string userId = opponents[index].profile.userId;
								string path = JamManager.GetCachedReplayPath( boardId, userId );

								if( File.Exists( path ) ) {
									File.Delete( path );
								}
							}
						} catch( System.Exception ex ) {
							Debug.LogError( ex );
						}
					}
				}
			}
		}
		turboNet.useLowResources = false;
		if (didShowEndScreenMenu)
		{
			preloadedEndScreenMenu = null;
		}
	}
	
	#region Score uploading
	void SendHighScore( float? playerTime ) {
		TrackDescriptor trackDesc = currentTrackDescriptor;
		if (!trackDesc.hasLeaderboard)
		{
			return;
		}

		float cheatersEpsilon = 6f;

		if( DebugSettings.instance.cheatersEpsilonOverride >= 0 ) {
			DebugLog.Log( debugGroup, DebugLog.Level.Verbose, "Cheaters epsilon changed from {0} to {1}", cheatersEpsilon, DebugSettings.instance.cheatersEpsilonOverride );
			cheatersEpsilon = DebugSettings.instance.cheatersEpsilonOverride;
		}
			
		if( MonoSingleton<LogicSystem>.instance.didUseRocket ) {
			// Suspect players with rockets are allowed to win faster than without
			cheatersEpsilon /= 2;
		}
		
		if( string.IsNullOrEmpty( trackDesc.boardId.id ) ) {
			Debug.LogWarning( "boardId is null, not uploading score" );
			return;
		} else if( DebugSettings.instance.winAfterTime > 0 && DebugSettings.instance.loseAfterTime > 0 ) {
			Debug.LogWarning( "Can't upload score while debug setting winAfterTime/loseAfterTime is used" );
			return;
		}

		int numBackflipsPerformed = GameAchievements.numBackflips;

		if( playerTime < cheatersEpsilon ) {
			return;
		}

		// ignore any score over 30 min. These times are not possible.
		if( playerTime > 30 * 60 && gameMode != GameMode.Gumbler ) {
			return;
		}

		if( numBackflipsPerformed < trackDesc.numBackflipsRequired ) {
			Debug.Log( "Player did " + numBackflipsPerformed + " out of " + trackDesc.numBackflipsRequired + " backflips" );
			return; // that's a fail
		}

		long? score = RaceTimeUtil.TimeToScore( playerTime );
		if( !score.HasValue ) {
			Debug.LogError( "Score not valid, aborting upload." );
			return;
		}

		if( gameMode != GameMode.ReplayAttack ) {
			playedUserIds = null; // clear replay played stuff
		}

		BoardId boardId = trackDesc.boardId;
		if( MonoSingleton<LogicSystem>.instance.didUseRocket ) {
			boardId = trackDesc.boardId.rocketId; // use the rocket version of the current leaderboard.
		}

		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		try {
			// Get the zip name ready, just in case we need to zip it
			if( playerBike.replayRecorder.hasRecordedReplay ) {
				playerBike.replayRecorder.SaveCompressedReplay();
			} else {
				throw new System.Exception( "Replay file doesn't exist. Can't zip it and send highscore." );
			}

			string replayFile = playerBike.replayRecorder.packedReplayFilePath;
			// Jam Level
			if( gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam ) {
				turboNet.jamManager.SendHighscore( trackDesc, replayFile, score.Value );
				MonoSingleton<PrivateProfile>.instance.UpdateLastPlayedJamRound( turboNet.jamManager.jamRound );
			} else if( gameMode == GameMode.Gumbler ) {
			} else {
				Region region = null;
				Nation nation = null;
				Dictionary<string, string> additionalProperties = new Dictionary<string, string>();
				if( turboNet.IsAuthenticated() ) {
					PublicProfile profile = PublicProfile.GetMe();
					nation = profile.nation;
					region = profile.region;
					TurboNet.SetNationProperties( additionalProperties, nation, region );
				}
				List<string> boardIds = boardId.GetBoardIdList( nation, region );
				List<string> boardNames = boardId.GetBoardNameList( trackDesc.name, nation, region );
				RankedBoards rankedBoards = new RankedBoards( rankAllBoards: false );
				rankedBoards.SetBoardRanked( boardId.id, true );

				turboNet.AddScore( boardIds
								  , boardNames
								  , currentBoardRanked: rankedBoards
								  , filePath: replayFile
								  , primaryScore: score.Value
								  , playedUserIds: playedUserIds
								  , additionalProperties: additionalProperties );
			}
		} catch( System.Exception ex ) {
			Debug.LogException( ex );
		}
	}
	#endregion

	public void CompleteMainMenuItem ()
	{
		MainMenuItem menuItem = MainMenuItemList.activeMainMenuItem;
		if (menuItem != null)
		{
			CompleteItem(menuItem, didPlayerWin);
		}
		VirtualItems.VirtualBikeItem nextUnlockingBike = MonoSingleton<VirtualItemList>.instance.nextBikePurchase;
		if ( nextUnlockingBike != null )
		{
			nextUnlockingBike.UpdateUnlockedState ();
		}
	}

	public void ShowEndRaceMenus ()
	{
		if (!MainMenu.hasEnteredOnce)
		{
			// In the editor, the main menu hasn't been shown yet, so showing menus will fail.
			return;
		}

		hud.ShowHUD(false);
		switch (gameMode)
		{
			case GameMode.Career:
			case GameMode.ReplayAttack:
			case GameMode.Mission:
			case GameMode.Jam:
			case GameMode.Quickplay:
				ShowEndScreenMenu();
				break;
			case GameMode.Gumbler:
			case GameMode.GumblerJam:
				break;
			case GameMode.Editor:
				// No ending when using the editor
				break;
		}

		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		menuSystem.onBecomeEmptyDelegate -= EndRaceMenusDisappeared;
		menuSystem.onBecomeEmptyDelegate += EndRaceMenusDisappeared;
	}

	private void EndRaceMenusDisappeared() {
		MonoSingleton<MenuSystem>.instance.onBecomeEmptyDelegate -= EndRaceMenusDisappeared;
		PreloadEndScreenMenu(currentTrackDescriptor);
		hud.ShowHUD(true);
	}

	void PreloadPauseMenu( TrackDescriptor track ) {
		ReleasePreloadedMenu( ref preloadedPauseMenu );
		preloadedPauseMenu = PauseMenu.Create( track, allBikes );
		preloadedPauseMenu.destroyOnPopOut = false; // So we can pop it out again.
		preloadedPauseMenu.gameObject.SetActive( false );
	}

	void PreloadEndScreenMenu( TrackDescriptor track ) {
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		ReleasePreloadedMenu( ref preloadedEndScreenMenu );
		preloadedEndScreenMenu = menuSystem.CreateMenu<EndScreenMenu>();
		preloadedEndScreenMenu.gameObject.SetActive( false );

		preloadedEndScreenMenu.Init( gameMode, track, bikeCamera, endscreenScreenshot, hud.uiCamera.cachedCamera );
	}
	public bool isWaitingForEndScreenAnimations {
		get {
			return preloadedEndScreenMenu != null && !preloadedEndScreenMenu.hasCompletedRewardAnimations;
		}
		set {
			if( preloadedEndScreenMenu != null ) {
				preloadedEndScreenMenu.hasCompletedRewardAnimations = !value;
			}
		}
	}

	void PreloadMiniShop () {
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		ReleasePreloadedMenu<MiniShop>( ref preloadedMiniShop );
		preloadedMiniShop = menuSystem.CreateMenu<MiniShop>();
		preloadedMiniShop.gameObject.SetActive(false);
	}

	public void PreloadNewBikeMenu() {
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		ReleasePreloadedMenu(ref preloadedNewBikeMenu);
		preloadedNewBikeMenu = menuSystem.CreateMenu<NewBikeMenu>();
		preloadedNewBikeMenu.gameObject.SetActive(false);
	}

	public void PreloadCelebrationMenu() {
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		ReleasePreloadedMenu(ref preloadedCelebrationMenu);
		preloadedCelebrationMenu = menuSystem.CreateMenu<CelebrationMenu>();
		preloadedCelebrationMenu.gameObject.SetActive(false);
	}

	public void ShowEndScreenMenu() {
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
		controls.status = Controls.Status.Disabled;

		float? playerTime = logicSystem.playerTime;
		if( bikeCamera.bike.isReplay ) {
			// If the camera is controlling a replay, show that time instead as the player won't be allowed to finish
			ReplayBike replayBike = (ReplayBike)bikeCamera.bike;
			playerTime = replayBike.replay.finishTime;
		}
		preloadedEndScreenMenu.UpdateScores( playerTime, opponents, replayBikes );
		MonoSingleton<MenuSystem>.instance.Push( preloadedEndScreenMenu );

		if( Config.instance.enableRockets ) {
			if( ( gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack || gameMode == GameMode.Quickplay ) && GameABTests.rocketPopupRefillEnabled ) {
				BuyMoreRocketsPopup();
			}
		}

		didShowEndScreenMenu = true;
	}

	private void BuyMoreRocketsPopup() {
		LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
		if( ( logicSystem.didUseRocket ) && logicSystem.availableRockets == 0 && UnityEngine.Random.Range( 0, 5 ) == 0 ) {
			BuyRocketsPopup buyRocketsPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<BuyRocketsPopup>( "BuyRocketsPopup" );
			buyRocketsPopup.Init();
			MonoSingleton<PopupSystem>.instance.Push( buyRocketsPopup );
		} else if( ( !logicSystem.didUseRocket && !didPlayerWin ) && UnityEngine.Random.Range( 0, 20 ) == 0 ) {
			Alert.Show( Language.GetTranslatedText( "ALERT_BUYROCKETS_HAVINGPROBLEMS_TITLE" ), Language.GetTranslatedText( "ALERT_BUYROCKETS_HAVINGPROBLEMS_DESCRIPTION" ), Alert.Type.YesNo, delegate() {
				BuyRocketsPopup buyRocketsPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<BuyRocketsPopup>( "BuyRocketsPopup" );
				buyRocketsPopup.Init();
				MonoSingleton<PopupSystem>.instance.Push( buyRocketsPopup );
			} );
		}
	}

	void ReleasePreloadedMenu<T>( ref T menuToRelease ) where T : Menu {
		if( menuToRelease != null ) {
			Destroy( menuToRelease.gameObject );
		}
		menuToRelease = null;
	}

	public void ReplayRace() {
		if( playerBike != null && playerBike.replayRecorder != null ) {
			playerBike.isRagdollEnabled = false;
			playerBike.gameObject.SetActive( false );

			bool watchingReplay = EndScreenTools.isWatchingPlayback;
			if( replayPlayerBike == null ) {
				LoadReplayPlayerBike();

				GameSoundManager gameSoundManager = MonoSingleton<GameSoundManager>.instance;
				gameSoundManager.FadeReplayBikes( watchingReplay ? 1f : 0.4f, 0.5f );
				gameSoundManager.FadeMusicVolume( watchingReplay ? 0f : 1f, 1f );
			}

			// Remove the orange 'click stop to restart' buttons immediatelly, because the countdown might be running when we press stop.
			if( watchingReplay ) {
				TopBar.instance.playbackBar.StopRecording();
			}

			MonoSingleton<LogicSystem>.instance.ReplayRaceReset();

			for( int i = 0; i < replayBikes.Count; i++ ) {
				replayBikes[i].RestartFromBeginning();
			}

			bikeCamera.FollowBike( replayPlayerBike );
			bikeCamera.RestartFromBeginning();
			profileToBike[PublicProfile.GetMe()] = replayPlayerBike;

			particlesCloseToEnd.ResetParticles();
			ResetLevelTriggers();
		}
	}

	void LoadReplayPlayerBike() {
		if( playerBike.replayRecorder.rawReplayFilePath != null && File.Exists( playerBike.replayRecorder.rawReplayFilePath ) ) {
			replayPlayerBike = ReplayBike.LoadFromFile( playerBike.replayRecorder.rawReplayFilePath, replayBikePrefab );
		}

		if( replayPlayerBike == null ) {
			Alert.Show( Language.GetTranslatedText( "ALERT_LOADREPLAY_FAILED_TITLE" ), Language.GetTranslatedText( "ALERT_LOADREPLAY_FAILED_DETAILS" ), Alert.Type.Ok );
			return;
		}

		PublicProfile me = PublicProfile.GetMe();

		replayPlayerBike.transform.localPosition = new Vector3( 0, 0, playerBike.transform.localPosition.z );
		replayPlayerBike.Setup(level.track, environmentInfo, me.playerInfo);
		replayBikes.Add( replayPlayerBike );
		allBikes.Add( replayPlayerBike );
		replayPlayerBike.SetPlayerStartNumber( playerBike.playerStartNumber );

		// don't need this file anymore, so delete it. If we save a new one before exiting,
		// we don't want there to be multiple replays (even if we only save one)
		playerBike.replayRecorder.Discard();
	}

	public bool isReplayingRace {
		get {
			return replayPlayerBike != null;
		}
	}

	public void BikeResetInReplay(ReplayBike replayBike)
	{
		//Only the first bike is recorded.
		if (isWatchingReplay && replayBike == replayBikes[0]) {
			bikeCamera.BikeReset ();
		}
	}

	private void EnableControls()
	{
		controls.status = Controls.Status.Enabled;
	}
	#endregion
}
