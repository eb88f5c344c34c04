/*
 * Plays a recorded run on a bike object by pulling an interpolated frame from a Replay each update
 * and copying its pose, wheel spin, pedalling and rider stance into the Bike base, while trails
 * and sound follow the recorded flags. The static loaders build and load a Replay, instantiate the
 * prefab and link the replay's event player back to the new bike, with LoadReplay as the shared
 * last step. RestartFromBeginning rewinds both the replay and the bike node, and LoadFrame is the
 * per-update entry point, which can also run backward.
 */
using System;
using System.IO;
using UnityEngine;

public sealed class ReplayBike : Bike {
    public ReplayBikeSoundController soundController;

    public Replay replay;
    
    private BikeReplayFrame frame;
    public float frontWheelAngleVelocity { get; private set; }
    public float rearWheelAngleVelocity { get; private set; }
    public bool frontWheelIsInContact { get; private set; }
    public bool rearWheelIsInContact { get; private set; }

    private Vector2 lastBikePosition;

    /// <summary>
    /// Seconds since the frame flags last showed rear-wheel contact; passed to UpdateRiderMovement.
    /// </summary>
    private float rearWheelInAirForTime = 0;
    
    /// <summary>
    /// Delay added on top of the recorded run: LoadFrame plays that much earlier in the recording,
    /// and finishTime grows by the same amount.
    /// </summary>
    public float slowDownSeconds {
        get;
        set;
    }

    public override bool isJumping {
        get { return frame.flags.isJumping; }
    }

    private bool m_isStopping;

    public override bool isStopping {
        get { return m_isStopping; }
    }

    public void SetStopping(bool value) {
        m_isStopping = value;
    }

    private bool m_isPaused;

    public bool isPaused {
        get { return m_isPaused; }
        set {
            m_isPaused = value;
            soundController.SetPauseState(value);
        }
    }

    public float finishTime {
        get {
            return replay.finishTime + slowDownSeconds;
        }
    }

    /// <summary>
    /// Load errors inside Replay surface here as exceptions; the zip variant instead returns null
    /// when the replay cannot be unpacked.
    /// </summary>
    public static ReplayBike LoadFromFile(string replayFile, ReplayBike prefab) {
        Replay replay = new Replay();
        replay.LoadFromFile(replayFile);

        return LoadReplay(replay, prefab);
    }

    public static ReplayBike LoadFromZipFile(string zip, string replayFile, ReplayBike prefab) {
        Replay replay = new Replay();
        if (replay.LoadFromZipFile(zip, replayFile)) {
            return LoadReplay(replay, prefab);
        }
        return null;
    }

    public static ReplayBike LoadFromStream(Stream stream, ReplayBike prefab) {
        Replay replay = new Replay();
        replay.LoadFromStream(stream);

        return LoadReplay(replay, prefab);
    }

    /// <summary>
    /// Shares the replay's player information with the bike and points the event player at this
    /// bike, so replayed events act on it.
    /// </summary>
    public static ReplayBike LoadReplay(Replay replay, ReplayBike prefab) {
        ReplayBike instance = Instantiate(prefab);
        instance.replay = replay;
        
        instance.playerInformation = replay.playerInformation;
        replay.eventPlayer.bike = instance;
        
        return instance;
    }

    /// <summary>
    /// Loads the whole replay only to read the finish time from the header; gives -1 when no header
    /// was read.
    /// </summary>
    public static float LoadFinishTimeFromZipFile(string zip, string replayFile) {
        Replay replay = new Replay();
        replay.LoadFromZipFile(zip, replayFile);
        float finishTime = replay.finishTime;
        replay.CloseAllFiles();
        return finishTime;
    }

    protected override void Awake() {
        base.Awake();
        // Both crash detectors are disabled, so a replay bike does not detect crashes itself.
        isReplay = true;
        bikeNode.SetIsReplay();
        bikeNode.riderCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Disabled);
        bikeNode.bikeCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Disabled);
        
        GameObject soundControllerGameObject = new GameObject("soundController");
        soundController = soundControllerGameObject.AddComponent<ReplayBikeSoundController>();
        
        // The sound object is parented to the ragdoll head and placed at its origin, so sound
        // follows the rider's head.
        GameObjectTools.AddChild(bikeNode.ragdollRider.head.gameObject, soundControllerGameObject);
        soundControllerGameObject.transform.localPosition = Vector3.zero;
        
        soundController.Init(soundControllerGameObject, this);
    }

    /// <summary>
    /// Overwrites the loaded player information in place, so the replay shows the given profile's
    /// rider, bike and identity.
    /// </summary>
    public void CopyCareerOpponentPlayerInfo(Profile profile) {
        PlayerInformation info = replay.playerInformation;
        info.rider = profile.rider;
        info.bike = profile.bike;
        info.username = profile.name;
        info.userId = profile.userId;
        info.nation = profile.nation;
        info.region = profile.region;
        info.level = profile.level;
    }

    public void RestartFromBeginning() {
        replay.RestartFromBeginning();
        // The replay rewind zeroes its read index so LoadFrame(0) reseeds from frame 0, and
        // lastBikePosition is set to that frame's position so the first speed is measured from the
        // start rather than from wherever the bike was.
        bikeNode.Reset();
        bikeNode.isRagdollEnabled = false;
        bikeNode.animator.SetFloat("StartVariation", UnityEngine.Random.value);
        frame = replay.LoadFrame(0f);
        bikePosition = frame.position;
        lastBikePosition = frame.position;
        riderVelocity = Vector2.zero;
        soundController.BikeReset();
        m_isStopping = false;
        ResetRiderMovement();
    }

    // replayTime is current time in replay
    public void LoadFrame(float replayTime, bool reverse = false) {
        // Shifts the recording later in time. Example: with slowDownSeconds 2, a replayTime of 5
        // shows the recorded frame at 3 s.
        if (slowDownSeconds > 0f) {
            replayTime -= slowDownSeconds;
        }

        frame = replay.LoadFrame(replayTime, reverse);
        if (color != null) {
            Color ghostColor = color.Value;
            float maxDuration = replay.GetReplayTimeLength();
            float ghostAlphaValue = Mathf.Lerp(color.Value.a, 0.0f, Mathf.Clamp01(replayTime - (maxDuration - 1.0f)));
            ghostColor.a = ghostAlphaValue;
        }
        
        // Speed is the position change since the previous call divided by this update's delta
        // time, so it assumes one LoadFrame call per frame.
        Vector2 replayBikeSpeed = (frame.position - lastBikePosition) / Time.deltaTime;
        riderVelocity = replayBikeSpeed;
        UpdateVisuals(replayBikeSpeed);
        lastBikePosition = frame.position;
    }

    private void UpdateVisuals(Vector2 bikeVelocity) {
        if (bikeNode.boostTrail.gameObject.activeSelf) {
            bikeNode.boostTrail.UpdateBoostTrail(frame.flags.isHoldingDown, riderVelocity.x);
        }
        
        // While the ragdoll is active, the dust trail is cleared and the bike pose is left
        // untouched; if the dust trail is inactive, the pose keeps updating even with the ragdoll
        // on.
        if (bikeNode.isRagdollEnabled && bikeNode.dustTrail.gameObject.activeSelf) {
            bikeNode.dustTrail.UpdateTrail(Vector3.zero, Vector3.zero, false, false, 0, 0, 0, false);
            return;
        }

        frontWheelAngleVelocity = frame.frontWheel.angularVelocity;
        rearWheelAngleVelocity = frame.rearWheel.angularVelocity;

        // Wheel angles are integrated here from the recorded angular velocities.
        frontWheelAngle += frontWheelAngleVelocity * Time.deltaTime;
        rearWheelAngle += rearWheelAngleVelocity * Time.deltaTime;

        bikePosition = frame.position;
        bikeRotation = frame.rotation;

        localReferenceShoulderPosition = frame.riderTransform.displacement;
        localReferenceBodyRotation = frame.riderTransform.rotation;
        isPedalling = frame.pedal.isPedalling;
        pedalSpeed = frame.pedal.pedalSpeed;
        pedalForce = frame.pedal.force;

        // The pivot comes from the recorded position and rotation alone, before the rider offset
        // is computed.
        Vector3 bikePivotPosition = CalculateBikePivotPosition(bikePosition, bikeRotation);

        if (frame.flags.isRearWheelContact) {
            rearWheelInAirForTime = 0f;
        } else {
            rearWheelInAirForTime += Time.deltaTime;
        }
        
        Vector3 riderOffset;
        float riderRotationZ;

        UpdateRiderMovement(frame.flags.isHoldingDown, frame.rearWheelToAssDistanceX, rearWheelInAirForTime, out riderOffset, out riderRotationZ);
        // Z Euler angle of the rotation from Drasania.Math, converted to degrees.
        bikeAngle = Drasania.Math.GetEulerAngleZ(bikeRotation) * Mathf.Rad2Deg;
        UpdateBikeNode(bikePivotPosition, bikeRotation, riderOffset, bikeAngle);

        Vector3 rearWheelPosition = bikeNode.rearWheel.position;
        Vector3 frontWheelPosition = bikeNode.frontWheel.position;

        if (bikeNode.dustTrail.gameObject.activeSelf) {
            float surfaceVelocity = 0f;
            // Dust uses the speed only when the bike moves toward positive x; moving backward
            // gives 0.
            if (bikeVelocity.x > 0f) {
                surfaceVelocity = bikeVelocity.magnitude;
            }

            TrackMesh track = GameSystem.instance.level.track;
            float bikeWheelRadius = 1.185f;
            Plane2 rearWheelPlane = track.GetPlaneAt(rearWheelPosition.x);
            Plane2 frontWheelPlane = track.GetPlaneAt(frontWheelPosition.x);

            // Height of the wheel bottom above the track line beneath it: centre y minus the 1.185
            // radius minus the track y. Example: a centre at 3.2 over track at 2.0 gives 0.015,
            // below 0.05, so the wheel counts as in contact.
            float rearWheelHeight = rearWheelPosition.y - bikeWheelRadius - rearWheelPlane.GetYAtX(rearWheelPosition.x);
            float frontWheelHeight = frontWheelPosition.y - bikeWheelRadius - frontWheelPlane.GetYAtX(frontWheelPosition.x);

            frontWheelIsInContact = frontWheelHeight < 0.05f;
            rearWheelIsInContact = rearWheelHeight < 0.05f;

            // The trail is driven by the recorded contact flags; the contact computed above is
            // exposed only through the public properties.
            bikeNode.dustTrail.UpdateTrail(frontWheelPosition, rearWheelPosition, frame.flags.isFrontWheelContact, frame.flags.isRearWheelContact, frontWheelHeight, rearWheelHeight, surfaceVelocity, frame.flags.isThrottling);
        }
    }
}
