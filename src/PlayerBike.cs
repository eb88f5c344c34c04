/*
 * Drives the player's bike by turning input flags into BMX physics, then turning the physics
 * result into the bike and rider pose. Each UpdatePhysics call sends throttle, brake, lean, manual
 * and a pending rocket shot to bmxBike and steps it. It then copies the wheel centres into the
 * BikePhysics store and calls UpdateVisuals, which poses the bike from either those positions or
 * the ragdoll bodies. A hit sets isRagdollEnabled, which hands the current motion to the ragdoll
 * and pauses the physics bike; once isDoneCrashing holds, shouldRespawn makes the same
 * UpdatePhysics call respawn the bike through ResetAfterCrash and ResetBike. Tricks are armed by
 * OnPressTrick, started from Update after a grace period and airtime check, and scored by
 * OnLandTrickSafely into TurboVariables. After the finish line, UpdateEndRace walks
 * EndAnimationState from self-righting through pedalling to a powerslide or stand; Setup must run
 * first because it creates bmxBike and the sound controller.
 */
using System;
using System.Collections;
using Drasania;
using UnityEngine;
using VerletPhysics;
using VerletSandbox;
using Vector2d = VerletPhysics.Vector2d;

public sealed class PlayerBike : Bike
{
    /// <summary>
    /// Created in Setup and parented under the ragdoll rider's head; the isPaused setter forwards
    /// the pause state to it.
    /// </summary>
    public PlayerBikeSoundController soundController;

    /// <summary>
    /// Replaced in Awake; holds the current and previous positions of the wheel centres and bike
    /// centre, from which UpdateVisuals reads velocities.
    /// </summary>
    public BikePhysics physics;

    [NonSerialized]
    public Drasania.BMX.BmxGameObject bmxBike;
    /// <summary>
    /// Optional; every use in this class checks it for null first.
    /// </summary>
    public ReplayRecorder replayRecorder;

    /// <summary>
    /// Set by UseRocket and consumed by the next UpdatePhysics call, which fires the rocket once
    /// and clears it; isUsingRocket reports true in between.
    /// </summary>
    bool useRocket;

    public delegate void OnUseRocket(float volume = 1f, float pan = 0f);
    /// <summary>
    /// Invoked when the rocket is used
    /// </summary>
    public OnUseRocket onUseRocket;

    /// <summary>
    /// Phases of the post-finish sequence, advanced only by UpdateEndRace; stays NotStarted until
    /// OnCrossedFinishLine moves it to SelfRighting.
    /// </summary>
    enum EndAnimationState
    {
        NotStarted,
        SelfRighting,
        PreBraking,
        Pedalling,
        Stopping,
        Done
    }

    EndAnimationState endAnimationState = EndAnimationState.NotStarted;

    /// <summary>
    /// Set in Update on any key press while crashed; cleared when the ragdoll is turned off, so
    /// each crash needs its own key press.
    /// </summary>
    bool hasPressedAnyKeyAfterCrash;

    /// <summary>
    /// Both components are forwarded to the gyro on every UpdatePhysics call; ResetBike and
    /// OnCrossedFinishLine zero it.
    /// </summary>
    public Vector2 lean = default(Vector2);

    /// <summary>
    /// Set by UpdateVisuals once the crash is over and consumed in the same UpdatePhysics call;
    /// ResetBikeNode also reads it to decide whether to defer the crash detection mode.
    /// </summary>
    public bool shouldRespawn { get; private set; }
    /// <summary>
    /// Mirrors of the physics wheels whose positions and velocities are refreshed by UpdateVisuals
    /// while the ragdoll is off.
    /// </summary>
    public Wheel rearWheel { get; private set; }
    public Wheel frontWheel { get; private set; }

    public bool isDoingTrick { get; private set; }
    public bool isEndingTrick { get; private set; }
    public bool hasPressedTrickButton { get; private set; }
    public bool shouldEndTrick { get; private set; }

    public bool isBraking { get; set; }
    public bool isThrottling { get; set; }
    public bool isManualling { get; set; }

    public override bool isStopping => endAnimationState == EndAnimationState.Stopping;
    public bool isDoingPowerslide => endAnimationState == EndAnimationState.Stopping && canPowerslide;
    public bool isDonePowersliding => endAnimationState == EndAnimationState.Done;
    /// <summary>
    /// With the 3 second delay, a crash at time 0 ends at 3 seconds at the earliest, and only then
    /// if a key was pressed or the finish line was crossed.
    /// </summary>
    public bool isDoneCrashing => ragdollTimer >= ragdollDelay && (hasPressedAnyKeyAfterCrash || MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine);

    /// <summary>
    /// ragdollTimer only grows while the ragdoll is enabled and is zeroed on every non-ragdoll
    /// visual update, so this is true exactly during a crash.
    /// </summary>
    public bool isCrashing => ragdollTimer > 0;

    /// <summary>
    /// Set by OnHitDetected for the "Endgate" tag; while true, entering the ragdoll skips the ouch
    /// sound.
    /// </summary>
    public bool crashedOnEndGate;

    public bool isPedallingForPowerslide { get; private set; } = false;

    // Powersliding

    [SerializeField] float timeOnGroundBeforePowersliding;
    /// <summary>
    /// Compared with the absolute gyro tilt in the SelfRighting state.
    /// </summary>
    [SerializeField] double maxLeanBeforePowersliding;
    /// <summary>
    /// Compared with riderVelocity.x when PreBraking ends, to choose between a powerslide and a
    /// plain stand.
    /// </summary>
    [SerializeField] float minVelocityForPowersliding;

    /// <summary>
    /// Decided once when PreBraking ends; it picks the pedalling target foot position and the final
    /// animator trigger.
    /// </summary>
    bool canPowerslide;

    // Pedalling

    [SerializeField] AnimationCurve velocityToPedalForce;
    /// <summary>
    /// The velocity curve is sampled at the rear wheel's x speed and this one at the absolute x
    /// part of the track normal, so steeper slopes sample further along it; their sum is the raw
    /// pedal force target.
    /// </summary>
    [SerializeField] AnimationCurve trackNormalToPedalForce;

    /// <summary>
    /// The rate in which the pedal force changes
    /// </summary>
    [SerializeField] float pedalForceSmoothRate;
    /// <summary>
    /// Per-second rates at which chargedPedalForce refills while not pedalling and drains while
    /// pedalling, within 0 to 1.
    /// </summary>
    [SerializeField] float pedalForceRechargeRate;
    [SerializeField] float pedalForceDischargeRate;

    /// <summary>
    /// Reserve between 0 and 1 that is added to the pedal force target; ResetBike sets it to full.
    /// </summary>
    float chargedPedalForce;

    /// <summary>
    /// Extra rise rate for pedal force after a reset; it decays by one per second of rising, so
    /// from 1.5 it is used up after 1.5 seconds of rising force.
    /// </summary>
    float startPedalForceRate;

    // Ragdoll

    const float ragdollDelay = 3.0f;
    /// <summary>
    /// Seconds the ragdoll must lie still before replay crash keyframes stop being written.
    /// </summary>
    const float ragdollReplayDelay = 1.0f;

    float ragdollTimer;
    /// <summary>
    /// Accumulated in SaveReplayFrame while neither the rider nor the bike frame is moving
    /// noticeably.
    /// </summary>
    float ragdollLayingStillTimer;

    /// <summary>
    /// Counts down in Update after a trick press; the request lapses if it runs out while the bike
    /// is on the ground.
    /// </summary>
    float trickStartGracePeriod;

    /// <summary>
    /// Set by PerformTrick; OnLandTrickSafely scores it and clears it, so a trick is scored at most
    /// once.
    /// </summary>
    Trick currentTrick;
    /// <summary>
    /// True from a scored landing until Update sees the bike grounded, at which point the combo
    /// streak is reset.
    /// </summary>
    bool isDoingCombo;

    /// <summary>
    /// hasRagdollStopped drives isRagdollIdle and stops replay keyframes; hasCountedCrash keeps the
    /// crash counter to one increment per crash; both are cleared when the ragdoll is enabled.
    /// </summary>
    bool hasRagdollStopped;
    bool hasCountedCrash;

    /// <summary>
    /// Pause is held by bmxBike; the setter also pauses sounds, while the ragdoll setter writes
    /// bmxBike.isPaused directly without touching the sounds.
    /// </summary>
    public bool isPaused
    {
        get
        {
            return bmxBike.isPaused;
        }
        set
        {
            bmxBike.isPaused = value;
            soundController.SetPauseState(value);
        }
    }

    public override bool isJumping
    {
        get { return bmxBike.gyro.isJumping; }
    }

    /// <summary>
    /// Screen distance in meters from the rear wheel to the ass of the rider.
    /// </summary>
    public float rearWheelToAssDistanceX { get; private set; }

    public bool isRagdollIdle
    {
        get { return isRagdollEnabled && hasRagdollStopped; }
    }

    /// <summary>
    /// Read from the physics bike, so only valid after Setup.
    /// </summary>
    public double frontWheelRadius
    {
        get { return bmxBike.bike.frontWheel.radius; }
    }

    public double distanceBetweenHubs
    {
        // Straight-line distance between the physics wheel centres, recomputed on each read.
        get { return (bmxBike.bike.frontWheel.position - bmxBike.bike.rearWheel.position).length; }
    }

    /// <summary>
    /// Set to 0.1 seconds while holding down for a manual and counted down each frame, so pedalling
    /// can only show again 0.1 seconds after release.
    /// </summary>
    float timeAfterManualToPedal;

    bool m_isRagdollEnabled;
    /// <summary>
    /// The setter returns early when the value does not change, so its side effects run once per
    /// transition into or out of the ragdoll.
    /// </summary>
    public bool isRagdollEnabled
    {
        get { return m_isRagdollEnabled; }
        set
        {
            if (m_isRagdollEnabled == value)
                return;

            var gameSystem = MonoSingleton<GameSystem>.instance;
            var ragdollBike = bikeNode.ragdollBike;
            var ragdollRider = bikeNode.ragdollRider;

            // The replay crash starts before any state changes, and is skipped while the level is
            // restarting.
            if (value && replayRecorder != null && !gameSystem.isRestartingLevel)
                replayRecorder.CrashBegin(ragdollRider, ragdollBike, MonoSingleton<LogicSystem>.instance.replayTime);

            if (value)
            {
                isDoingTrick = false;
                hasRagdollStopped = false;
                hasCountedCrash = false;
                ragdollLayingStillTimer = 0;

                // Crash detection is disabled so contacts made by the ragdoll itself cannot report
                // further hits.
                bikeNode.bikeCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Disabled);
                bikeNode.riderCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Disabled);

                // Every ragdoll bike part takes the rear wheel velocity so the crash continues the
                // bike's motion instead of starting from rest.
                ragdollBike.ragFrame.velocity = rearWheel.vel;
                ragdollBike.ragFrontWheel.velocity = frontWheel.vel;
                ragdollBike.ragRearWheel.velocity = rearWheel.vel;
                ragdollBike.ragHandle.velocity = rearWheel.vel;

                var oldFrontWheelPosition = physics.GetOldPosition(PhysicsPart.RearWheelCenter);
                var oldRearWheelPosition = physics.GetOldPosition(PhysicsPart.FrontWheelCenter);

                var newFrontWheelPosition = physics.GetPosition(PhysicsPart.RearWheelCenter);
                var newRearWheelPosition = physics.GetPosition(PhysicsPart.FrontWheelCenter);

                // Vector2.Angle gives degrees between the previous and current wheel-to-wheel
                // vectors; dividing by the fixed step gives a spin rate, for example 0.5 degrees
                // over 0.02 seconds gives 25, which is then held within plus or minus 50.
                var oldAngle = Vector2.Angle(oldRearWheelPosition - oldFrontWheelPosition, newRearWheelPosition - newFrontWheelPosition);
                float crashAngularVelocity = Mathf.Clamp(oldAngle / Time.fixedDeltaTime, -50, 50);

                var crashAngularVelocityVector3 = new Vector3(0, 0, crashAngularVelocity);

                ragdollBike.ragHandle.angularVelocity = crashAngularVelocityVector3;
                ragdollBike.ragFrame.angularVelocity = crashAngularVelocityVector3;

                var velocity = rearWheel.vel;
                // Each rider body gets the same linear velocity and spin as the bike frame and
                // handle.
                foreach (var rb in ragdollRider.bodies)
                {
                    rb.velocity = velocity;
                    rb.angularVelocity = crashAngularVelocityVector3;
                }

                // Debug option that adds random speed along z, out of the track plane, plus a
                // random spin about x, so crashes differ between runs.
                if (DebugSettings.instance.pokeRagdollOnCrash)
                {
                    ragdollBike.ragFrame.velocity += new Vector3(0, 0, UnityEngine.Random.Range(-10.0f, 10.0f));

                    var velocityPoke = new Vector3(0, 0, UnityEngine.Random.Range(-10.0f, 10.0f));
                    foreach (var rb in ragdollRider.bodies)
                    {
                        rb.velocity += velocityPoke;
                    }

                    ragdollBike.ragFrame.angularVelocity += Vector3.right * UnityEngine.Random.Range(-2.0f, 2.0f);
                }

                // The hasInstance check comes first so a missing LogicSystem is never created
                // here; no ouch plays after the finish or on an end gate crash.
                if (MonoSingleton<LogicSystem>.hasInstance && !MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine && !crashedOnEndGate)
                {
                    MonoSingleton<GameSoundManager>.instance.PlaySpeakerOuch();
                }
            }
            else
            {
                hasPressedAnyKeyAfterCrash = false;

                if (replayRecorder != null && !gameSystem.isRestartingLevel)
                    replayRecorder.CrashEnd();
            }

            // The physics bike is paused for the whole ragdoll; on leaving it, the bike stays
            // paused only if the debug setting asks for it.
            bmxBike.isPaused = (DebugSettings.instance.pausePhysicsAfterCrashReset || value);

            // hasCrashed is written last, after the bike node and backing field, so code reading
            // it sees a consistent ragdoll state.
            bikeNode.isRagdollEnabled = value;
            m_isRagdollEnabled = value;
            hasCrashed = value;
        }
    }

    /// <summary>
    /// Both detectors get half the rear wheel velocity, for example (10, 0) becomes (5, 0).
    /// </summary>
    public void UpdateCrashDetectionVelocity()
    {
        var crashDetectionVelocity = (Vector3)rearWheel.vel;
        bikeNode.bikeCrashDetection.SetVelocity(crashDetectionVelocity * 0.5f);
        bikeNode.riderCrashDetection.SetVelocity(crashDetectionVelocity * 0.5f);
    }

    /// <summary>
    /// The physics store and the wheel mirrors are created here so they exist before Start resets
    /// the bike node.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        isReplay = false;
        bikeNode.riderCrashDetection.playerBike = this;
        bikeNode.bikeCrashDetection.playerBike = this;

        physics = new BikePhysics();

        rearWheel = new Wheel();
        frontWheel = new Wheel();
    }

    /// <summary>
    /// Order matters: the base setup runs first, then the physics bike and sound controller are
    /// created, then stats are chosen and passed to bmxBike.Init.
    /// </summary>
    public void Setup(Level level, MutableDictionary environmentInfo, PlayerInformation playerInformation, Color? color = null)
    {
        Setup(level.track, environmentInfo, playerInformation, color);

        // Physics bike

        bmxBike = new GameObject("BMX Physics Bike").AddComponent<Drasania.BMX.BmxGameObject>();
        bmxBike.transform.parent = transform;

        // Create sound controller

        var soundControllerGameObject = new GameObject("soundController");
        soundController = soundControllerGameObject.AddComponent<PlayerBikeSoundController>();
        GameObjectTools.AddChild(bikeNode.ragdollRider.head.gameObject, soundControllerGameObject);
        soundControllerGameObject.transform.localPosition = Vector3.zero;
        soundController.Init(this);

        VirtualItems.VirtualBikeItem beikeDataItem;

        int jumpLevel;
        int pumpLevel;
        int pedalLevel;

        //within the editor we not care if our bike stats are maxed
        if (MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.gameMode == GameSystem.GameMode.Editor)
        {
            beikeDataItem = MonoSingleton<VirtualItemList>.instance.editorBike;

            jumpLevel = beikeDataItem.jump.editorLevel;
            pumpLevel = beikeDataItem.pump.editorLevel;
            pedalLevel = beikeDataItem.pedal.editorLevel;
        }
        else
        {
            // Select stats

            beikeDataItem = MonoSingleton<VirtualItemList>.instance.currentBike;

            DebugSettings debug = DebugSettings.instance;

            // The debug bike number is one-based: 1 selects bikes[0], while 0 keeps the current
            // bike.
            if (debug.bikeNumber > 0)
            {
                var bikes = MonoSingleton<VirtualItemList>.instance.bikes;
                beikeDataItem = bikes[debug.bikeNumber - 1];
            }

            // Each debug stat replaces the bike's own level only when positive, and the fully
            // upgraded flag overrides all three with their maximum levels.
            jumpLevel = (debug.jump > 0) ? debug.jump : beikeDataItem.jump.currentLevel;
            pumpLevel = (debug.pump > 0) ? debug.pump : beikeDataItem.pump.currentLevel;
            pedalLevel = (debug.pedal > 0) ? debug.pedal : beikeDataItem.pedal.currentLevel;

            if (debug.bikeFullyUpgraded)
            {
                jumpLevel = beikeDataItem.jump.maxLevel;
                pumpLevel = beikeDataItem.pump.maxLevel;
                pedalLevel = beikeDataItem.pedal.maxLevel;
            }
        }

        // Setup bike

        bmxBike.Init(level.track.physicsHeightMap, level.GetBikeStartRotation(), jumpLevel, pumpLevel, pedalLevel);
        // The end gate needs the physics bike for its collision box, so this must follow
        // bmxBike.Init.
        level.finishLine.endGate.AddCollisionBox(bmxBike.bike);

        // Debug view that follows the physics bike in the scene view and hides the visible bike.
        if (DebugSettings.instance.debugPhysicsSceneView)
        {
            var camera3dFollower = bmxBike.gameObject.AddComponent<SceneViewCameraFollower>();
            camera3dFollower.followSelf = true;

            // Deactivate visible bike
            bikeNode.gameObject.SetActive(false);
        }
    }

    protected override void Start()
    {
        base.Start();
        ResetBikeNode();   
    }

    /// <summary>
    /// While a respawn is in progress the crash detection mode is set one physics step later, via
    /// LateResetDetectionMode, instead of immediately.
    /// </summary>
    void ResetBikeNode()
    {
        bikeNode.Reset();

        if (!shouldRespawn)
        {
            ResetDetectionMode();
        }
        else
        {
            StartCoroutine(LateResetDetectionMode());
        }
    }

    IEnumerator LateResetDetectionMode()
    {
        yield return new WaitForFixedUpdate();

        ResetDetectionMode();
    }

    /// <summary>
    /// Pedal is the normal riding mode, used at the start, after a reset and after a safe trick
    /// landing.
    /// </summary>
    void ResetDetectionMode()
    {
        bikeNode.bikeCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Pedal);
        bikeNode.riderCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Pedal);
    }

    /// <summary>
    /// Clears trick, pedal and ragdoll state, resets the physics bike, reseeds the position store
    /// and resets the visual parts; it ends by clearing shouldRespawn.
    /// </summary>
    public void ResetBike(Vector2 position, Quaternion rotation)
    {
        var gameSystem = MonoSingleton<GameSystem>.instance;

        isDoingTrick = false;
        isEndingTrick = false;
        shouldEndTrick = false;
        hasPressedTrickButton = false;
        trickStartGracePeriod = 0;
        currentTrick = null;
        // Pedal force starts at zero with a full charge and a 1.5 start boost to ramp it up.
        chargedPedalForce = 1.0f;
        pedalForce = 0;
        startPedalForceRate = 1.5f;
        riderVelocity = Vector3.zero;
        isThrottling = false;

        // Turning the ragdoll off here runs the setter's exit path, which ends the replay crash
        // and unpauses the physics bike before it is reset.
        isRagdollEnabled = false;
        ragdollTimer = 0;
        lean = Vector2.zero;

        endAnimationState = EndAnimationState.NotStarted;

        bmxBike.Reset(position, rotation);

        // Collision needs to be activated before resetting the wheels.
        // So that the wheels don't start out in a collision state.
        bmxBike.bike.SetCollisionActive(true);

        // Wheels

        var oldRearWheelCenter = bmxBike.bike.rearWheel.translation;
        var oldFrontWheelCenter = bmxBike.bike.frontWheel.translation;

        // The store is seeded with the reset wheel centres, with the bike centre halfway between
        // them.
        physics.SetPosition(PhysicsPart.RearWheelCenter, oldRearWheelCenter);
        physics.SetPosition(PhysicsPart.FrontWheelCenter, oldFrontWheelCenter);
        physics.SetPosition(PhysicsPart.BikeCenter, Vector2.Lerp(oldRearWheelCenter, oldFrontWheelCenter, 0.5f));

        ResetRiderMovement();

        // This runs before shouldRespawn is cleared, so a respawn defers the detection mode to the
        // next physics step.
        ResetBikeNode();

        bikeNode.boostTrail.Reset();
        soundController.BikeReset();

        gameSystem.bikeCamera.BikeReset();

        shouldRespawn = false;
    }

    /// <summary>
    /// Hits are ignored while paused or already crashed, so only the first hit of a crash enables
    /// the ragdoll.
    /// </summary>
    public void OnHitDetected(String tag = null)
    {
        if (!bmxBike.isPaused && !isRagdollEnabled)
        {
            isRagdollEnabled = true;

            if (tag == "Endgate")
            {
                crashedOnEndGate = true;
                GameAchievements.CheckFinishLineCrashAndWin(); 
            }
        }
    }

    /// <summary>
    /// Does nothing after the finish line; otherwise it picks a reset spot near the crash and
    /// rebuilds the bike there.
    /// </summary>
    public void ResetAfterCrash()
    {
        var gameSystem = MonoSingleton<GameSystem>.instance;

        var logicSystem = MonoSingleton<LogicSystem>.instance;

        if (logicSystem.hasCrossedFinishLine)
            return;

        Vector3 oldPosition;
        // The rider's position is used while it is within 150 units of the logged crash position;
        // if the ragdoll has travelled further, the crash position is used.
        if (Vector2.Distance(logicSystem.crashPosition, riderPosition) <= 150)
            oldPosition = riderPosition;
        else
            oldPosition = logicSystem.crashPosition;

        var frontOfRiderSearchOffset = 8;
        var lowerCheckOffset = 1;

        // The track searches ahead of the chosen x using offsets 8 and 1; the bike is placed there
        // upright with an identity rotation.
        Vector2 newPosition = gameSystem.level.track.FindGoodResetSpot(oldPosition.x, frontOfRiderSearchOffset, lowerCheckOffset);

        ResetBike(newPosition, Quaternion.identity);
    }

    /// <summary>
    /// Only arms a trick request; Update decides whether it turns into a trick. Presses are ignored
    /// while crashed, during a trick, or with tricks disabled.
    /// </summary>
    public void OnPressTrick()
    {
        if (!DebugSettings.instance.enableTricks)
            return;

        if (isRagdollEnabled)
            return;

        if (isDoingTrick)
            return;

        trickStartGracePeriod = Trick.startGracePeriod;
        shouldEndTrick = false;
        hasPressedTrickButton = true;
    }

    /// <summary>
    /// Picks a random trick, turns off bike collision and switches crash detection to trick mode
    /// for its duration.
    /// </summary>
    void PerformTrick()
    {
        currentTrick = Trick.GetRandomTrick();

        bikeNode.StartTrick(currentTrick.trickId);

        if (replayRecorder != null)
            replayRecorder.TrickBegin(currentTrick.trickId);

        bmxBike.bike.SetCollisionActive(false);

        bikeNode.bikeCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Trick);
        bikeNode.riderCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Trick);
    }

    /// <summary>
    /// Asks the bike to end a trick that is currently ongoing
    /// </summary>
    public void EndTrick()
    {
        isEndingTrick = true;
        shouldEndTrick = true;
    }

    /// <summary>
    /// Restores collision and Pedal detection, then scores the trick once if one is in progress.
    /// </summary>
    public override void OnLandTrickSafely()
    {
        bmxBike.bike.SetCollisionActive(true);

        bikeNode.bikeCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Pedal);
        bikeNode.riderCrashDetection.SetCrashDetectionMode(PlayerCrashDetection.Mode.Pedal);

        if (currentTrick != null)
        {
            isDoingCombo = true;

            //phantom tricks mess up the combo / score count
            if (!MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine)
            {
                // Running total and per-trick counters kept as TurboVariables temp variables.
                var totalCount = MonoSingleton<TurboVariables>.instance.GetTempVariable("tricks_total_count", 0);
                MonoSingleton<TurboVariables>.instance.SetTempVariable("tricks_total_count", totalCount + 1);

                var trickCount = MonoSingleton<TurboVariables>.instance.GetTempVariable("trick_" + currentTrick.trickName + "_count", 0);
                MonoSingleton<TurboVariables>.instance.SetTempVariable("trick_" + currentTrick.trickName + "_count", trickCount + 1);

                // The streak and latest id are read before being overwritten, so the bonus below
                // uses the values from before this trick.
                var comboStreak = MonoSingleton<TurboVariables>.instance.GetTempVariable("trick_combo_streak", 0);
                var comboLatestId = MonoSingleton<TurboVariables>.instance.GetTempVariable("trick_combo_latest_id", 0);

                MonoSingleton<TurboVariables>.instance.SetTempVariable("trick_combo_streak", comboStreak + 1);
                MonoSingleton<TurboVariables>.instance.SetTempVariable("trick_combo_latest_id", currentTrick.trickId);

                float speedBonus = 1f;

                int trickScore = currentTrick.trickScore;
                // Bonus is score times 0.5 for a repeat of the previous trick or 1 otherwise,
                // times the earlier streak; for a 100 point trick repeated with streak 2 the bonus
                // is 100, and the first trick of a combo gets 0.
                int comboBonusScore = Mathf.RoundToInt((float)trickScore * (comboLatestId == currentTrick.trickId ? 0.5f : 1) * comboStreak * speedBonus);

                var totalScore = MonoSingleton<TurboVariables>.instance.GetTempVariable("trick_score", 0);
                // The base score and the combo bonus are added together to the running trick
                // score.
                MonoSingleton<TurboVariables>.instance.SetTempVariable("trick_score", totalScore + trickScore + comboBonusScore);
            }

            currentTrick = null;
        }
    }

    /// <summary>
    /// Clears the trick flags, which reopens OnPressTrick.
    /// </summary>
    public override void OnTrickComplete()
    {
        isDoingTrick = false;
        isEndingTrick = false;
    }

    /// <summary>
    /// Runs once per physics update, after the physics step, to pose the bike from the ragdoll or
    /// from physics and then feed the trails.
    /// </summary>
    void UpdateVisuals()
    {
        var logicSystem = MonoSingleton<LogicSystem>.instance;
        var gameSystem = MonoSingleton<GameSystem>.instance;

        if (isRagdollEnabled)
        {
            // Ragdoll Rider Visuals

            bikeNode.ragdollRider.UpdateRagdoll();
            riderVelocity = bikeNode.ragdollRider.upperBack.velocity;

            ragdollTimer += Time.deltaTime;

            // When the crash is over, a superman trigger ends the race; otherwise a respawn is
            // requested and the crash is counted once.
            if (isDoneCrashing)
            {
                if (gameSystem.supermanTrigger != null)
                {
                    logicSystem.ForceFinishRace();
                }
                else
                {
                    shouldRespawn = true;

                    if (!hasCountedCrash)
                    {
                        hasCountedCrash = true;
                        int crashCount = MonoSingleton<TurboVariables>.instance.GetTempVariable("crash_count", 0);
                        MonoSingleton<TurboVariables>.instance.SetTempVariable("crash_count", crashCount + 1);
                    }
                }
            }

            // Ragdoll bike visuals

            var frontWheelPosition = bikeNode.ragdollBike.ragFrontWheel.position;
            var rearWheelPosition = bikeNode.ragdollBike.ragRearWheel.position;

            UpdateBikeTransform(rearWheelPosition, frontWheelPosition - rearWheelPosition);
        }
        else
        {
            // Keeps the crash timer at zero whenever the ragdoll is off.
            ragdollTimer = 0;

            riderVelocity = physics.GetVelocity(PhysicsPart.BikeCenter);

            if (rearWheel != null && frontWheel != null)
            {
                // UpdatePosition derives each wheel velocity from the change since the previous
                // call.
                rearWheel.UpdatePosition(physics.GetPosition(PhysicsPart.RearWheelCenter));
                frontWheel.UpdatePosition(physics.GetPosition(PhysicsPart.FrontWheelCenter));

                rearWheel.inContact = bmxBike.bike.rearWheelCollision.inContact;
                rearWheel.isInAir = bmxBike.bike.rearWheelInAir;
                rearWheel.timeInAir = (float)bmxBike.bike.rearWheelInAirForTime;
                // Angular speed is the angle change since the physics bike's previous step divided
                // by the frame time.
                rearWheel.angVel = (float)(bmxBike.bike.rearWheel.angle - bmxBike.bike.rearWheel.oldAngle) / Time.deltaTime;

                frontWheel.inContact = bmxBike.bike.frontWheelCollision.inContact;
                frontWheel.isInAir = bmxBike.bike.frontWheelInAir;
                frontWheel.timeInAir = (float)bmxBike.bike.frontWheelInAirForTime;
                frontWheel.angVel = (float)(bmxBike.bike.frontWheel.angle - bmxBike.bike.frontWheel.oldAngle) / Time.deltaTime;
            }

            UpdateBikeNodeFromPhysics();
        }

        //trail
        if (bikeNode.dustTrail.gameObject.activeSelf)
        {
            if (hasCrashed)
            {
                // While crashed the dust trail is fed zeros so it shows no dust.
                bikeNode.dustTrail.UpdateTrail(Vector3.zero, Vector3.zero, false, false, 0, 0, 0, false);
            }
            else
            {
                Vector3 frontWheelVisualPosition = frontWheel.pos;
                Vector3 rearWheelVisualPosition = rearWheel.pos;

                //Set z value for smoke trail on the level
                frontWheelVisualPosition.z = transform.position.z;
                rearWheelVisualPosition.z = transform.position.z;

                float absoluteSpeed = 0.0f;

                // Only forward motion makes dust; a wheel moving left gives a speed of 0.
                if (rearWheel.vel.x > 0)
                {
                    absoluteSpeed = rearWheel.vel.magnitude;
                }

                var track = MonoSingleton<GameSystem>.instance.level.track;

                float rearDist = (float)bmxBike.bike.rearWheel.radius;
                Plane2 rearPlane = track.GetPlaneAt(rearWheel.pos.x);
                Plane2 frontPlane = track.GetPlaneAt(frontWheel.pos.x);

                // Height of the rear wheel's lowest point above the track plane, for example
                // centre 5, radius 0.35 and ground 4.5 give 0.15.
                float distFromRearWheelToGround = rearWheel.pos.y - rearDist - rearPlane.GetYAtX(rearWheel.pos.x);
                float distFromFrontWheelToGround = frontWheel.pos.y - rearDist - frontPlane.GetYAtX(frontWheel.pos.x);

                bikeNode.dustTrail.UpdateTrail(frontWheelVisualPosition, rearWheelVisualPosition, frontWheel.inContact, rearWheel.inContact, distFromFrontWheelToGround, distFromRearWheelToGround, absoluteSpeed, isThrottling);
            }
        }

        //boost trail
        bikeNode.boostTrail.UpdateBoostTrail(bmxBike.gyro.isHoldingDown, riderVelocity.x);
    }

    public bool isFrontWheelInContact
    {
        get { return frontWheel.inContact; }
    }

    public bool isRearWheelInContact
    {
        get { return rearWheel.inContact; }
    }

    /// <summary>
    /// True only when neither wheel reports contact.
    /// </summary>
    public bool isAirborne
    {
        get { return !isFrontWheelInContact && !isRearWheelInContact; }
    }

    /// <summary>
    /// Sets the velocity of the wheels to zero
    /// </summary>
    public void StopWheels()
    {
        bmxBike.bike.rearWheel.FullStop();
        bmxBike.bike.frontWheel.FullStop();
    }

    /// <summary>
    /// The key check runs before the pause check because the physics bike is paused during a crash,
    /// and a key press must still end the crash.
    /// </summary>
    void Update()
    {
        if (hasCrashed && UnityEngine.Input.anyKeyDown)
            hasPressedAnyKeyAfterCrash = true;

        if (isPaused)
            return;

        // The request lapses once the grace period is over while a wheel touches the ground;
        // otherwise a trick starts as soon as the bike has been airborne long enough, even after
        // the grace period.
        if (hasPressedTrickButton && !isDoingTrick)
        {
            trickStartGracePeriod -= Time.deltaTime;
            var gracePeriodIsOver = trickStartGracePeriod <= 0;
            var rearWheelHasBeenAirborne = bmxBike.bike.airborneForTime >= Trick.requiredAirtimeBefore;

            if (gracePeriodIsOver && !isAirborne)
            {
                hasPressedTrickButton = false;
            }
            else if (rearWheelHasBeenAirborne)
            {
                PerformTrick();
                isDoingTrick = true;
                hasPressedTrickButton = false;
            }
        }

        // An end request waits until the bike node reports that the trick can end, then ends the
        // replay trick too.
        if (shouldEndTrick && bikeNode.canEndTrick)
        {
            bikeNode.EndTrick();

            if (replayRecorder != null)
                replayRecorder.TrickEnd();

            shouldEndTrick = false;
        }

        // Once landed, the combo streak read during scoring starts over.
        if (!bmxBike.bike.airborne && isDoingCombo)
        {
            MonoSingleton<TurboVariables>.instance.SetTempVariable("trick_combo_streak", 0);
            MonoSingleton<TurboVariables>.instance.SetTempVariable("trick_combo_latest_id", -1);

            isDoingCombo = false;
        }
    }

    /// <summary>
    /// Places the bike at the midpoint between the wheels and turns it by the angle of the rear to
    /// front vector, for example (1, 1) gives 45 degrees, which is returned.
    /// </summary>
    float UpdateBikeTransform(Vector3 rearWheelPosition, Vector3 rearToFrontWheel)
    {
        var angle = Mathf.Atan2(rearToFrontWheel.y, rearToFrontWheel.x) * Mathf.Rad2Deg;

        bikePosition = rearWheelPosition + rearToFrontWheel * 0.5f;
        bikeRotation = Quaternion.AngleAxis(angle, Vector3.forward);

        return angle;
    }

    /// <summary>
    /// Rebuilds the bike, rider, pedal and wheel pose from the physics bike and hands it to
    /// UpdateBikeNode.
    /// </summary>
    void UpdateBikeNodeFromPhysics()
    {
        var frontWheelPosition = physics.GetPosition(PhysicsPart.FrontWheelCenter);
        var rearWheelPosition = physics.GetPosition(PhysicsPart.RearWheelCenter);

        var rearToFrontWheel = frontWheelPosition - rearWheelPosition;

        bikeAngle = UpdateBikeTransform(rearWheelPosition, rearToFrontWheel);

        var pivotPosition = CalculateBikePivotPosition(bikePosition, bikeRotation);

        // Rider

        var revRotation = Quaternion.Inverse(bikeRotation);
        var rearToFrontWheelDirection = rearToFrontWheel.normalized;

        // Projects the rear wheel to rider vector onto the bike axis, giving a signed distance
        // along the bike.
        var rearWheelToAssFromBike = (Vector2)bmxBike.bike.rider.ass.position - rearWheelPosition;
        rearWheelToAssDistanceX = Vector2.Dot(rearWheelToAssFromBike, rearToFrontWheelDirection);
        Vector2 shoulderPositionFromBike = bmxBike.bike.rider.shoulder.position;

        // The shoulder is stored relative to the pivot and turned back into the bike's own frame
        // by the inverse rotation.
        localReferenceShoulderPosition = (Vector2)(revRotation * (shoulderPositionFromBike - (Vector2)pivotPosition));

        float rearWheelTimeInAir = (float)bmxBike.bike.rearWheelInAirForTime;
        Vector3 newUpperBackForwardPosition;
        float bodyAngle;
        UpdateRiderMovement(bmxBike.gyro.isHoldingDown, rearWheelToAssDistanceX, rearWheelTimeInAir, out newUpperBackForwardPosition, out bodyAngle);

        // Body rotation is the ass to shoulder direction plus the body angle from
        // UpdateRiderMovement, turned back into the bike's own frame.
        var shoulderToPivot = (bmxBike.bike.rider.shoulder.position - bmxBike.bike.rider.ass.position);
        var shoulderToAssAngle = Mathf.Atan2((float)shoulderToPivot.y, (float)shoulderToPivot.x) * Mathf.Rad2Deg;
        var shoulderToAssRotation = Quaternion.AngleAxis(shoulderToAssAngle + bodyAngle, Vector3.forward);

        localReferenceBodyRotation = revRotation * shoulderToAssRotation;

        // Pedal

        var rearWheelSpeed = (float)bmxBike.bike.rearWheel.velocity.x;
        // Forward rolling has a negative angular velocity here, so it is negated and clamped to
        // zero or more.
        var rearWheelRadPerSecond = Mathf.Max(0, -(float)bmxBike.bike.rearWheel.angularVelocity);

        if (bmxBike.gyro.isHoldingDown)
        {
            timeAfterManualToPedal = 0.1f;
            pedalSpeed = 0;
        }
        else if (bmxBike.engine.throttling && !bmxBike.brakes.isBraking &&
            bmxBike.bike.airborneForTime < 0.1 && !isDoingTrick)
        {
            // 50 rad/s maps to full pedal speed, so 25 rad/s gives 0.5.
            pedalSpeed = Mathf.Clamp01(rearWheelRadPerSecond / 50);
        }
        else
        {
            pedalSpeed = 0;
        }

        timeAfterManualToPedal = Mathf.Max(0, timeAfterManualToPedal - Time.deltaTime);
        // Pedalling needs both a positive pedal speed and the post-manual lockout to have run out.
        isPedalling = pedalSpeed > 0 && timeAfterManualToPedal <= 0;

        // Pedal Force

        var trackPlane = MonoSingleton<GameSystem>.instance.level.track.GetPlaneAt(pivotPosition.x);
        var trackNormal = trackPlane.normal;

        var velocityForce = velocityToPedalForce.Evaluate(rearWheelSpeed);
        var trackNormalForce = trackNormalToPedalForce.Evaluate(Mathf.Abs(trackNormal.x));
        var newPedalForceTarget = velocityForce + trackNormalForce;

        if (isPedalling)
        {
            chargedPedalForce = Mathf.Max(chargedPedalForce - pedalForceDischargeRate * Time.deltaTime, 0);
        }
        else
        {
            // Outside pedalling the displayed pedal speed is forced to 1 during tricks or at least
            // 0.25; this comes after isPedalling is set, so it only affects the animation value.
            pedalSpeed = isDoingTrick ? 1 : Mathf.Max(pedalSpeed, 0.25f);
            chargedPedalForce = Mathf.Min(chargedPedalForce + pedalForceRechargeRate * Time.deltaTime, 1);
        }

        var pedalForceTarget = 0f;
        if (isPedalling && !bmxBike.gyro.isHoldingDown)
        {
            // The target is the curve sum plus the stored charge, limited to 0 to 1, and stays 0
            // unless actively pedalling outside a manual.
            pedalForceTarget = Mathf.Clamp01(newPedalForceTarget + chargedPedalForce);
        }

        if (pedalForceTarget > pedalForce)
        {
            // Rising uses the smooth rate plus the start boost, for example (2 + 1.5) times 0.02
            // gives 0.07 per step, never overshooting the target.
            pedalForce = Mathf.Min(pedalForce + (pedalForceSmoothRate + startPedalForceRate) * Time.deltaTime, pedalForceTarget);
            startPedalForceRate = Mathf.Max(0, startPedalForceRate - Time.deltaTime);
        }
        else
        {
            // Falling uses only the smooth rate and stops at the target.
            pedalForce = Mathf.Max(pedalForce - pedalForceSmoothRate * Time.deltaTime, pedalForceTarget);
        }

        // Wheels

        frontWheelAngle = (float)bmxBike.bike.frontWheel.angle;
        rearWheelAngle = (float)bmxBike.bike.rearWheel.angle;

        UpdateBikeNode(pivotPosition, bikeRotation, newUpperBackForwardPosition, bikeAngle);
    }

    /// <summary>
    /// Also true between UseRocket and the next physics step, before the rocket reports boosting.
    /// </summary>
    public bool isUsingRocket { get { return useRocket || bmxBike.rocket.isBoosting; } }

    /// <summary>
    /// Used to have the player fire the rocket
    /// </summary>
    public void UseRocket()
    {
        useRocket = true;
        bikeNode.PlayRocketVisuals();

        if (replayRecorder != null)
            replayRecorder.Rocket();

        if (onUseRocket != null)
            onUseRocket(1f, 0.0f);
    }

    /// <summary>
    /// Called once per physics step; it applies inputs, steps the physics bike, updates the
    /// position store and visuals, and respawns if needed.
    /// </summary>
    public void UpdatePhysics()
    {
        bmxBike.engine.throttling = isThrottling;
        bmxBike.brakes.isBraking = isBraking;

        if (useRocket)
        {
            bmxBike.rocket.Fire();
            useRocket = false;
        }

        bmxBike.gyro.setXlean(lean.x);
        bmxBike.gyro.setYlean(lean.y);
        bmxBike.gyro.setManual(isManualling);

        // Physics

        bmxBike.UpdatePhysics();

        var rearWheelTranslation = bmxBike.bike.rearWheel.translation;
        var frontWheelTranslation = bmxBike.bike.frontWheel.translation;

        // Current positions are moved to the previous slots before the new ones are written, so
        // UpdateVelocities can difference them over the fixed step.
        for (int i = 0; i < physics.positions.Length / 2; i++)
            physics.UpdateOldPosition(i);

        physics.SetPosition(PhysicsPart.RearWheelCenter, rearWheelTranslation);
        physics.SetPosition(PhysicsPart.FrontWheelCenter, frontWheelTranslation);
        physics.SetPosition(PhysicsPart.BikeCenter, Vector2.Lerp(rearWheelTranslation, frontWheelTranslation, 0.5f));

        physics.UpdateVelocities(Time.fixedDeltaTime);

        // UpdateVisuals may set shouldRespawn, so the respawn happens within this same call.
        UpdateVisuals();
        UpdateCrashDetectionVelocity();

        if (shouldRespawn)
        {
            ResetAfterCrash();
            shouldRespawn = false;
        }
    }

    /// <summary>
    /// Writes a frame only while the replay file is open; during a crash it also writes ragdoll
    /// keyframes until the ragdoll has lain still long enough.
    /// </summary>
    public void SaveReplayFrame(float replayTime)
    {
        if (replayRecorder != null && replayRecorder.isWriteFileOpen)
        {
            replayRecorder.SaveFrame(replayTime, Time.fixedDeltaTime);

            if (isRagdollEnabled)
            {
                bool shouldWaitForRagdoll = true;
                var groundHeight = MonoSingleton<GameSystem>.instance.level.track.GetInterpolatedHeightAt(riderPosition.x);

                riderVelocity = bikeNode.ragdollRider.upperBack.velocity;
                var bikeFramePosition = bikeNode.ragdollBike.ragFrame.position;
                var bikeFrameVelocity = bikeNode.ragdollBike.ragFrame.velocity;
               
                // Motion above 0.5 by either the rider's upper back or the bike frame, while above
                // ground height minus 20, counts as still moving and restarts the still timer.
                if ((riderVelocity.magnitude > 0.5f && riderPosition.y > groundHeight - 20) || (bikeFrameVelocity.magnitude > 0.5f && bikeFramePosition.y > groundHeight - 20))
                {
                    shouldWaitForRagdoll = false;
                    ragdollLayingStillTimer = 0;
                }

                if (shouldWaitForRagdoll)
                    ragdollLayingStillTimer += Time.deltaTime;

                // After 1 second of stillness keyframes stop and hasRagdollStopped makes
                // isRagdollIdle true.
                if (!hasRagdollStopped)
                {
                    if (ragdollLayingStillTimer >= ragdollReplayDelay)
                    {
                        hasRagdollStopped = true;
                    }
                    else
                    {
                        replayRecorder.CrashKeyFrame(bikeNode.ragdollRider, bikeNode.ragdollBike, replayTime, Time.fixedDeltaTime);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts the finish sequence and drops all rider input so the bike coasts.
    /// </summary>
    public void OnCrossedFinishLine()
    {
        endAnimationState = EndAnimationState.SelfRighting;
        lean = Vector2.zero;
        isManualling = false;
        isThrottling = false;
    }

    /// <summary>
    /// Called repeatedly after the finish; the animator's VelocityScale value damps the physics
    /// bike on every call.
    /// </summary>
    public void UpdateEndRace()
    {
        var animator = bikeNode.animator;
        var physicsBike = bmxBike.bike;

        // A crash freezes the sequence unless it has already reached Done.
        if (hasCrashed && !isDonePowersliding)
        {
            // Don't continue stopping the bikes movement speed if we hit an obstacle
            // and not continued to the correct frames in the flow
            return;
        }

        var bikePhysicsVelocityScale = animator.GetFloat("VelocityScale");
        physicsBike.ScaleVelocity(bikePhysicsVelocityScale);

        switch (endAnimationState)
        {
            // Leaves self-righting once the gyro tilt is within the limit and animator layer 0 is
            // not transitioning.
            case EndAnimationState.SelfRighting:
                if (System.Math.Abs(bmxBike.gyro.tilt) <= maxLeanBeforePowersliding && !animator.IsInTransition(0))
                    endAnimationState = EndAnimationState.PreBraking;
                break;

            case EndAnimationState.PreBraking:
                // Both wheels must be on the ground and the bike grounded for longer than the set
                // time before the powerslide choice is made.
                var bikeHasBeenGrounded = !physicsBike.frontWheelInAir && !physicsBike.rearWheelInAir;
                var bikeHasBeenOnGroundForAWhile = physicsBike.groundedForTime > timeOnGroundBeforePowersliding && bikeHasBeenGrounded;

                if (bikeHasBeenOnGroundForAWhile)
                {
                    canPowerslide = riderVelocity.x >= minVelocityForPowersliding;
                    endAnimationState = EndAnimationState.Pedalling;
                }
                break;

            case EndAnimationState.Pedalling:
                var animationTargetFacingForeward = canPowerslide ? 1f : 0f;
                // Pedalling lasts until the RightFootForward value is exactly 1 for a powerslide
                // or exactly 0 for a stand.
                var hasFinishedPedaling = animator.GetFloat("RightFootForward") == animationTargetFacingForeward;

                if (hasFinishedPedaling)
                {
                    animator.SetBool("Accelerating", false);
                    isPedallingForPowerslide = false;

                    // A normalized time above 1 means the current state has played through at
                    // least once.
                    var isAnimatorFinished = animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 1 && !animator.IsInTransition(0);
                    if (isAnimatorFinished)
                    {
                        if (canPowerslide)
                        {
                            animator.SetTrigger("Race Over");
                            if (replayRecorder != null)
                                replayRecorder.Powerslide();
                        }
                        else
                        {
                            animator.SetBool("Standing", true);
                            if (replayRecorder != null)
                                replayRecorder.Stand();
                        }

                        endAnimationState = EndAnimationState.Stopping;
                    }
                }
                else
                {
                    animator.SetBool("Accelerating", true);
                    isPedallingForPowerslide = true;
                }
                break;

            case EndAnimationState.Stopping:

                // Stopping ends once the Race Over or Standing state has fully played with no
                // transition in progress.
                var hasCompletedEndAnimation = false;
                var animatorState = animator.GetCurrentAnimatorStateInfo(0);
                if (!animator.IsInTransition(0))
                {
                    if (animatorState.IsName("Race Over"))
                        hasCompletedEndAnimation = animatorState.normalizedTime >= 1;
                    else if (animatorState.IsName("Standing"))
                        hasCompletedEndAnimation = animatorState.normalizedTime >= 1;
                }

                if (hasCompletedEndAnimation)
                {
                    endAnimationState = EndAnimationState.Done;
                }
                break;

            case EndAnimationState.Done:
                // Once done, the bike's velocity is zeroed on every call.
                physicsBike.ScaleVelocity(0);
                break;
        }
    }


    /// <summary>
    /// Any unsaved replay recording is discarded when the bike is destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (replayRecorder != null)
            replayRecorder.Discard();
    }

    /// <summary>
    /// Plain holder for one wheel's position, velocity and contact data, filled in by
    /// UpdateVisuals.
    /// </summary>
    public sealed class Wheel
    {
        public float angVel { get; set; }

        public Vector2 pos;
        public Vector2 vel;
        public float penetration;
        public float maxStress;

        public bool inContact { get; set; }
        public bool isInAir { get; set; }
        public float timeInAir { get; set; }

        public Wheel()
        {
        }

        /// <summary>
        /// Zeroes the velocity so the next UpdatePosition differences from this position.
        /// </summary>
        public void ResetPosition(Vector2 pos)
        {
            this.pos = pos;
            vel = Vector2.zero;
        }

        /// <summary>
        /// Velocity is the change in position over the fixed step, for example 0.2 over 0.02
        /// seconds gives 10 per second.
        /// </summary>
        public void UpdatePosition(Vector2 pos)
        {
            vel = (pos - this.pos) / Time.fixedDeltaTime;
            this.pos = pos;
        }
    }
}
