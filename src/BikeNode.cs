/*
 * Drives the visible bike and rider on top of the simulation. Each UpdateBikeNode call feeds pedal
 * parameters to the Animator, turns the pedals from the bike angle, places the head look-at target
 * by scanning track heights ahead, and sets IK weights and elbow goals. Setup must run before the
 * per-frame calls, because it stores the Bike, measures the handlebar offset and creates
 * rocketVisuals. isRagdollEnabled hands control between the Animator and the ragdoll parts and
 * mirrors the switch into bike.hasCrashed. Tricks run through StartTrick, the Animator's DoTrick
 * flag, and the callbacks OnSafeToLand and OnTrickComplete.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using RootMotion.FinalIK;

public sealed class BikeNode : MonoBehaviour
{
    /// <summary>
    /// Pairs an Animator float parameter name with a LimbIK; UpdateBikeNode sets that solver's
    /// weights from the parameter each frame.
    /// </summary>
    [Serializable]
    public sealed class RiderIK {
        public string id;
        public LimbIK ik;
    }

    /// <summary>
    /// Base rotation of -90 degrees about world up; every pedal rotation is this followed by a spin
    /// about the x axis.
    /// </summary>
    static readonly Quaternion bikeFaceRightRotation = Quaternion.AngleAxis(-90f, Vector3.up);

    public Transform characterRoot;
    public int pedalVariations;
    public Vector2 pedalVariationPlayTime;
    public Vector2 pedalVariationBlendSpeed;
    public DustTrail dustTrail;

    /// <summary>
    /// A list of IK targets.
    /// </summary>
    public List<RiderIK> riderIks;

    public Transform middlePoint;
    /// <summary>
    /// Hashed Animator parameter id for BodyFollowPhysics, filled in Awake.
    /// </summary>
    public int bodyFollowPhysicsParameter {
        get;
        private set;
    }

    [NonSerialized] public Bike bike;
    public Animator animator;
    public GameObject bikeObject;
    public GameObject riderObject;
    public RagdollBike ragdollBike;
    public RagdollRider ragdollRider;
    public BikeTrail bikeTrail;
    public Transform frontWheel;
    public Transform rearWheel;
    public PlayerCrashDetection riderCrashDetection;
    public PlayerCrashDetection bikeCrashDetection;
    public Transform hatNode;

    [SerializeField] ParticleSystem endSlideParticles;
    [SerializeField] Transform leftPedal;
    [SerializeField] Transform rightPedal;
    [SerializeField] public BikeNodeAnimationCurves animationCurves;
    [SerializeField] Transform lookAt;
    [SerializeField] Transform lookAtDebug;
    [SerializeField] Transform aimNeck;
    [SerializeField] Transform lookAtMin;
    [SerializeField] Transform lookAtMax;
    [SerializeField] bool isLookingAtTrack;
    [SerializeField] float lookAtMinDistance;
    [SerializeField] float lookAtMaxDistance;
    [SerializeField] float lookAtAboveGround;
    [SerializeField] float lookDownFactor;
    [SerializeField] Vector2 eyePosition;
    [SerializeField] TrackShadow frontWheelTrackShadow;
    [SerializeField] TrackShadow rearWheelTrackShadow;
    [SerializeField] Transform leftElbowGoal;
    [SerializeField] Transform rightElbowGoal;
    [SerializeField] Transform leftShoulder;
    [SerializeField] Transform rightShoulder;
    [SerializeField] Transform leftArmTarget;
    [SerializeField] Transform rightArmTarget;
    [SerializeField] float elbowClosenessToHanlde;
    [SerializeField] float elbowOffsetDown;
    [SerializeField] float elbowOffsetOut;

    [SerializeField] public Rigidbody flexSpringFoundation;
    [SerializeField] public Rigidbody flexSpringWeight;
    [SerializeField] public float flexSpringRestLength;
    [SerializeField] public float flexSpringScaleShoulderX;
    [SerializeField] public float flexSpringScaleShoulderY;
    [SerializeField] public float flexSpringScaleAngle;
    [SerializeField] public float flexSpringLandingForce;
    [SerializeField] public float maxGlideShoulderToReferenceShoulderShoulderX;
    [SerializeField] public float maxGlideShoulderToReferenceShoulderShoulderXJump;
    [SerializeField] public float minGlideShoulderToReferenceShoulderShoulderY;
    [SerializeField] public float maxBodyAngleOffset;
    [SerializeField] public float standUpRate;
    [SerializeField] public float airDownStandUpRate;
    [SerializeField] public float airDownStandUpDerate;

    [NonSerialized] public RocketVisuals rocketVisuals;
    [SerializeField] Transform backJoint;
    
    public BoostTrail boostTrail;

    Quaternion pedalRotation;
    [SerializeField] Transform handleBarLocation;
    /// <summary>
    /// Handlebar offset from the bike object's position in the XY plane, measured once in Setup
    /// from the handleBarLocation marker.
    /// </summary>
    public Vector2 bikePivotToHandleBar { get; private set; }
    bool isOnRagdollTestScene;

    float pedalForce;
    float pedalSpeed;
    /// <summary>
    /// Pedal variation blending: current eases toward target at currentPedalVariationBlendSpeed,
    /// and pedalVariationTime counts down to the next random pick.
    /// </summary>
    float currentPedalVariation;
    float targetPedalVariation;
    float currentPedalVariationBlendSpeed;
    float pedalVariationTime;

    bool m_isRagdollEnabled;
    public bool isRagdollEnabled
    {
        get {
            return m_isRagdollEnabled;
        }
        set {
            // Returns early when the value is unchanged, so the animator, shadows and crash flag
            // are only touched on a real switch.
            if (value == m_isRagdollEnabled) return;

            m_isRagdollEnabled = value;

            // The Animator stops while the ragdoll drives the pose, and the wheel shadows then
            // follow the ragdoll wheels instead of the animated ones.
            animator.enabled = !value;
            if (value) {
                ragdollBike.isDoingTrick = false;
                frontWheelTrackShadow.followTarget = ragdollBike.frontWheel;
                rearWheelTrackShadow.followTarget = ragdollBike.rearWheel;
            } else {
                // DoTrick is cleared on an initialized animator, so an interrupted trick does not
                // restart when animation resumes.
                if(animator.isInitialized) {
                    animator.SetBool("DoTrick", false);
                }

                frontWheelTrackShadow.followTarget = frontWheel;
                rearWheelTrackShadow.followTarget = rearWheel;
            }

            ragdollBike.isEnabled = value;
            ragdollRider.isEnabled = value;
            bikeTrail.enabled = !value;

            // The ragdoll state doubles as the bike's crashed flag: enabling it marks a crash,
            // disabling it clears one.
            bike.hasCrashed = value;
        }
    }

    public bool canEndTrick {
        get {
            var info = animator.GetCurrentAnimatorStateInfo(0);
            // True once layer 0 is in the Trick state, has played at least one full cycle
            // (normalizedTime 1 or more) and is not transitioning.
            return animator.isInitialized && info.IsName("Trick") && info.normalizedTime >= 1f && !animator.IsInTransition(0);
        }
    }

    public bool rocketEnabled {
		get {
			return false;
		}
	}

    public bool isReplay { get; private set; }

    public void SetIsReplay() {
        isReplay = true;
        ragdollBike.isReplay = true;
        ragdollRider.isReplay = true;
        // Removes every Joint under this node except those on the flex spring weight's object, so
        // only the flex spring keeps working; DestroyImmediate removes them at once rather than at
        // frame end.
        var joints = GetComponentsInChildren<Joint>();
        for (int i = 0; i < joints.Length; i++) {
            if (joints[i].gameObject == flexSpringWeight.gameObject) continue;
            DestroyImmediate(joints[i]);
        }
    }

    void Awake() {
        isLookingAtTrack = true;

        if (lookAtDebug != null) {
            DestroyImmediate(lookAtDebug.gameObject);
            lookAtDebug = null;
        }

        // Without a GameSystem instance the node destroys its own GameObject immediately.
        if (!GameSystem.hasInstance) {
            DestroyImmediate(gameObject);
        }

        // Wheel shadows start by following the animated wheels; isRagdollEnabled swaps them later.
        frontWheelTrackShadow.followTarget = frontWheel;
        rearWheelTrackShadow.followTarget = rearWheel;

        bodyFollowPhysicsParameter = Animator.StringToHash("BodyFollowPhysics");
    }

    void Start() {
        // Gives the rider ragdoll the same handle collider the bike ragdoll uses.
        ragdollRider.bikeHandleCollider = ragdollBike.bikeHandleCollider;

        // Low decoration quality turns the dust trail object off entirely.
        if (Config.instance.decorationQuality == Config.DecorationQuality.Low) {
            dustTrail.gameObject.SetActive(false);
        }
    }

    public void Show(bool show) {
        bikeObject.SetActive(show);
        riderObject.SetActive(show);
    }

    public void ReloadSkins() {
        // Needs bike to be set, which Setup does before calling this.
        var info = bike.playerInformation;

        BikeAndRiderSkinner.SetBikeSkin(this.bikeRenderer, info.bike.id, info.bike.skinId);
        BikeAndRiderSkinner.SetRiderSkin(this.riderRenderer, info.rider.id, info.rider.skinId);
    }

    public SkinnedMeshRenderer bikeRenderer;
    public SkinnedMeshRenderer riderRenderer;

	public void Setup(Bike bike, Dictionary<string, object> environment) {
		this.bike = bike;
		ReloadSkins();

		isOnRagdollTestScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "TestRagdollScene";

		// Measures the handlebar marker relative to the bike object, dropping z, then destroys the
		// marker. handleBarLocation is null afterwards, so Setup works once per node.
		bikePivotToHandleBar = (Vector2)(handleBarLocation.position - bikeObject.transform.position);
		Destroy(handleBarLocation.gameObject);
		handleBarLocation = null;

		dustTrail.LoadMaterial(environment);

		DivisionItem activeDivision = MainMenuItemList.activeMainMenuItem as DivisionItem;
		bool isPlayingTutorial = activeDivision != null && activeDivision.division == Divisions.tutorial;
		if (isPlayingTutorial && bike.isReplay) {
			dustTrail.dustMaterial.renderQueue = 2998;
		}

        // The rocket effect is instantiated from resources and parented under backJoint with
        // worldPositionStays false, so it keeps its prefab's local offset from the joint. It stays
        // hidden until PlayRocketVisuals.
        rocketVisuals = (RocketVisuals)GameObject.Instantiate(GameResources.Load<RocketVisuals>(@"Bikes/Rockets"));
        rocketVisuals.transform.SetParent(backJoint, false);
        rocketVisuals.gameObject.SetActive(false);
    }

    public void Reset() {
        // Returns the node to its starting pose: both ragdoll parts restore their original poses,
        // Rebind resets the Animator's bound state, and the trails and rocket effect are cleared
        // and hidden.
        ragdollBike.ApplyOriginalPose();
        ragdollRider.ApplyOriginalPose();
        animator.Rebind();
        ragdollBike.isDoingTrick = false;

        dustTrail.Reset();
        boostTrail.Reset();

        rocketVisuals.Reset();
        rocketVisuals.gameObject.SetActive(false);
    }

    public void UpdateBikeNode(
        Vector3 bikePivotPosition,
        Quaternion bikeRotation,
        Quaternion riderRotation,
        float bikeAngle
    ) {

        if (DebugUpdateRagdollScene()) return;
        
        // When the timer runs out, a new random target, blend speed and duration are picked;
        // otherwise current eases toward target. With blend speed 2 and deltaTime 0.02 it closes
        // 4% of the remaining gap per frame. The float Range includes both ends, so targets span 0
        // to pedalVariations - 1.
        if(pedalVariationTime <= 0f) {
            targetPedalVariation = UnityEngine.Random.Range(0f, pedalVariations - 1);
            currentPedalVariationBlendSpeed = UnityEngine.Random.Range(pedalVariationBlendSpeed.x, pedalVariationBlendSpeed.y);
            pedalVariationTime = UnityEngine.Random.Range(pedalVariationPlayTime.x, pedalVariationPlayTime.y);
        } else {
            pedalVariationTime -= Time.deltaTime;
            currentPedalVariation = Mathf.Lerp(currentPedalVariation, targetPedalVariation, Time.deltaTime * currentPedalVariationBlendSpeed);
        }

        if (animator.isInitialized) {
            animator.SetFloat("PedalVariation", currentPedalVariation);
            animator.SetFloat("Force", pedalForce);
            animator.SetFloat("RPM", pedalSpeed);

            // In the Pedal state, the fractional part of normalizedTime rounds to 0 in the first
            // half of the cycle and to 1 in the second, giving RightFootForward 1 and then 0. At
            // 2.3 the fraction 0.3 gives 1; at 2.7 it gives 0.
            var info = animator.GetCurrentAnimatorStateInfo(0);
            if (info.IsName("Pedal")) {
                float timeInState = info.normalizedTime;
                timeInState %= 1f;
                animator.SetFloat("RightFootForward", (float)(1 - Mathf.RoundToInt(timeInState)));
            }
        }

        var pedalCurve = animationCurves.bikeToPedalAngle;

        // Wraps negative angles into the positive range, e.g. -30 becomes 330, so the curve is
        // sampled with non-negative angles.
        if (bikeAngle < 0f) bikeAngle += 360f;
        float pedalAngle = pedalCurve.Evaluate(bikeAngle);

        pedalRotation = bikeFaceRightRotation * Quaternion.AngleAxis(pedalAngle, Vector3.right);
        leftPedal.rotation = pedalRotation;
        rightPedal.rotation = pedalRotation;

        // pedalForce is passed as the look-down amount, so harder pedalling tilts the gaze lower.
        var dude = FindRiderLookAtPoint(bikePivotPosition, pedalForce);
        var lookAtPosition = (Vector3) dude;

        var neckPosition = aimNeck.position;
        Vector3 minPosition = lookAtMin.position;
        Vector3 maxPosition = lookAtMax.position;
        // All points are flattened to z = 0, so the cross products below measure turning within
        // the XY plane only.
        neckPosition.z = 0;
        minPosition.z = 0;
        maxPosition.z = 0;
        lookAtPosition.z = 0;

        Vector3 dir = lookAtPosition - neckPosition;
        Vector3 minDir = minPosition - neckPosition;
        Vector3 maxDir = maxPosition - neckPosition;


        // Cross(a, b).z is negative when b turns clockwise from a and positive when it turns
        // counter-clockwise. These signs tell on which side of the min and max rays the gaze
        // falls.
        bool aboveLookAtMin = Vector3.Cross(minDir, dir).z < 0f;
        bool underLookAtMax = Vector3.Cross(maxDir, dir).z > 0f;

        // When both tests pass, the point where the gaze line meets the min–max line is mirrored
        // about that segment's midpoint (min + max - intersection). With min (0,0), max (0,2) and
        // intersection (0,0.5) the result is (0,1.5). If only one test passes, the min or max
        // point is used outright; with neither, the point is kept.
        if (aboveLookAtMin && underLookAtMax) {
            Vector3 intersection = Drasania.Math.LineIntersection(neckPosition, lookAtPosition, minPosition, maxPosition);
            lookAtPosition = minPosition - (intersection - maxPosition);
        }
        else if (aboveLookAtMin) {
            lookAtPosition = minPosition;
        }
        else if (underLookAtMax) {
            lookAtPosition = maxPosition;
        }

        lookAt.localPosition = lookAtPosition;

        if (animator.isInitialized) {
            // Each entry's id is an Animator float whose value drives bend, position and rotation
            // weights together, so animation curves fade each limb's IK in and out.
            for (int i = 0; i < riderIks.Count; i++) {
                riderIks[i].ik.solver.bendModifierWeight = animator.GetFloat(riderIks[i].id);
                riderIks[i].ik.solver.IKPositionWeight = animator.GetFloat(riderIks[i].id);
                riderIks[i].ik.solver.IKRotationWeight = animator.GetFloat(riderIks[i].id);
            }
        }

        // The left elbow is pushed toward +z and the right toward -z.
        BendElbowOut(leftElbowGoal, leftShoulder.position, leftArmTarget.position, Vector3.forward);
        BendElbowOut(rightElbowGoal, rightShoulder.position, rightArmTarget.position, Vector3.back);
    }

    /// <summary>
    /// Places an elbow goal a fraction elbowClosenessToHanlde of the way from shoulder to arm
    /// target, then offsets it along the perpendicular (y, -x) of the unit direction and along
    /// outDir. For direction (1,0) the perpendicular is (0,-1). Below 0.01 units of distance the
    /// goal keeps its old position, avoiding the normalisation of a near-zero vector.
    /// </summary>
    void BendElbowOut(Transform goal, Vector3 shoulder, Vector3 armTarget, Vector3 outDir) {
        var targetDir = armTarget - shoulder;
        float dist = targetDir.magnitude;
        if (dist > 0.01f) {
            Vector3 targetDirNorm = targetDir * (1f / dist);
            Vector3 down = new Vector3(targetDirNorm.y, -targetDirNorm.x, 0f);

            goal.position =
                shoulder +
                targetDir * elbowClosenessToHanlde +
                down * elbowOffsetDown +
                outDir * elbowOffsetOut;
        }
    }

    /// <summary>
    /// Builds a sight line from the eye (pivot plus eyePosition) to a far point lookAtMaxDistance
    /// ahead, lifted by aboveGround. The line is raised whenever a track sample between nearStart
    /// and farStart pokes above it. Returns zero while a nod is in progress.
    /// </summary>
    Vector2 FindRiderLookAtPoint(Vector3 bikePivotPosition, float lookDownAmount) {
        if (isNodding) {
            return Vector2.zero;
        }

        var track = bike.track;

        // Cast a ray from the head to the desired look at point
        var rayPoint = bikePivotPosition;
        var end = lookAtMaxDistance;
        var nearStart = lookAtMinDistance + rayPoint.x;
        var farStart = end + rayPoint.x;

        // aboveGround lerps from lookAtAboveGround toward -25 as lookDownAmount goes from 0 to 1;
        // Lerp clamps, so larger amounts stay at -25.
        var aboveGround = Mathf.Lerp(lookAtAboveGround, -25f, lookDownAmount);
        var look = (Vector2) rayPoint + eyePosition;
        var res = new Vector2(farStart, track.GetInterpolatedHeightAt(farStart) + aboveGround);

        // This slope adds 0 lift at the eye's x and the full aboveGround at farStart, so every
        // sample is raised the same way the far point was.
        float start1to2Slope = (aboveGround) / (farStart - look.x);
        // A far point below the eye is pulled back toward eye height: a lookDownSlope of 1 keeps
        // it, 0 would set it level with the eye.
        if (res.y < look.y) {
            float lookDownSlope = Mathf.Lerp(lookDownFactor, 1f, lookDownAmount);
            res.y = Mathf.Lerp(look.y, res.y, lookDownSlope);
        }

        var direction = res - look;
        float startDirSlope = direction.y / direction.x;

        // Columns are clamped into the height array, so a look range past either end of the track
        // still indexes validly; the loop stops before lastCol.
        int firstCol = Mathf.Clamp(track.GetColumn(nearStart), 0, track.hmap.heightData.Length - 1);
        int lastCol = Mathf.Clamp(track.GetColumn(farStart), 0, track.hmap.heightData.Length - 1);

        for (int i = firstCol; i < lastCol; i++) {
            float x, y;
            // The first sample uses the exact near x with interpolated height; later ones use the
            // column x, index times scale.x.
            if (i == firstCol) {
                x = nearStart;
                y = track.GetInterpolatedHeightAt(nearStart);
            }
            else {
                x = (i) * track.scale.x;
                y = track.GetHeight(i);
            }

            y += start1to2Slope * (x - look.x);

            float aboveGroundHeight = look.y + startDirSlope * (x - look.x);
            // A sample above the current sight line becomes the new target and steepens the line.
            // E.g. eye (0,2) and target (10,1) give slope -0.1; a raised sample at (4,2.5) lies
            // above 1.6, so the target moves there and the slope becomes 0.125.
            if (y > aboveGroundHeight) {
                res.x = x;
                res.y = y;

                direction = res - look;
                startDirSlope = direction.y / direction.x;
            }
        }

        return res;
    }

    /// <summary>
    /// Reapplies the pedal rotation after the Animator has written its pose for the frame, so the
    /// curve-driven angle wins over the animation.
    /// </summary>
    void LateUpdate() {
        leftPedal.rotation = pedalRotation;
        rightPedal.rotation = pedalRotation;
    }

    public void PlayRocketVisuals() {
        rocketVisuals.gameObject.SetActive(true);
        rocketVisuals.Play();
    }

    public void SetPedalForce(float newForce)
    {
        pedalForce = newForce;
    }

    public void SetPedalSpeed( float newSpeed )
    {
        // Clamps the input to 0..1 and maps it to an RPM of 1..3: 0.5 gives 2, 1.7 gives 3.
        pedalSpeed = Mathf.Lerp(1f, 3f, Mathf.Clamp01(newSpeed));
    }

    public void SetPedalling( bool pedalling )
    {
        if(animator.isInitialized)
            animator.SetBool("Accelerating", pedalling);
    }

    public void StartTrick( int trickIndex )
    {
        // Does nothing on an uninitialized animator. ragdollBike.isDoingTrick stays set until
        // OnSafeToLand, Reset or entering ragdoll clears it; EndTrick does not.
        if(animator.isInitialized) {
            animator.SetBool("DoTrick", true);
            animator.SetFloat("TrickIndex", (float)trickIndex);
            ragdollBike.isDoingTrick = true;
        }
    }

    public void EndTrick()
    {
        if(animator.isInitialized)
            animator.SetBool("DoTrick", false);
    }

    public void OnSafeToLand()
    {
        // Ends the ragdoll trick state, then reports a safe landing to the bike if one is
        // attached.
        ragdollBike.isDoingTrick = false;

        if (bike != null) {
            bike.OnLandTrickSafely();
        }
    }

    public void OnTrickComplete() {
        if (bike != null) {
            bike.OnTrickComplete();
        }
    }

    public void OnEndSlide()
    {
        // Play(true) also plays child particle systems, and the dust trail switches into
        // power-slide mode.
        endSlideParticles.Play(true);
        dustTrail.isPowerSliding = true;
    }

    bool DebugUpdateRagdollScene ()
    {
        return false;
    }

    /// <summary>
    /// Starts a 0.3 second nod during which FindRiderLookAtPoint returns zero instead of searching
    /// the track.
    /// </summary>
    public void Nod() {
        StartCoroutine(StopNodding());
    }

    bool isNodding;
    IEnumerator StopNodding() {
        isNodding = true;
        yield return new WaitForSeconds(0.3f);
        isNodding = false;
        yield return null;
    }
}
