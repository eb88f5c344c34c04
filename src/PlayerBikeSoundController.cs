using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's bike sounds, the live counterpart of ReplayBikeSoundController: looping wheel,
/// spin, pedal and wind sounds driven by the physics bike, and one-shots for the start ramp,
/// jumps, landings and crashes. Each one-shot is also recorded into the replay so the ghost plays
/// it at the same moment.
/// </summary>
public class PlayerBikeSoundController : MonoBehaviour
{
	const int numberOfAudioSources = 4;
	/// <summary>
	/// Seconds in the air before touching down plays a landing sound.
	/// </summary>
	const float minAirTimeForLanding = 0.3f;

	PlayerBike bike;
	GameSoundManager soundManager;

	AudioSource[] effectAudios;
	int effectAudioId;
	readonly List<AudioSource> allAudioSources = new List<AudioSource>();

	AudioSource spinAudio;
	AudioSource pedalAudio;
	AudioSource wheelAudio;
	AudioSource windAudio;

	float spinGain;
	float spinPitch;
	float pedalGain;
	float wheelGain;
	float windGain;

	bool isPaused;
	bool wasAirborne;
	float lastAirTime;
	bool wasJumping;
	bool wasCrashed;

	bool isSoundEnabled { get { return MonoSingleton<GameSoundManager>.instance.isSoundEnabled; } }

	public void Init(PlayerBike bike)
	{
		this.bike = bike;
		soundManager = MonoSingleton<GameSoundManager>.instance;

		BikeSound.LoadSounds();

		effectAudios = new AudioSource[numberOfAudioSources];
		for (int i = 0; i < numberOfAudioSources; i++)
			effectAudios[i] = InitAudioSource();

		spinAudio = InitAudioSource();
		pedalAudio = InitAudioSource();
		wheelAudio = InitAudioSource();
		windAudio = InitAudioSource();
	}

	AudioSource InitAudioSource()
	{
		AudioSource source = gameObject.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.maxDistance = 200f;
		source.spatialBlend = 0f;
		source.rolloffMode = AudioRolloffMode.Linear;
		allAudioSources.Add(source);
		return source;
	}

	/// <summary>
	/// Called once per physics step with whether the rider is pedalling.
	/// </summary>
	public void UpdateSounds(bool isThrottling)
	{
		if (bike == null || bike.bmxBike == null)
			return;

		UpdateOneShots();

		if (!isSoundEnabled || isPaused)
			return;

		BikeSound.LoadSounds();
		if (BikeSound.wheelId == null)
			return;

		bool crashed = bike.hasCrashed;
		DebugSettings debug = DebugSettings.instance;

		// Loops start silent; their volume is set below in the same step.
		StartLoop(wheelAudio, BikeSound.wheelId, debug.wheelsSound);

		GameSoundManager.Sound pedalSound = BikeSound.pedalFastId;
		if (bike.isPedalling)
		{
			if (bike.pedalSpeed <= 0.33f)
				pedalSound = BikeSound.pedalSlowId;
			else if (bike.pedalSpeed <= 0.67f)
				pedalSound = BikeSound.pedalMediumId;
		}
		StartLoop(pedalAudio, pedalSound, debug.wheelsSound);
		StartLoop(spinAudio, BikeSound.spinId, debug.wheelsSound);
		StartLoop(windAudio, crashed ? BikeSound.windCrashedId : BikeSound.windBikeId, debug.windSound);

		TrackMesh track = bike.track;
		Vector3 position = crashed ? bike.riderPosition : bike.bikePosition;
		float dt = Time.fixedDeltaTime;
		float pitch;
		float volume;

		// Scaled as ReplayBikeSoundController does, so the player and the ghosts sound alike.
		float rearTurn = bike.rearWheel.angVel * 2f * dt;
		float frontTurn = bike.frontWheel.angVel * 2f * dt;
		bool wheelsInAir = !bike.isRearWheelInContact && !bike.isFrontWheelInContact;
		float angleChange = crashed ? 0f : bike.isRearWheelInContact ? rearTurn : frontTurn;

		BikeSound.CalculateWheels(wheelsInAir, angleChange * Time.deltaTime, position, track, ref wheelGain, out pitch, out volume);
		wheelAudio.volume = volume;
		wheelAudio.pitch = pitch;

		bool spinFree = crashed || (isThrottling && bike.isPedalling);
		BikeSound.CalculateSpin(!bike.isRearWheelInContact, spinFree ? 0f : rearTurn, position, track, ref spinGain, ref spinPitch, out pitch, out volume);
		spinAudio.volume = volume;
		spinAudio.pitch = pitch;

		BikeSound.CalculatePedal(bike.isPedalling, crashed ? 0f : bike.pedalSpeed, ref pedalGain, out pitch, out volume);
		pedalAudio.volume = volume;
		pedalAudio.pitch = pitch;

		if (debug.windSound)
		{
			BikeSound.CalculateWind(wheelsInAir, bike.riderVelocity.magnitude, position, track, ref windGain, out pitch, out volume);
			windAudio.volume = volume;
			windAudio.pitch = pitch;
		}
	}

	void StartLoop(AudioSource source, GameSoundManager.Sound sound, bool isEnabled)
	{
		if (sound == null)
			return;
		if (source.clip != sound.clip)
		{
			source.Stop();
			source.clip = sound.clip;
		}
		if (isEnabled && source.clip != null && !source.isPlaying)
		{
			source.loop = true;
			source.volume = 0f;
			source.time = Random.value * 0.5f;
			source.Play();
		}
	}

	/// <summary>
	/// Jump, landing and crash sounds from the bike's state changes.
	/// </summary>
	void UpdateOneShots()
	{
		bool crashed = bike.hasCrashed;
		if (crashed && !wasCrashed)
			PlayEffect(BikeSound.crashSet, 1f, 1f);
		wasCrashed = crashed;

		if (crashed)
		{
			wasAirborne = false;
			wasJumping = false;
			return;
		}

		bool jumping = bike.isJumping;
		if (jumping && !wasJumping)
			PlayEffect(BikeSound.jumpSet, Random.Range(0.95f, 1.05f), 0.8f);
		wasJumping = jumping;

		bool airborne = bike.bmxBike.bike.airborne;
		if (airborne)
		{
			lastAirTime = (float)bike.bmxBike.bike.airborneForTime;
		}
		else if (wasAirborne && lastAirTime >= minAirTimeForLanding)
		{
			float volume = Mathf.Clamp01(0.4f + lastAirTime * 0.4f);
			PlayEffect(BikeSound.landSet, Random.Range(0.9f, 1.1f), volume);
		}
		wasAirborne = airborne;
	}

	/// <summary>
	/// The start gate opened: the bike rolls down the ramp.
	/// </summary>
	public void OnRaceStarted()
	{
		PlayEffect(BikeSound.startRampSet, 1f, 1f);
	}

	/// <summary>
	/// Plays a random sound of the set and records it for the replay.
	/// </summary>
	void PlayEffect(int setId, float pitch, float volume)
	{
		int count = BikeSound.GetSetSize(setId);
		if (count == 0)
			return;
		int index = Random.Range(0, count);

		if (bike.replayRecorder != null)
			bike.replayRecorder.PlaySound(setId, index, pitch, volume);

		if (!isSoundEnabled || isPaused || !DebugSettings.instance.raceSound)
			return;

		GameSoundManager.Sound sound = BikeSound.GetSound(setId, index);
		if (sound == null || sound.clip == null)
			return;

		effectAudioId = (effectAudioId + 1) % numberOfAudioSources;
		soundManager.PlayEffect(effectAudios[effectAudioId], sound, pitch, 0f, volume);
	}

	public void OnDisableSound()
	{
		for (int i = 0; i < allAudioSources.Count; i++)
			allAudioSources[i].Stop();
	}

	public void SetPauseState(bool paused)
	{
		if (isPaused == paused)
			return;

		for (int i = 0; i < allAudioSources.Count; i++)
		{
			AudioSource source = allAudioSources[i];
			if (paused && source.isPlaying)
				source.Pause();
			else if (!paused)
				source.UnPause();
		}
		isPaused = paused;
	}

	public void BikeReset()
	{
		wheelGain = 0f;
		spinGain = 0f;
		spinPitch = 0f;
		pedalGain = 0f;
		windGain = 0f;
		wheelAudio.volume = 0f;
		spinAudio.volume = 0f;
		pedalAudio.volume = 0f;
		windAudio.volume = 0f;

		wasAirborne = false;
		lastAirTime = 0f;
		wasJumping = false;
		wasCrashed = false;
	}
}
