using UnityEngine;

/// <summary>
/// The bike's sounds, shared by the player's bike and the ghosts: looping wheel, spin, pedal and
/// wind sounds whose volume and pitch follow the bike, and sets of one-shot sounds (landing,
/// crash, start ramp, jump) that are recorded into replays by set id and index.
/// </summary>
public static class BikeSound
{
	public const int landSet = 0;
	public const int crashSet = 1;
	/// <summary>
	/// Rolling down the start ramp; ghosts play it on their own source.
	/// </summary>
	public const int startRampSet = 2;
	public const int jumpSet = 3;

	static readonly string[] setNames = { "bike_land", "bike_crash", "bike_start_ramp", "bike_jump" };
	static readonly int[] setSizes = { 3, 3, 1, 2 };

	public static GameSoundManager.Sound wheelId;
	public static GameSoundManager.Sound spinId;
	public static GameSoundManager.Sound pedalSlowId;
	public static GameSoundManager.Sound pedalMediumId;
	public static GameSoundManager.Sound pedalFastId;
	public static GameSoundManager.Sound windBikeId;
	public static GameSoundManager.Sound windCrashedId;

	static GameSoundManager.Sound[][] sets;
	static bool isLoaded;

	// Gains move towards their targets at these rates per second.
	const float gainRise = 8f;
	const float gainFall = 4f;
	// Above this height over the track a wheel is silent.
	const float silentHeight = 3f;

	/// <summary>
	/// Loads the clips once; cheap to call again. Nothing is loaded while sound effects are off.
	/// </summary>
	public static void LoadSounds()
	{
		if (isLoaded || !Config.instance.enableSound)
			return;
		isLoaded = true;

		GameSoundManager soundManager = MonoSingleton<GameSoundManager>.instance;
		wheelId = Load(soundManager, "bike_wheel_loop_01");
		spinId = Load(soundManager, "bike_spin_loop_01");
		pedalSlowId = Load(soundManager, "bike_pedal_slow_01");
		pedalMediumId = Load(soundManager, "bike_pedal_medium_01");
		pedalFastId = Load(soundManager, "bike_pedal_fast_01");
		windBikeId = Load(soundManager, "wind_bike_loop_01");
		windCrashedId = Load(soundManager, "wind_crashed_loop_01");

		sets = new GameSoundManager.Sound[setNames.Length][];
		for (int s = 0; s < setNames.Length; s++)
		{
			sets[s] = new GameSoundManager.Sound[setSizes[s]];
			for (int i = 0; i < setSizes[s]; i++)
				sets[s][i] = Load(soundManager, string.Format("{0}_{1:D2}", setNames[s], i + 1));
		}
	}

	static GameSoundManager.Sound Load(GameSoundManager soundManager, string name)
	{
		// The Sound object exists even when its clip is missing, so callers can compare clips.
		GameSoundManager.Sound sound = new GameSoundManager.Sound();
		soundManager.LoadSoundEffect(name, ref sound);
		sound.name = name;
		return sound;
	}

	/// <summary>
	/// A one-shot sound by set and index; null when there is no such sound.
	/// </summary>
	public static GameSoundManager.Sound GetSound(int setId, int index)
	{
		LoadSounds();
		if (sets == null || setId < 0 || setId >= sets.Length)
			return null;
		GameSoundManager.Sound[] set = sets[setId];
		if (index < 0 || index >= set.Length)
			return null;
		return set[index];
	}

	public static int GetSetSize(int setId)
	{
		LoadSounds();
		return sets == null || setId < 0 || setId >= sets.Length ? 0 : sets[setId].Length;
	}

	public static void SetSoundIfNeeded(AudioSource source, GameSoundManager.Sound sound)
	{
		if (source == null || sound == null)
			return;
		if (source.clip != sound.clip)
			source.clip = sound.clip;
	}

	static float MoveGain(float gain, float target)
	{
		float rate = target > gain ? gainRise : gainFall;
		return Mathf.MoveTowards(gain, target, rate * Time.deltaTime);
	}

	static float HeightAboveTrack(Vector3 position, TrackMesh track)
	{
		if (track == null)
			return 0f;
		return position.y - track.GetInterpolatedHeightAt(position.x);
	}

	static float MasterGain
	{
		get { return DebugSettings.instance.masterVolume * Config.instance.soundVolume; }
	}

	/// <summary>
	/// Rolling wheels: louder and higher the faster the wheel turns (angleChange is its turn this
	/// frame), silent in the air.
	/// </summary>
	public static void CalculateWheels(bool inAir, float angleChange, Vector3 position, TrackMesh track, ref float gain, out float pitch, out float volume)
	{
		float speed = Mathf.Abs(angleChange) / Mathf.Max(Time.deltaTime * Time.deltaTime, 1e-6f);
		float strength = Mathf.Clamp01(speed / 60f);
		float ground = 1f - Mathf.Clamp01(HeightAboveTrack(position, track) / silentHeight);
		float target = inAir ? 0f : strength * ground;

		gain = MoveGain(gain, target);
		pitch = Mathf.Lerp(0.7f, 1.4f, strength);
		volume = gain * MasterGain;
	}

	/// <summary>
	/// The free-spinning wheel whir while the rear wheel turns without being pedalled. Pitch
	/// follows the wheel speed but eases towards it.
	/// </summary>
	public static void CalculateSpin(bool inAir, float angleChange, Vector3 position, TrackMesh track, ref float gain, ref float currentPitch, out float pitch, out float volume)
	{
		float speed = Mathf.Abs(angleChange) / Mathf.Max(Time.deltaTime, 1e-6f);
		float strength = Mathf.Clamp01(speed / 30f);
		float target = strength * (inAir ? 1f : 0.5f);

		gain = MoveGain(gain, target);
		currentPitch = Mathf.MoveTowards(currentPitch, Mathf.Lerp(0.8f, 1.6f, strength), 2f * Time.deltaTime);
		pitch = Mathf.Max(currentPitch, 0.1f);
		volume = gain * MasterGain;
	}

	public static void CalculatePedal(bool isPedalling, float pedalSpeed, ref float gain, out float pitch, out float volume)
	{
		float target = isPedalling ? Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(pedalSpeed)) : 0f;

		gain = MoveGain(gain, target);
		pitch = Mathf.Lerp(0.9f, 1.2f, Mathf.Clamp01(pedalSpeed));
		volume = gain * MasterGain;
	}

	/// <summary>
	/// Wind by speed (strength), stronger in the air and high above the track.
	/// </summary>
	public static void CalculateWind(bool inAir, float strength, Vector3 position, TrackMesh track, ref float gain, out float pitch, out float volume)
	{
		float speed = Mathf.Clamp01(strength / 50f);
		float height = Mathf.Clamp01(HeightAboveTrack(position, track) / 20f);
		float target = speed * (inAir ? Mathf.Lerp(0.6f, 1f, height) : 0.3f);

		gain = MoveGain(gain, target);
		pitch = Mathf.Lerp(0.8f, 1.3f, speed);
		volume = gain * MasterGain;
	}
}
