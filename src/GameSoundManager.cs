/*
 * Plays the game's audio through AudioSource components that Init adds to this object: one looping
 * ambient track, and one-shot effects on dedicated sources or on a round-robin pool of four menu
 * sources. Clips are loaded from paths under "Sounds/" into Sound holders. Numbered sets load
 * "_01", "_02" and so on until the first missing file, and the set players pick one member at
 * random. StopAmbientSound and FadeMusicVolume only set a target volume and a fade speed. Update
 * steps the ambient volume toward that target, and when target and volume are both zero it stops
 * the source and fires the pending callback. Every effect passes through PlayEffect, which checks
 * isSoundEnabled and scales the gain by the master and sound volumes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// A sound manager.
public class GameSoundManager : MonoSingleton<GameSoundManager>
{
	#region Fields
	/// <summary>
	/// Starts as an empty Sound with no clip and no name, so ResetAmbient and LoadAmbientSound can
	/// compare its name before any ambient track has loaded.
	/// </summary>
	private Sound ambientId = new Sound();

	/// <summary>
	/// Size of the pool that menuSound cycles through; Init creates exactly this many sources.
	/// </summary>
	private const int numberOfMenuAudioSources = 4;

	private AudioSource backgroundAmbient;
	/// <summary>
	/// Target that Update moves the ambient volume toward each frame; zero means fade out, then
	/// stop the source and fire onAmbientSoundStopped.
	/// </summary>
	private float backgroundAmbientTargetVolume = 1.0f;
	/// <summary>
	/// Fade speed in volume units per second, set to distance divided by duration. Going from 0.8
	/// to 0 over one second gives 0.8, about 0.0133 per frame at 60 fps.
	/// </summary>
	private float backgroundAmbientFadeVelocity = 1.0f;
	/// <summary>
	/// Pending callback that runs once the ambient source reaches silence. It is cleared after it
	/// runs, and it is invoked early if a newer stop request replaces it.
	/// </summary>
	private Action onAmbientSoundStopped;

	/// <summary>
	/// Set by PlaySpeakerWon or PlaySpeakerLost so only the first of the two plays in a race;
	/// ResetSounds clears it.
	/// </summary>
	private bool playedEndRace;
	/// <summary>
	/// Race clips are loaded on the first SetupRaceSounds call and are kept for later races.
	/// </summary>
	private bool loadedGameSounds = false;

	// Start gate
	private AudioSource startGate;
	private Sound startGateId;

	// Game Sounds
	private AudioSource gameSounds;
	private Sound startHornId;
	private Sound crossedFinishLineWonId;
	private Sound newBikeCheersId;

	// Replay Sounds
	private List<Sound> thatGottaHurtId = new List<Sound>();
	private List<Sound> weHaveAWinnerId = new List<Sound>();
	private List<Sound> betterLuckNextTimeId = new List<Sound>();

	// Speaker Voice
	private AudioSource speakerVoice;
	private Sound ridersReadyId;

	private AudioSource[] menuSounds;
	private int menuSoundId = 0;
	private AudioSource menuSound
	{
		// Every read advances the index before returning, so the first read returns slot 1 and
		// reads then cycle 2, 3, 0, 1. Two reads inside one method therefore return two different
		// sources.
		get { menuSoundId = (menuSoundId + 1) % numberOfMenuAudioSources; return menuSounds[menuSoundId]; }
	}

	// Generic Effects Menu
	private Sound loadingScreenAppearId;
	private Sound loadingScreenCloseId;
	private Sound experienceGainId;
	private Sound cameraSwooshId;
	private Sound menuSwooshRightToLeftId;
	private Sound menuCardSwooshId;
	private Sound popupDisappearSwooshId;
	private Sound purchaseItemId;
	private List<Sound> menuCardFlipId = new List<Sound>();
	private List<Sound> bikeShopSwipeId = new List<Sound>();

	private Sound cashRewardBigId;
	private Sound cashRewardSmallId;
	private Sound unlockLevelPlingId;
	private Sound unlockLevelChainId;
	private Sound unlockLevelDropCardId;
	private Sound expMeterFullId;
	private Sound levelUpAnimationId;

	private Sound pauseMenuAppearId;
	private Sound pauseMenuDisappearId;
	private Sound tutorialSignCompletedId;
	private Sound tutorialSignFailedId;
	private Sound notificationId;

	// Menu interaction
	private AudioSource menuInteraction;
	private Sound menuClickId;
	private Sound menuBuyId;
	private Sound menuCashGainCompleteId;
	private Sound menuSwipeId;
	private Sound menuPauseId;
	private Sound menuUnpauseId;

	// Firework
	private Sound fireworksBangId;
	private Sound fireworksLaunchId;
	private Sound fireworksExplodeId;

	// Boss Taunts
	private Dictionary<string, List<Sound>> bossTauntIds = new Dictionary<string, List<Sound>>();
	// Boss Won
	private Dictionary<string, List<Sound>> bossWonIds = new Dictionary<string, List<Sound>>();
	// Boss Lost
	private Dictionary<string, List<Sound>> bossLostIds = new Dictionary<string, List<Sound>>();

	// Track target of sounds
	private Transform followTransform;

	#endregion

	/// <summary>
	/// Gates every PlayEffect call. It does not mute the ambient track, which Update controls with
	/// separate music flags.
	/// </summary>
	public bool isSoundEnabled
	{
		get { return Config.instance.enableSound && !adIsShowing; }
	}

	/// <summary>
	/// Writable from outside, readable only here: it blocks effects through isSoundEnabled and
	/// mutes the ambient track in Update.
	/// </summary>
	public bool adIsShowing { private get; set; }
	/// <summary>
	/// Reads the speaker source that Init creates, so it must not be called before Init.
	/// </summary>
	public bool isPlayingSpeakerVoice { get { return speakerVoice.isPlaying; } }

	/// <summary>
	/// Loads the sounds in the specified set and adds them to the list.
	/// </summary>
	public void LoadEffectSet(string name, List<Sound> list) 
	{
		// Set files live under "Sounds/Sfx/", because LoadAudioClip adds the "Sounds/" prefix.
		LoadAudioClipSet("Sfx/" + name, list);
	}

	/// <summary>
	/// Loads the boss sound files in the specified set and add to the list.
	/// </summary>
	public void LoadBossSet(string name, List<Sound> list) 
	{
		LoadAudioClipSet("Bosses/" + name, list);
	}
	
	/// <summary>
	/// Numbering starts at 1 and uses at least two digits: "Sfx/vo_ouch" tries "Sfx/vo_ouch_01",
	/// then "_02", and so on. Loading stops at the first missing number, so files 01 and 03 load
	/// only 01. Each try starts from a null Sound, so LoadAudioClip's early return never skips it,
	/// and the final miss logs no warning.
	/// </summary>
	private void LoadAudioClipSet(string name, List<Sound> list)
	{
		for (int i = 1; true; i++) {
			string clipName = name + "_" + string.Format("{0:D2}", i);
			Sound sound = null;
			LoadAudioClip(clipName, ref sound);
			if (sound != null) {
				list.Add(sound);
			} else {
				break;
			}
		}
	}

	/// <summary>
	/// Builds the listener and all effect sources on this GameObject, then loads the menu clips and
	/// the boss sets. MainMenuItemList.instance must already hold its items here.
	/// </summary>
	protected override void Init()
	{
		// Auto attach listener
		var listener = gameObject.AddComponent<AudioListener>();
		listener.enabled = true;

		backgroundAmbient = gameObject.AddComponent<AudioSource>();		

		startGate = (AudioSource)gameObject.AddComponent<AudioSource>();
		gameSounds = (AudioSource)gameObject.AddComponent<AudioSource>();
		speakerVoice = (AudioSource)gameObject.AddComponent<AudioSource>();

		// Menu Sound
		menuSounds = new AudioSource[numberOfMenuAudioSources];
		// Four sources let up to four menu effects overlap. A fifth request reuses the next slot
		// in the cycle, and PlayEffect replaces that slot's clip and restarts it.
		for (int i = 0; i < numberOfMenuAudioSources; i++) {
			menuSounds[i] = (AudioSource)gameObject.AddComponent<AudioSource>();
		}

		LoadSoundEffect("loading_screen_begin_01", ref loadingScreenAppearId);
		LoadSoundEffect("loading_screen_end_01", ref loadingScreenCloseId);
		LoadSoundEffect("exp_gain_loop_01", ref experienceGainId);
		LoadSoundEffect("swoosh_camera_move_01", ref cameraSwooshId);
		LoadSoundEffect("swoosh_menu_move_right_to_left_01", ref menuSwooshRightToLeftId);
		LoadSoundEffect("hide_card_01", ref menuCardSwooshId);
		LoadSoundEffect("swipe_menu_01", ref menuSwipeId);
		LoadSoundEffect("swipe_menu_02", ref popupDisappearSwooshId);
		LoadSoundEffect("shine_01", ref purchaseItemId);
		LoadEffectSet("card_flip_menu", menuCardFlipId);
		LoadEffectSet("switch_bike_menu", bikeShopSwipeId);
		LoadSoundEffect("flying_bills_big_02", ref cashRewardBigId);
		LoadSoundEffect("flying_bills_small_03", ref cashRewardSmallId);
		LoadSoundEffect("unlock_level_click_01", ref unlockLevelPlingId);
		LoadSoundEffect("unlock_level_lock_n_chain_01", ref unlockLevelChainId);
		LoadSoundEffect("unlock_level_card_fall_01", ref unlockLevelDropCardId);
		LoadSoundEffect("exp_meter_full_01", ref expMeterFullId);
		LoadSoundEffect("level_up_01", ref levelUpAnimationId);
		LoadSoundEffect("pause_menu_appear_01", ref pauseMenuAppearId);
		LoadSoundEffect("pause_menu_disappear_01", ref pauseMenuDisappearId);
		LoadSoundEffect("pause_03", ref menuPauseId);
		LoadSoundEffect("notification_bmx_06", ref menuUnpauseId);
		LoadSoundEffect("tut_sign_ok_06", ref tutorialSignCompletedId);
		LoadSoundEffect("tut_sign_fail_05", ref tutorialSignFailedId);
		LoadSoundEffect("notification_bmx_05", ref notificationId);

		// A single source, so a new click, buy, swipe or pause sound cuts off the previous one.
		menuInteraction = (AudioSource)gameObject.AddComponent<AudioSource>();

		LoadSoundEffect("btn_click_02", ref menuClickId);
		LoadSoundEffect("coins_gain_finished_01", ref menuBuyId);
		LoadSoundEffect("coins_gain_finished_02", ref menuCashGainCompleteId);

		// Load boss sound ids
		var bosses = MainMenuItemList.instance.allItems
			.FindAll(item => item is BossItem)
			.ConvertAll(item => (BossItem)item);
		// Dictionary.Add throws on a repeated key, so two boss items with the same boss id make
		// Init throw.
		foreach (var bossItem in bosses) {
			var bossName = bossItem.boss.id;
			bossTauntIds.Add(bossName, new List<Sound>());
			bossWonIds.Add(bossName, new List<Sound>());
			bossLostIds.Add(bossName, new List<Sound>());

			var sounds = bossItem.boss.sounds;
			var tauntId = sounds.tauntId;
			var wonId = sounds.wonId;
			var lostId = sounds.lostId;
			// If a boss has no files for a set, its list stays empty and the matching PlayBoss
			// call plays nothing.
			LoadBossSet(tauntId, bossTauntIds[bossName]);
			LoadBossSet(wonId, bossWonIds[bossName]);
			LoadBossSet(lostId, bossLostIds[bossName]);
		}

		LoadSoundEffect("fireworks_rocket_explode_single_01", ref fireworksBangId);
		LoadSoundEffect("fireworks_rocket_launch_02", ref fireworksLaunchId);
		LoadSoundEffect("fireworks_rocket_explode_01", ref fireworksExplodeId);

		// Keeps the manager, its listener, its sources and its loaded clips alive across scene
		// loads.
		DontDestroyOnLoad(gameObject);
	}

	/// <summary>
	/// Updates the transform of the sound manager to the specified transform.
	/// </summary>
	public void FollowTransform(Transform tranform)
	{
		// Update copies this transform's position every frame; passing null sends the manager back
		// to the world origin.
		this.followTransform = tranform;
	}

	/// <summary>
	/// Resets the sounds before a race so the end of race speech can play again.
	/// </summary>
	public void ResetSounds()
	{
		playedEndRace = false;
	}

	/// <summary>
	/// Disables all race sounds.
	/// </summary>
	public void OnDisableSound()
	{
		// Stops only the speaker and race sources; menu, interaction and ambient sources keep
		// playing.
		speakerVoice.Stop();
		gameSounds.Stop();

		// Without a GameSystem instance only the two local sources are stopped.
		if (MonoSingleton<GameSystem>.hasInstance) {
			var gameSystem = MonoSingleton<GameSystem>.instance;
			for (int i = 0; i < gameSystem.replayBikes.Count; i++) {
				var replayBike = gameSystem.replayBikes[i];
				replayBike.soundController.OnDisableSound();
			}
			if (gameSystem.playerBike != null) {
				gameSystem.playerBike.soundController.OnDisableSound();
			}
		}
	}

	/// <summary>
	/// Resets the ambient sound to the specified one after stopping the current ambient sound.
	/// </summary>
	public void ResetAmbient(MutableDictionary environmentInfo)
	{
		// Does nothing if there is no "ambientSound" key or if that track is already the current
		// one. Otherwise it fades out over one second and the callback starts the new track with a
		// one-second fade in.
		if (environmentInfo != null && environmentInfo.HasKey("ambientSound")) {
			var ambientSound = (string)environmentInfo["ambientSound"];
			if (ambientId.name != ambientSound) {
				StopAmbientSound(1.0f, () => {
					PlayAmbientSound(ambientSound, DebugSettings.instance.gameAmbientVolume, 1.0f);
				});
			}
		}
	}

	/// <summary>
	/// Loads the specified ambient sound file.
	/// </summary>
	public void LoadAmbientSound(string ambientSoundFile)
	{
		// Only a load that succeeds replaces ambientId, and the name is written afterward without
		// the "Ambient/" prefix. LoadAudioClip compares the prefixed path, so this name check is
		// what avoids a reload. A failed load keeps the previous Sound and logs a warning.
		if (ambientId.name != ambientSoundFile) {
			Sound previousAmbientId = ambientId;
			LoadAudioClip("Ambient/" + ambientSoundFile, ref ambientId, true, true);
			
			if (ambientId != previousAmbientId && ambientId.clip != null) {
				ambientId.name = ambientSoundFile;
			}
		}
	}

	/// <summary>
	/// Plays the specified ambient sound file with the specified volume and fade in.
	/// </summary>
	public void PlayAmbientSound(string ambientSoundFile, float volume, float fadeInTime = 0.0f)
	{
		LoadAmbientSound(ambientSoundFile);
	
		// If loading failed, the source keeps its old clip. Volume starts at zero so the fade
		// below rises from silence.
		if (ambientId.clip != null && ambientId.name == ambientSoundFile) {
			backgroundAmbient.clip = ambientId.clip;
			backgroundAmbient.loop = true;
			backgroundAmbient.volume = 0;
		}

		// A volume of zero or less turns into a stop. The source itself is started by Update once
		// the target is above zero.
		FadeMusicVolume(volume, fadeInTime);
	}

	/// <summary>
	/// Stops the ambient sound with an optional fade and a optional onComplete callback.
	/// </summary>
	/// <param name="fadeOutTime">Fade out time.</param>
	/// <param name="onComplete">On complete callback.</param>
	public void StopAmbientSound(float fadeOutTime = 0.0f, Action onComplete = null)
	{
		// Cleanup previous callback
		if (onAmbientSoundStopped != null) {
			// The earlier pending callback, such as ResetAmbient's chained PlayAmbientSound, runs
			// now so it is not lost when it is replaced.
			onAmbientSoundStopped();
		}

		// Register new complete callback
		onAmbientSoundStopped = onComplete;

		// Set target volume to 0
		backgroundAmbientTargetVolume = 0.0f;
		
		// Determine velocity and set on complete callback for fade out
		if (fadeOutTime > 0) {
			// d is zero or negative, and its size over the fade time gives the speed. If the
			// volume is already zero, the speed is zero and Update still stops the source because
			// both values are zero.
			float d = backgroundAmbientTargetVolume - backgroundAmbient.volume;
			backgroundAmbientFadeVelocity = Mathf.Abs(d) / fadeOutTime;
		} else {
			// A fade time of zero or less stops at once and fires the new callback immediately.
			backgroundAmbient.volume = backgroundAmbientTargetVolume;
			backgroundAmbient.Stop();
			if (onAmbientSoundStopped != null) {
				onAmbientSoundStopped();
				onAmbientSoundStopped = null;
			}
		}
	}

	public void PlayAmbientWon()
	{
		PlayAmbientSound("low_funk_03", DebugSettings.instance.menuMusicVolume, 0.25f);
	}

	public void PlayAmbientLost()
	{
		PlayAmbientSound("race_over_02", DebugSettings.instance.menuMusicVolume, 0.5f);
	}

	/// <summary>
	/// Updates the background ambient gain to the current setting.
	/// </summary>
	public void UpdateAmbientVolume()
	{
		// Always uses menuMusicVolume, whichever track is playing, and applies it at once without
		// a fade. For example 0.5 × 1 × 0.8 gives 0.4.
		backgroundAmbientTargetVolume = DebugSettings.instance.menuMusicVolume * DebugSettings.instance.masterVolume * Config.instance.musicVolume;
		backgroundAmbient.volume = backgroundAmbientTargetVolume;
	}

	/// <summary>
	/// Fades the background music to the specified volume optionaly within a specific duration time.
	/// </summary>
	public void FadeMusicVolume(float toVolume, float fadeDuration = 0.0f)
	{
		// The requested volume is clamped to 0..1 and then scaled. For example 0.7 with master 1
		// and music volume 0.5 gives a target of 0.35, which a one-second fade from 0 reaches at
		// 0.35 per second. If the master or music volume is 0, the target is 0 and Update stops
		// the source.
		if (toVolume > 0) {
			backgroundAmbientTargetVolume = Mathf.Clamp01(toVolume) * DebugSettings.instance.masterVolume * Config.instance.musicVolume;
			// Fade volume with 1 / fadeDuration, if not 0 to avoid errors
			if (fadeDuration > 0) {
				float d = backgroundAmbientTargetVolume - backgroundAmbient.volume;
				backgroundAmbientFadeVelocity = Mathf.Abs(d) / fadeDuration;
			} else {
				backgroundAmbient.volume = backgroundAmbientTargetVolume;
			}
		} else {
			StopAmbientSound(fadeDuration);
		}
	}

	/// <summary>
	/// Sets up sound for the race.
	/// </summary>
	public void SetupRaceSounds(MutableDictionary environmentInfo, ReplayRecorder bikeRecorder) 
	{
		// Play ambinet sound here and not in ResetAmbient (which is called GameController.ResetRace) to have distinct start times for ambient sounds.
		string ambientSound = null;
		// Reads the key without the HasKey check that ResetAmbient uses, so environmentInfo must
		// contain "ambientSound".
		ambientSound = (string)environmentInfo["ambientSound"];
		PlayAmbientSound(ambientSound, DebugSettings.instance.gameAmbientVolume, 1.0f);
		
		if (!loadedGameSounds) {
			loadedGameSounds = true;
			LoadSoundEffect("start_gate_open_01", ref startGateId);
			LoadSoundEffect("start_horn_01", ref startHornId);

			LoadSoundEffect("vo_riders_ready_watch_the_gate_01", ref ridersReadyId);

			LoadEffectSet("vo_ouch", thatGottaHurtId);
			LoadEffectSet("vo_congrats_winner", weHaveAWinnerId);
			LoadEffectSet("vo_better_luck_next_time", betterLuckNextTimeId);

			LoadSoundEffect("win_crowd_01", ref crossedFinishLineWonId);
			// Loads the same file as the finish-line sound into a separate Sound, so both can be
			// played independently.
			LoadSoundEffect("win_crowd_01", ref newBikeCheersId);
		}
	}

	public void PlayOpenStartGate()
	{
		if (DebugSettings.instance.raceSound) {
			PlayEffect(startGate, startGateId, 1.0f, 0.0f, 1.0f);
		}
	}

	public void PlayStartHorn()
	{
		if (DebugSettings.instance.raceSound) {
			// Cancels any speaker line still waiting on Invoke, so the intro cannot play after the
			// horn.
			CancelAllSpeakerInvokes();
			PlayEffect(gameSounds, startHornId, 1.0f, 0.0f, DebugSettings.instance.gameSoundVolume);
		}
	}

	public void PlayFireworksBang(float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.raceSound) {
			float volumeMultiplier = 0.6f;
			// Fireworks share the menu pool but use the race flag and the game volume, scaled here
			// to 60%.
			PlayEffect(menuSound, fireworksBangId, 1.0f, 0.0f, d.gameSoundVolume * volumeMultiplier, delay);
		}
	}

	public void PlayFireworksLaunch(float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.raceSound) {
			float volumeMultiplier = 1.0f;
			PlayEffect(menuSound, fireworksLaunchId, 1.0f, 0.0f, d.gameSoundVolume * volumeMultiplier, delay);
		}
	}

	public void PlayFireworksExplode(float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.raceSound) {
			float volumeMultiplier = 0.6f;
			PlayEffect(menuSound, fireworksExplodeId, 1.0f, 0.0f, d.gameSoundVolume * volumeMultiplier, delay);
		}
	}

	public void PlayCrossedFinishlineWon()
	{
		if (DebugSettings.instance.raceSound) {
			PlayEffect(gameSounds, crossedFinishLineWonId, 1.0f, 0.0f, DebugSettings.instance.gameSoundVolume);
		}
	}

	public void PlayNewBikeCheers(float delay = 0)
	{
		if (DebugSettings.instance.raceSound) {
			PlayEffect(gameSounds, newBikeCheersId, 1.0f, 0.0f, DebugSettings.instance.gameSoundVolume, delay);
		}
	}

	public void PlaySpeakerIntro(float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.raceSound && d.speakerVoiceSound) {
			// BugFix: On level load sometimes the riders ready sounds plays twice. Canceling the old invokes removes this bug.
			CancelAllSpeakerInvokes();
			// Invoke calls the method by name after delay seconds. The cancel just before it keeps
			// a scheduled intro from firing twice.
			Invoke("PlayWatchTheGate", delay);
		}
	}

	public void PlaySpeakerOuch(float delay)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.raceSound && d.speakerVoiceSound) {
			// Schedules the parameterless overload by name, so CancelAllSpeakerInvokes can still
			// cancel it before it fires.
			Invoke("PlaySpeakerOuch", delay);
		}
	}

	public void PlaySpeakerOuch()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.raceSound && d.speakerVoiceSound) {
			CancelAllSpeakerInvokes();
			float volume = d.speakerVoiceVolume;
			// With pitch and volume ranges that have equal ends, the only random choice is which
			// clip from the set plays.
			PlayEffectFromSet(speakerVoice, thatGottaHurtId, 1.0f, 1.0f, volume, volume, 0.0f);
		}
	}

	public void PlaySpeakerLost()
	{
		DebugSettings d = DebugSettings.instance;
		// Only the first of the won or lost lines plays in a race, until ResetSounds.
		if (!playedEndRace && d.raceSound && d.speakerVoiceSound) {
			CancelAllSpeakerInvokes();
			float volume = d.speakerVoiceVolume;
			PlayEffectFromSet(speakerVoice, betterLuckNextTimeId, 1.0f, 1.0f, volume, volume, 0.0f);
			playedEndRace = true;
		}
	}

	public void PlaySpeakerWon()
	{
		DebugSettings d = DebugSettings.instance;
		if (!playedEndRace && d.raceSound && d.speakerVoiceSound) {
			CancelAllSpeakerInvokes();
			float volume = d.speakerVoiceVolume;
			PlayEffectFromSet(speakerVoice, weHaveAWinnerId, 1.0f, 1.0f, volume, volume, 0.0f);
			playedEndRace = true;
		}
	}

	public void StopSpeakerVoice()
	{
		speakerVoice.Stop();
		CancelAllSpeakerInvokes();
	}

	/// <summary>
	/// Reached only through Invoke, so it checks the flags again when it fires because they may
	/// have changed during the delay.
	/// </summary>
	private void PlayWatchTheGate()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.raceSound && d.speakerVoiceSound) {
			PlayEffect(speakerVoice, ridersReadyId, 1.0f, 0.0f, d.speakerVoiceVolume);
		}
	}

	public void CancelAllSpeakerInvokes()
	{
		// These strings must match the scheduled method names exactly, or the pending calls are
		// not cancelled.
		CancelInvoke("PlayWatchTheGate");
		CancelInvoke("PlaySpeakerOuch");
	}

	/// <summary>
	/// Fade replay bike's volume slowly to specific value
	/// </summary>
	/// <param name="toVolume">To volume.</param>
	/// <param name="fadeDuration">Fade duration.</param>
	public void FadeReplayBikes(float toVolume, float fadeDuration = 0.0f)
	{
		if (MonoSingleton<GameSystem>.hasInstance) {
			var replayBikes = MonoSingleton<GameSystem>.instance.replayBikes;
			if (replayBikes != null) {
				foreach (var replayBike in replayBikes) {
					// Each replay bike's sound controller does its own fade.
					replayBike.soundController.SetReplayVolume(toVolume, fadeDuration);
				}
			}
		}
	}

	public void PlayLoadingScreenAppear()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, loadingScreenAppearId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayLoadingScreenDisappear()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, loadingScreenCloseId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayMenuClick()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuInteraction, menuClickId, 1.0f, 0.0f, d.menuInteractionVolume);
		}
	}

	public void PlayMenuBuy()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuInteraction, menuBuyId, 1.0f, 0.0f, d.menuInteractionVolume);
		}
	}

	public void PlayMenuExpGain()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, experienceGainId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayMenuCameraSwoosh()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, cameraSwooshId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayMenuSwooshRightToLeft()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, menuSwooshRightToLeftId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayMenuCardFlip()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			float volume = d.menuVolume;
			PlayEffectFromSet(menuSound, menuCardFlipId, 1.0f, 1.0f, volume, volume, 0.0f);
		}
	}

	public void PlayBikeShopSwipe()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			float volume = d.menuVolume;
			PlayEffectFromSet(menuSound, bikeShopSwipeId, 1.0f, 1.0f, volume, volume, 0.0f);
		}
	}

	public void PlayMenuCardSwoosh()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound && menuSound.clip != null) {
			PlayEffect(menuSound, menuCardSwooshId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayMenuSwipe()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuInteraction, menuSwipeId, 1.0f, 0.0f, d.menuInteractionVolume);
		}
	}

	public AudioSource PlayMenuCashRewardBig()
	{
		DebugSettings d = DebugSettings.instance;
		AudioSource source = null;
		if (d.menuSound) {
			// The source is returned so the caller can stop or watch it. It is null only when menu
			// sound is off, and it is still returned if PlayEffect exits early.
			source = menuSound;
			PlayEffect(source, cashRewardBigId, 1.0f, 0.0f, d.menuVolume);
		}
		return source;
	}

	public AudioSource PlayMenuCashRewardSmall()
	{
		DebugSettings d = DebugSettings.instance;
		AudioSource source = null;
		if (d.menuSound) {
			source = menuSound;
			PlayEffect(source, cashRewardSmallId, 1.0f, 0.0f, d.menuVolume);
		}
		return source;
	}

	public void PlayMenuCashRewardComplete()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuInteraction, menuCashGainCompleteId, 1.0f, 0.0f, d.menuInteractionVolume);
		}
	}

	public void PlayMenuUnlockCardPling()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, unlockLevelPlingId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayMenuUnlockCardDrop()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, unlockLevelDropCardId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayMenuUnlockCardChain(float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, unlockLevelChainId, 1.0f, 0.0f, d.menuVolume, delay);
		}
	}

	public void PlayPopupDisappearSwoosh()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, popupDisappearSwooshId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayPurchaseItem(float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, purchaseItemId, 1.0f, 0.0f, d.menuVolume, delay);
		}
	}

	public void PlayUpgradeBike(float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			// Uses the purchase clip.
			PlayEffect(menuSound, purchaseItemId, 1.0f, 0.0f, d.menuVolume, delay);
		}
	}

	public void PlayExpMeterFull()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, expMeterFullId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public AudioSource PlayLevelUp()
	{
		DebugSettings d = DebugSettings.instance;
		AudioSource source = null;
		if (d.menuSound) {
			source = menuSound;
			PlayEffect(source, levelUpAnimationId, 1.0f, 0.0f, d.menuVolume);
		}
		return source;
	}

	public void PlayPause()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuInteraction, menuPauseId, 1.0f, 0.0f, d.menuInteractionVolume);
		}
	}

	public void PlayUnpause()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuInteraction, menuUnpauseId, 1.0f, 0.0f, d.menuInteractionVolume);
		}
	}

	public void PlayPauseMenuAppear()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, pauseMenuAppearId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayPauseMenuDisappear()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, pauseMenuDisappearId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayTutorialSignCompleted()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, tutorialSignCompletedId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayTutorialSignFailed()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, tutorialSignFailedId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayNotification()
	{
		DebugSettings d = DebugSettings.instance;
		if (d.menuSound) {
			PlayEffect(menuSound, notificationId, 1.0f, 0.0f, d.menuVolume);
		}
	}

	public void PlayBossTaunt(Boss boss, float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		var bossId = boss.id;
		// A boss id with no entry is silently ignored, as is an empty list.
		if (d.bossSpeech && bossTauntIds.ContainsKey(bossId)) {
			var list = bossTauntIds[bossId];
			float volume = d.menuVolume;
			PlayEffectFromSet(menuSound, list, 1.0f, 1.0f, volume, volume, 0.0f,  delay);
		}
	}

	public void PlayBossWon(Boss boss, float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		var bossId = boss.id;
		if (d.bossSpeech && bossWonIds.ContainsKey(bossId)) {
			var list = bossWonIds[bossId];
			float volume = d.menuVolume;
			PlayEffectFromSet(menuSound, list, 1.0f, 1.0f, volume, volume, 0.0f,  delay);
		}
	}

	public void PlayBossLost(Boss boss, float delay = 0)
	{
		DebugSettings d = DebugSettings.instance;
		var bossId = boss.id;
		if (d.bossSpeech && bossLostIds.ContainsKey(bossId)) {
			var list = bossLostIds[bossId];
			float volume = d.menuVolume;
			PlayEffectFromSet(menuSound, list, 1.0f, 1.0f, volume, volume,  0.0f, delay);
		}
	}

	private void Update()
	{
		DebugSettings debugSettings = DebugSettings.instance;
		// Music depends on the music flags and the ad state, not on isSoundEnabled.
		bool canPlayMusic = debugSettings.menuMusicSound && Config.instance.enableMusic && !adIsShowing;

		// Muting rather than stopping lets the track keep its playback position.
		backgroundAmbient.mute = !canPlayMusic;

		if (followTransform != null) {
			// The AudioListener sits on this object, so it moves with the followed transform.
			transform.position = followTransform.position;
		} else {
			transform.position = Vector3.zero;
		}

		if (canPlayMusic) {
			// Resume music if needed
			if (backgroundAmbientTargetVolume > 0.0f && !backgroundAmbient.isPlaying) {
				// This is where the ambient track starts or resumes playing.
				backgroundAmbient.Play();
			}
		}

		// For each background audio, move towards specified gain if not reached yet
		if (backgroundAmbient.volume != backgroundAmbientTargetVolume) {
			// Uses unscaled time so fades keep running while Time.timeScale is 0. MoveTowards
			// never overshoots and lands exactly on the target, which makes the exact zero check
			// below reliable.
			backgroundAmbient.volume = Mathf.MoveTowards(backgroundAmbient.volume, backgroundAmbientTargetVolume, backgroundAmbientFadeVelocity * Time.unscaledDeltaTime);
		}
		// Handle gain less and set to 0 audios and call onComplete sound if needed for ambient fade out
		if (backgroundAmbientTargetVolume == 0.0f && backgroundAmbient.volume == 0.0f) {
			backgroundAmbient.Stop();
			if (onAmbientSoundStopped != null) {
				onAmbientSoundStopped();
				onAmbientSoundStopped = null;
			}
		}
	}

	[Serializable]
	public class Sound
	{
		/// <summary>
		/// Sounds built by LoadAudioClip leave this name unset; only LoadAmbientSound fills it in.
		/// </summary>
		public AudioClip clip;
		public string name;
	}

	/// <summary>
	/// Loads an audio clip used for sound effects.
	/// This method sets the passed in sound instance with a reference to the audio clip.
	/// </summary>
	/// <param name="name">Name.</param>
	/// <param name="sound">Sound.</param>
	public void LoadSoundEffect(string name, ref Sound sound)
	{
		LoadAudioClip("Sfx/" + name, ref sound);
	}

	public void LoadBossClip(string name, ref Sound sound)
	{
		LoadAudioClip("Bosses/" + name, ref sound);
	}

	public void LoadAudioClip(string name, ref Sound sound, bool searchAssetBundles = false, bool giveWarning = false)
	{
		// Returns early only when the existing Sound has a clip and its name equals the full name
		// passed in.
		if (sound != null && sound.clip != null && name.Equals(sound.name)) {
			return;
		}

		string path = "Sounds/" + name;
		var clip = GameResources.LoadFromInternalOrBundle<AudioClip>(path, false, false);

		// For music there may be several versions, look for other versions from back to front
		if (searchAssetBundles && clip == null) {
			// Tries the quality suffixes from the current texture quality index down to 0. Quality
			// 2, for example, tries suffix [2], then [1], then [0], and stops at the first clip
			// found.
			for (int i = (int)Config.instance.textureQuality; i >= 0; i--) {
				string suffix = Platform.scaleSuffixes[i];
				clip = GameResources.LoadFromInternalOrBundle<AudioClip>(path + "_" + suffix, true, false);
				if (clip != null) {
					break;
				}
			}
		}

		if (clip != null) {
			// A new Sound replaces the caller's reference only on success. On failure the
			// reference is left unchanged.
			sound = new Sound();
			sound.clip = clip;
		} else if (giveWarning) {
			Debug.LogWarning("Failed to load sound " + path);
		}
	}

	private void PlayEffectFromSet(AudioSource soundSource, List<Sound> soundSetId,
		float pitchMin, float pitchMax, float volumeMin, float volumeMax, float pan, float delay = 0)
	{
		if (soundSetId.Count <= 0) {
			return;
		}
		// The integer Range excludes its maximum, so every index is valid; the float Range
		// includes both ends.
		int index = UnityEngine.Random.Range(0, soundSetId.Count);
		float pitch = UnityEngine.Random.Range(pitchMin, pitchMax);
		float volume = UnityEngine.Random.Range(volumeMin, volumeMax);
		PlayEffect(soundSource, soundSetId[index], pitch, pan, volume, delay);
	}

	public void PlayEffect(AudioSource source, Sound sound, float pitch, float pan, float gain, float delay = 0)
	{
		// Returns first, so disabled sound never triggers the null reports below.
		if (!isSoundEnabled) {
			return;
		}

		if (source == null) {
			BugReportUtil.ReportIfNull(source, "source");
			return;
		}
		if (sound == null) {
			BugReportUtil.ReportIfNull(sound, "sound");
			return;
		}
		if (sound.clip == null) {
			BugReportUtil.ReportIfNull(sound.clip, "sound.clip");
			return;
		}

		source.clip = sound.clip;
		source.pitch = pitch;
		source.panStereo = pan;
		// Final volume is gain × master × sound volume. For example a firework bang with game
		// volume 0.5 and multiplier 0.6 gives 0.3, and with master 1 and sound volume 0.8 the
		// result is 0.24.
		source.volume = gain * DebugSettings.instance.masterVolume * Config.instance.soundVolume;

		// A delay of zero or less plays at once; otherwise PlayDelayed waits that many seconds.
		if (delay <= 0) {
			source.Play();
		} else {
			source.PlayDelayed(delay);
		}
	}
}
