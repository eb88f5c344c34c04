/*
 * Plays a replayed bike's sounds on AudioSources that it adds to a root object. Init must run
 * before Update or any other call, because it creates every source. Looping wheel, pedal, spin and
 * wind sources are started at zero volume and then get their volume and pitch each frame from the
 * BikeSound calculations. One-shot effects come in through PlayReplayEffect. Every volume is
 * scaled by replayVolume, which SetReplayVolume can fade, and pausing is tracked in isPaused so
 * that Update does not restart paused loops.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReplayBikeSoundController : MonoBehaviour
{
    AudioSource bikeAudio
    {
        // Each read advances the index before returning a source, so four reads in a row give
        // sources 1, 2, 3 and 0. Overlapping effects therefore land on different sources.
        get
        {
            bikeAudioId = (bikeAudioId + 1) % 4;
            return bikeAudios[bikeAudioId];
        }
    }


    const int numberOfAudioSources = 4;

    ReplayBike replayBike;
    GameSoundManager soundManager;
    GameObject soundControllerRoot;
    AudioSource[] bikeAudios;
    int bikeAudioId;

    /// <summary>
    /// Holds every source created by InitAudioSource, so that stopping and pausing reach all of
    /// them.
    /// </summary>
    List<AudioSource> allAudioSources = new List<AudioSource>();

    bool isSoundEnabled { get { return MonoSingleton<GameSoundManager>.instance.isSoundEnabled; } }
    bool isInTrackEditor { get { return Scenes.IsCurrentScene(Scenes.trackEditor); } }
    bool isWatchingBike { get { return !isInTrackEditor && replayBike != null && replayBike.hasCameraFocus; } }

    AudioSource spinAudio;
    AudioSource pedalAudio;
    AudioSource wheelAudio;
    AudioSource windAudio;
    AudioSource startRamp;

    float spinGain;
    float spinPitch;
    float pedalGain;
    float wheelGain;
    float windGain;

    /// <summary>
    /// Units of volume per second used by the fade in Update. It keeps its last value until
    /// SetReplayVolume changes it.
    /// </summary>
    float replayFadeVelocity = 1f;
    float replayTargetVolume = 1f;
    float replayVolume = 1f;

    bool isPaused;

    public void Init(GameObject root, ReplayBike bike)
    {
        this.soundControllerRoot = root;
        replayBike = bike;

        soundManager = GameSoundManager.instance;

        BikeSound.LoadSounds();

        bikeAudios = new AudioSource[numberOfAudioSources];

        for (int i = 0; i < numberOfAudioSources; i++)
        {
            bikeAudios[i] = InitAudioSource(false);
        }

        spinAudio = InitAudioSource(true);
        pedalAudio = InitAudioSource(true);
        wheelAudio = InitAudioSource(true);
        windAudio = InitAudioSource(true);
        startRamp = InitAudioSource(false);
    }

    public void OnDisableSound()
    {
        for (int i = 0; i < allAudioSources.Count; i++)
        {
            allAudioSources[i].Stop();
        }
    }

    public void PlayReplayEffect(int soundSetId, int indexInSet, float volume, float pitch)
    {
        if (!isSoundEnabled)
        {
            return;
        }

        GameSoundManager.Sound sound = BikeSound.GetSound(soundSetId, indexInSet);

        // Effects play only while this bike has camera focus outside the track editor.
        if (!DebugSettings.instance.replaySound || !isWatchingBike)
        {
            return;
        }

        if (sound == null)
        {
            Debug.LogWarning(string.Format("Could not find sound with id={0} in set={1}", indexInSet, soundSetId));
            return;
        }

        // Set 2 always uses the dedicated startRamp source, whose volume Update sets from the
        // distance past the lap start. Playback starts up to 0.1 seconds into the clip.
        if (soundSetId == 2)
        {
            float timeOffset = Random.value * 0.1f;
            soundManager.PlayEffect(startRamp, sound, pitch, 0f, volume * replayVolume, timeOffset);
        }
        else
        {
            AudioSource effectSound = bikeAudio;
            soundManager.PlayEffect(effectSound, sound, pitch, 0f, volume * replayVolume, 0f);
            // Sources are created fully 2D; a round-robin source becomes 3D after its first
            // effect.
            if (effectSound.spatialBlend == 0f)
            {
                effectSound.spatialBlend = 1f;
            }
        }
    }

    void Update()
    {
		if (!isSoundEnabled)
        {
            return;
        }

        // Update sounds
        BikeSound.LoadSounds();

        // Wheels -----
        BikeSound.SetSoundIfNeeded(wheelAudio, BikeSound.wheelId);

        // Each loop starts silent, at a random point within its first half second. Its real volume
        // is set further down in this same Update.
        if (DebugSettings.instance.wheelsSound && DebugSettings.instance.replaySound && wheelAudio.clip && !wheelAudio.isPlaying && !isPaused)
        {
            wheelAudio.loop = true;
            wheelAudio.volume = 0f;
            wheelAudio.time = Random.value * 0.5f;
            wheelAudio.Play();
        }

        // Pedal -----
        GameSoundManager.Sound pedalSound = BikeSound.pedalFastId;

        // When the bike is not pedalling, the fast clip stays selected. Otherwise the speed picks
        // the clip: 0.2 gives slow, 0.5 gives medium and 0.9 gives fast.
        if (replayBike.isPedalling)
        {
            if (replayBike.pedalSpeed <= 0.33f)
                pedalSound = BikeSound.pedalSlowId;
            else if (replayBike.pedalSpeed <= 0.67f)
                pedalSound = BikeSound.pedalMediumId;
            else
                pedalSound = BikeSound.pedalFastId;
        }

        // The old clip is stopped and cleared before SetSoundIfNeeded runs, so a change of pedal
        // speed band swaps the loop.
        if (pedalAudio.clip != pedalSound.clip)
        {
            pedalAudio.Stop();
            pedalAudio.clip = null;
        }

        BikeSound.SetSoundIfNeeded(pedalAudio, pedalSound);

        if (DebugSettings.instance.wheelsSound && DebugSettings.instance.replaySound && pedalAudio.clip && !pedalAudio.isPlaying && !isPaused)
        {
            pedalAudio.loop = true;
            pedalAudio.volume = 0f;
            pedalAudio.time = Random.value * 0.5f;
            pedalAudio.Play();
        }

        // Spin -----
        BikeSound.SetSoundIfNeeded(spinAudio, BikeSound.spinId);

        if (DebugSettings.instance.wheelsSound && DebugSettings.instance.replaySound && spinAudio.clip && !spinAudio.isPlaying && !isPaused)
        {
            spinAudio.loop = true;
            spinAudio.volume = 0f;
            spinAudio.time = Random.value * 0.5f;
            spinAudio.Play();
        }

        // Wind -----
        GameSoundManager.Sound windSound = replayBike.hasCrashed ? BikeSound.windCrashedId : BikeSound.windBikeId;

        // Crashing switches the wind loop to its crashed clip in the same way as the pedal swap
        // above.
        if (windAudio.clip != windSound.clip)
        {
            windAudio.Stop();
            windAudio.clip = null;
        }

        BikeSound.SetSoundIfNeeded(windAudio, windSound);

        if (DebugSettings.instance.windSound && DebugSettings.instance.replaySound && isWatchingBike && windAudio.clip && !windAudio.isPlaying && !isPaused)
        {
            windAudio.loop = true;
            windAudio.volume = 0f;
            windAudio.time = Random.value * 0.5f;
            windAudio.Play();
        }


        // Calculate

        float timeStep = Time.fixedDeltaTime;

        TrackMesh track = replayBike.track;
        Vector3 position = replayBike.bikeNode.ragdollBike.ragFrame.position;

        // Wheels -----
        float rw = replayBike.rearWheelAngleVelocity * 2f * Time.deltaTime;
        float fw = replayBike.frontWheelAngleVelocity * 2f * Time.deltaTime;
        bool wheelInAir = !replayBike.rearWheelIsInContact && !replayBike.frontWheelIsInContact;
        // A crashed bike feeds no wheel motion. Otherwise the rear wheel is used while it touches
        // the ground, and the front wheel when it does not.
        float angleChange = replayBike.hasCrashed ? 0f : replayBike.rearWheelIsInContact ? rw : fw;

        float pitch;
        float volume;

        BikeSound.CalculateWheels(wheelInAir, angleChange * Time.deltaTime, position, track, ref wheelGain, out pitch, out volume);

        wheelAudio.volume = volume * replayVolume;
        wheelAudio.pitch = pitch;

        // Spin -----
        bool inAir = !replayBike.rearWheelIsInContact;

        // Spin gets the rear wheel motion only while the rider is neither pedalling nor crashed.
        BikeSound.CalculateSpin(inAir, replayBike.isPedalling || replayBike.hasCrashed ? 0f : rw, position, track, ref spinGain, ref spinPitch, out pitch, out volume);

        spinAudio.volume = volume * replayVolume;
        spinAudio.pitch = pitch;

        // Pedal -----
        BikeSound.CalculatePedal(replayBike.isPedalling, replayBike.hasCrashed ? 0f : replayBike.pedalSpeed, ref pedalGain, out pitch, out volume);

        pedalAudio.volume = volume * replayVolume;
        pedalAudio.pitch = pitch;

        // Wind -----
        if (DebugSettings.instance.windSound && isWatchingBike)
        {
            bool wheelInAir2 = !replayBike.rearWheelIsInContact && !replayBike.frontWheelIsInContact;
            float windStrength = replayBike.riderVelocity.magnitude;

            BikeSound.CalculateWind(wheelInAir2, windStrength, position, track, ref windGain, out pitch, out volume);

            windAudio.volume = volume * replayVolume;
            windAudio.pitch = pitch;
        }

        // Ramp -----
        float rampVolume = 1f - Mathf.Clamp01((replayBike.bikeNode.rearWheel.position.x - track.startLapPosition.x) / 20f);
        // The ramp sound fades out over 20 units past the lap start: 0 units gives 1, 10 gives
        // 0.5, and 20 or more gives 0.
        startRamp.volume = rampVolume * replayVolume * DebugSettings.instance.masterVolume * Config.instance.soundVolume;


        // Fade volume
        if (replayVolume != replayTargetVolume && DebugSettings.instance.replaySound)
        {
            // The fade moves at replayFadeVelocity per second and only advances while the
            // replay-sound setting is on.
            replayVolume = Mathf.MoveTowards(replayVolume, replayTargetVolume, replayFadeVelocity * Time.fixedDeltaTime);
        }

    }

    AudioSource InitAudioSource(bool playOnAwake)
    {
        // When there is no root, null is returned and nothing is added to allAudioSources.
        if (soundControllerRoot != null)
        {
            AudioSource source = soundControllerRoot.AddComponent<AudioSource>();

            // Defaults.
            source.playOnAwake = playOnAwake;
            source.maxDistance = 200f;
            source.spatialBlend = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;

            allAudioSources.Add(source);

            return source;
        }

        return null;
    }

    public void SetPauseState(bool paused)
    {
        // Repeated calls with the same state do nothing, so UnPause is not sent again to sources
        // that are already playing.
        if (isPaused != paused)
        {
            for (int i = 0; i < allAudioSources.Count; i++)
            {
                SetPausedOnAudio(allAudioSources[i], paused);
            }

            isPaused = paused;
        }
    }

    void SetPausedOnAudio(AudioSource source, bool paused)
    {
        // Pausing touches only playing sources, while unpausing goes to every source.
        if (paused && source.isPlaying)
        {
            source.Pause();
        }
        else if (!paused)
        {
            source.UnPause();
        }
    }

    /// <summary>
    /// Zeroing the gains as well as the volumes makes the next BikeSound calculations start from
    /// silence.
    /// </summary>
    public void BikeReset()
    {
        wheelGain = 0f;
        wheelAudio.volume = 0f;

        spinAudio.volume = 0f;
        spinGain = 0f;
        spinPitch = 0f;

        pedalAudio.volume = 0f;
        pedalGain = 0f;

        windAudio.volume = 0f;
        windGain = 0f;
    }

    public void SetReplayVolume(float volume, float fadeDuration = 0f)
    {
        replayTargetVolume = Mathf.Clamp01(volume);
        if (fadeDuration > 0f)
        {
            float diff = replayTargetVolume - replayVolume;
            // For example, fading from 1 to 0 over 2 seconds gives 0.5 per second. The target is
            // clamped to 0–1 first.
            replayFadeVelocity = Mathf.Abs(diff) / fadeDuration;
        }
        else
        {
            // With no fade duration, the new volume takes effect on the next Update.
            replayVolume = replayTargetVolume;
        }
    }
}
