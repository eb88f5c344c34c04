/*
 * Poses a rider on a bicycle from physics state. A subclass supplies the jump and stop state and
 * calls ResetRiderMovement, UpdateRiderMovement and UpdateBikeNode, while this class owns a
 * spawned BikeNode rig. Awake overwrites the serialized tuning with fixed values and builds the
 * rig as a child, and Setup must follow it to bind the track, player and environment. Each frame
 * UpdateRiderMovement blends the glide pose, the standing pose, a flex-spring bounce and a
 * three-phase jump animation into a shoulder offset and a body angle offset. UpdateBikeNode then
 * places the bike and rider transforms from those values.
 * maxGlideShoulderToReferenceShoulderShoulderX is written by the first and read by the second, so
 * they must run in that order.
 */
using System;
using UnityEngine;

public abstract class Bike : MonoBehaviour
{
	public MutableDictionary environmentInfo;

	[System.NonSerialized]
	public BikeNode bikeNode;

	[System.NonSerialized]
	public TrackMesh track;

	[SerializeField]
	private Vector2 glideShoulderOffset; 
	[SerializeField]
	private Vector2 glideShoulderOffsetStanding;
	[SerializeField]
	private Vector2 glideShoulderOffsetPreparingJump;
	[SerializeField]
	private Vector2 glideShoulderOffsetJumping;
	[SerializeField]
	private Vector2 glideShoulderOffsetPreparingJumpStanding;
	[SerializeField]
	private Vector2 glideShoulderOffsetJumpingStanding;

	/// <summary>
	/// Durations in seconds of the three jump animation phases, which run back to back: prepare,
	/// jump, then ease back to the live pose. With the Awake values the whole animation lasts 0.61
	/// s.
	/// </summary>
	[SerializeField]
	private float timeToPrepareJump;
	[SerializeField]
	private float timeToJump;
	[SerializeField]
	private float timeToEndJump;

	/// <summary>
	/// Body angle offsets for each pose, blended the same way as the shoulder offsets and also
	/// replaced in Awake.
	/// </summary>
	[SerializeField]
	private float physicsGraphicsAdjustmentAngle;
	[SerializeField]
	private float physicsGraphicsAdjustmentAngleStanding;
	[SerializeField]
	private float physicsGraphicsAdjustmentAnglePreparingJump;
	[SerializeField]
	private float physicsGraphicsAdjustmentAngleJumping;
	[SerializeField]
	private float physicsGraphicsAdjustmentAnglePreparingJumpStanding;
	[SerializeField]
	private float physicsGraphicsAdjustmentAngleJumpingStanding;

	[SerializeField]
	private bool alwaysStand = false;

	[SerializeField]
	private bool alwaysJump = false;

	//Animation
	private bool isPlayingJumpAnimation;
	/// <summary>
	/// Set on every frame where isJumping is false. The next frame where isJumping is true consumes
	/// it to start one jump animation, so holding jump down does not restart the animation.
	/// </summary>
	private bool didEndJump;
	private float elapsedJumpAnimationTime;

	/// <summary>
	/// Records that the rear wheel was airborne for over 0.1 s, so that the first grounded frame
	/// pushes the flex-spring weight down exactly once.
	/// </summary>
	private bool wasInAir;

	/// <summary>
	/// Seconds left during which the flex spring is pinned at rest and kept kinematic.
	/// ResetRiderMovement sets it to 0.3.
	/// </summary>
	private float flexSpringDisabledTime;
	/// <summary>
	/// Builds up while down is held in the air and is merged into standUpFactor with max. Both
	/// factors stay within 0..1.
	/// </summary>
	private float airDownStandUpFactor;
	private float standUpFactor;

	/// <summary>
	/// Per-frame cap on the x of the rider offset, computed by UpdateRiderMovement and applied in
	/// UpdateBikeNode.
	/// </summary>
	private float maxGlideShoulderToReferenceShoulderShoulderX;

	protected Color? color;

	public float bikeAngle;

	public abstract bool isJumping { get; }
	public abstract bool isStopping { get; }


	public static int NumBikes
	{
		get
		{
			return VirtualItemList.instance.bikes.Count;
		}
	}

	public Vector3 riderPosition
	{
		get
		{
			return this.bikeNode.ragdollRider.upperBack.position;
		}
	}

	public Vector2 riderVelocity { get; protected set; }

	public bool riderIsInContact
	{
		get
		{
			return this.bikeNode.ragdollRider.IsCollidingWithGround();
		}
	}

	public bool riderTorsoIsInContact
	{
		get
		{
			RagdollRider ragdollRider = this.bikeNode.ragdollRider;
			return ragdollRider.IsBodyPartCollidingWithGround(ragdollRider.upperBack);
		}
	}

	public bool hasCameraFocus
	{
		// testing this to make sure game system is not null
		get
		{
			return GameSystem.hasInstance && GameSystem.instance.bikeCamera.bike == this;
		}
	}

	public int playerStartNumber { get; private set; }

	protected virtual void Awake()
	{
		this.glideShoulderOffset = new Vector2(0.31f, 7.4f);
		this.glideShoulderOffsetStanding = new Vector2(0.18f, 6.94f);
		this.glideShoulderOffsetPreparingJump = new Vector2(-0.5f, 7.8f);
		this.glideShoulderOffsetJumping = new Vector2(-0.8f, 7.15f);
		this.glideShoulderOffsetPreparingJumpStanding = new Vector2(0.33f, 7.9f);
		this.glideShoulderOffsetJumpingStanding = new Vector2(0.39f, 6.3f);

		this.timeToPrepareJump = 0.05f;
		this.timeToJump = 0.21f;
		this.timeToEndJump = 0.35f;

		this.physicsGraphicsAdjustmentAngle = -47;
		this.physicsGraphicsAdjustmentAngleStanding = -60;
		this.physicsGraphicsAdjustmentAnglePreparingJump = -55;
		this.physicsGraphicsAdjustmentAngleJumping = -24f;
		this.physicsGraphicsAdjustmentAnglePreparingJumpStanding = -62f;
		this.physicsGraphicsAdjustmentAngleJumpingStanding = -40f;

		this.alwaysStand = false;
		this.alwaysJump = false;

		// The rig is cloned from a resource prefab. It keeps the prefab's name instead of the
		// "(Clone)" suffix that Instantiate adds, and it is parented under this object; OnDestroy
		// removes it.
		BikeNode bikeNodePrefab = GameResources.Load<BikeNode>("RiderAndBike/RiderAndBike");
		this.bikeNode = Instantiate(bikeNodePrefab);
		this.bikeNode.name = bikeNodePrefab.name;
		base.gameObject.AddChild(this.bikeNode.gameObject);
	}

	protected virtual void Start()
	{
		SkinnedMeshRenderer[] skinnedMeshRenderers = base.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
		foreach (var smr in skinnedMeshRenderers)
		{
			foreach (var material in smr.sharedMaterials)
			{
				// Only materials whose shader queue is below 2450 are moved to 2020. Because
				// sharedMaterials are edited, the change reaches every renderer that uses those
				// materials.
				if (material.shader.renderQueue < 2450)
				{
					material.renderQueue = 2020; // AlphaTest is 2450
				}
			}
		}
	}

	private void OnDestroy()
	{
		// The rig is a separate object, so it is destroyed explicitly. Unity's bool conversion
		// also treats a rig that is already destroyed as false.
		if (this.bikeNode)
		{
			Destroy(this.bikeNode.gameObject);
			this.bikeNode = null;
		}
	}

	/// <summary>
	/// Must run after Awake, because it forwards to the rig that Awake created. A null
	/// playerInformation falls back to a default, and the debug hideBikes flag deactivates the
	/// whole bike object.
	/// </summary>
	public void Setup(TrackMesh track, MutableDictionary environmentInfo, PlayerInformation playerInformation, Color? color = null)
	{
		this.track = track;
		this.playerInformation = playerInformation ?? PlayerInformation.CreateDefault();
		this.bikeTransform = base.transform;
		DebugSettings instance = DebugSettings.instance;
		base.gameObject.SetActive(!instance.hideBikes);
		this.bikeNode.Setup(this, environmentInfo.hashtable);
	}

	public void SetPlayerStartNumber(int value)
	{
		// Clamped to 0..NumBikes inclusive. For example, with 4 bikes a value of 7 becomes 4 and a
		// value of -1 becomes 0.
		this.playerStartNumber = Mathf.Clamp(value, 0, NumBikes);
	}

	public void SetColor(Color? color)
	{
		this.color = color;
	}

	public Vector3 bikePosition { get; set; }
	public Quaternion bikeRotation { get; set; }
	public PlayerInformation playerInformation;

	public Transform bikeTransform { get; private set; }

	public float frontWheelAngle { get; set; }
	public float rearWheelAngle { get; set; }
	public Quaternion localReferenceBodyRotation { get; set; }
	public Vector2 localReferenceShoulderPosition { get; set; }
	/// <summary>
	/// Placed in front of each wheel's spin rotation in UpdateBikeNode.
	/// </summary>
	private static readonly Quaternion baseRotation = Quaternion.Euler(0f, 90f, 0f);
	public bool isPedalling { get; set; }
	public float pedalSpeed { get; set; }
	public float pedalForce { get; set; }

	public bool isReplay { get; protected set; }

	public bool hasCrashed { get; set; }

	/// <summary>
	/// Returns the point 1.185 units along the bike's rotated down direction. With no rotation, a
	/// position of (0, 2, 0) gives (0, 0.815, 0).
	/// </summary>
	protected Vector3 CalculateBikePivotPosition(Vector3 bikePosition, Quaternion bikeRotation)
	{
		return bikePosition + (bikeRotation * Vector3.down * 1.185f);
	}

	/// <summary>
	/// Clears all pose blending and jump state, and pins the flex spring for 0.3 s of
	/// UpdateRiderMovement calls.
	/// </summary>
	protected void ResetRiderMovement()
	{
		flexSpringDisabledTime = 0.3f;
		wasInAir = false;
		didEndJump = false;
		isPlayingJumpAnimation = false;
		elapsedJumpAnimationTime = 0;
		standUpFactor = 0;
		airDownStandUpFactor = 0;
	}

	/// <summary>
	/// Layers the pose in a fixed order: stand-up blend, flex-spring bounce, a cap on the angle,
	/// and then the jump animation, which overrides the rest while it plays.
	/// rearWheelToAssDistanceX drives standing through a curve, and rearWheelInAirForTime above 0.1
	/// s counts as airborne.
	/// </summary>
	protected void UpdateRiderMovement(bool isHoldingDown, float rearWheelToAssDistanceX, float rearWheelInAirForTime, out Vector3 shoulderOffset, out float bodyAngleOffset)
	{
		//Read game and animator relevant data
		float deltaTime = Time.deltaTime;
		bool isJumping = this.isJumping;
		BikeNodeAnimationCurves animationCurves = bikeNode.animationCurves;
		// standUpFactor moves toward the curve target at standUpRate per second and is clamped to
		// 0..1. It can step past the target: a target of 0.5, factor 0.48, rate 4 and dt 0.016
		// give 0.544.
		float standUpTarget = animationCurves.assPositionToStandUpFactor.Evaluate(rearWheelToAssDistanceX);
		if (standUpFactor < standUpTarget)
		{
			standUpFactor = Math.Min(standUpFactor + deltaTime * bikeNode.standUpRate, 1f);
		}

		else
		{
			standUpFactor = Math.Max(standUpFactor - deltaTime * bikeNode.standUpRate, 0f);
		}

		// Holding down after more than 0.1 s with the rear wheel in the air raises a second
		// factor. Because the two are merged with max, this can force standing but never lower it.
		if (rearWheelInAirForTime > 0.1f && isHoldingDown)
		{
			airDownStandUpFactor = Math.Min(airDownStandUpFactor + deltaTime * bikeNode.airDownStandUpRate, 1f);
		}

		else
		{
			airDownStandUpFactor = Math.Max(airDownStandUpFactor - deltaTime * bikeNode.airDownStandUpDerate, 0f);
		}
		standUpFactor = Mathf.Max(standUpFactor, airDownStandUpFactor);

		shoulderOffset = glideShoulderOffset;
		// Both factors lie within 0..1, so these unclamped lerps stay between the glide and
		// standing values.
		shoulderOffset = Vector2.LerpUnclamped(shoulderOffset, glideShoulderOffsetStanding, standUpFactor);

		bodyAngleOffset = physicsGraphicsAdjustmentAngle;
		bodyAngleOffset = Mathf.LerpUnclamped(bodyAngleOffset, physicsGraphicsAdjustmentAngleStanding, standUpFactor);

		// While the timer runs, the foundation is put at the bike's height and the weight exactly
		// flexSpringRestLength below it, with both velocities zeroed. The weight turns
		// non-kinematic on the frame the timer reaches zero.
		if (flexSpringDisabledTime > 0f)
		{
			flexSpringDisabledTime -= deltaTime;
			bikeNode.flexSpringFoundation.MovePosition(new Vector3(0f, this.bikePosition.y, 0f));
			bikeNode.flexSpringWeight.MovePosition(new Vector3(0f, this.bikePosition.y - bikeNode.flexSpringRestLength, 0f));
			bikeNode.flexSpringFoundation.velocity = Vector3.zero;
			bikeNode.flexSpringWeight.velocity = Vector3.zero;
			bikeNode.flexSpringWeight.isKinematic = flexSpringDisabledTime > 0f;
		}

		float foundationY = bikeNode.flexSpringFoundation.position.y;
		float weightY = bikeNode.flexSpringWeight.position.y;
		// The displacement is zero at rest and positive when the weight is above its rest point.
		// For example, foundation 5, rest length 1 and weight 3.8 give -0.2.
		float springDisplacement = weightY - (foundationY - bikeNode.flexSpringRestLength);

		// The shoulder and back are now constrained to insert into the ass, so please don't go wild on the curves here
		// you will make the back go through the ass if you do
		float shoulderOffsetXChange = animationCurves.flexSpringToShoulderOffsetX.Evaluate(springDisplacement+10);
		float shoulderOffsetYChange = animationCurves.flexSpringToShoulderOffsetY.Evaluate(springDisplacement+10);
		float angleOffsetChange = animationCurves.flexSpringToAngleOffset.Evaluate(springDisplacement+10);

		shoulderOffsetXChange *= bikeNode.flexSpringScaleShoulderX;
		shoulderOffsetYChange *= bikeNode.flexSpringScaleShoulderY;
		angleOffsetChange *= bikeNode.flexSpringScaleAngle;

		shoulderOffset.x += shoulderOffsetXChange;
		shoulderOffset.y += shoulderOffsetYChange;
		bodyAngleOffset += angleOffsetChange;

		// The foundation follows the bike's height every frame while physics moves the weight, so
		// the next frame's displacement measures how far the weight trails it.
		bikeNode.flexSpringFoundation.MovePosition(new Vector3(0f, this.bikePosition.y, 0f));

		// On the first frame after more than 0.1 s in the air, a single downward force of
		// flexSpringLandingForce is applied to the weight.
		if (rearWheelInAirForTime > 0.1f)
		{
			wasInAir = true;
		}

		else if (wasInAir)
		{
			bikeNode.flexSpringWeight.AddForce(new Vector3(0f, -bikeNode.flexSpringLandingForce, 0f));
			wasInAir = false;
		}

		// Only the upper bound is enforced. The jump animation below can still move the angle
		// after this cap.
		if (bodyAngleOffset > bikeNode.maxBodyAngleOffset)
		{
			bodyAngleOffset = bikeNode.maxBodyAngleOffset;
		}

		//Animate
		if (isJumping)
		{
			// A jump animation starts only on the first true frame after a false one. didEndJump
			// begins false and is cleared by ResetRiderMovement, so a jump already in progress at
			// that point plays no animation.
			if (didEndJump)
			{
				didEndJump = false;
				isPlayingJumpAnimation = true;
				elapsedJumpAnimationTime = 0;
			}
		}

		else
		{
			didEndJump = true;
		}

		// Tracks how much of the jump pose is in effect: it rises from 0 to 1 during preparation,
		// stays at 1 during the jump, and falls back to 0 during the ease-out. It widens the
		// shoulder X cap at the end of the method.
		float animationLerpFactor = 0;
		if (isPlayingJumpAnimation)
		{
			bool shouldPauseAnimation = false;
			if (!shouldPauseAnimation)
			{
				elapsedJumpAnimationTime += deltaTime;
			}

			float timeLeft = elapsedJumpAnimationTime;
			float lerpFactor = 0;
			Vector2 prevVector;
			Vector2 postVector;
			float prevBikeAngle;
			float postBikeAngle;
			// With the Awake timings, 0.03 s elapsed is in the prepare phase at 0.6. At 0.16 s the
			// jump phase is 0.11 s in. At 0.4 s the ease-out is at (0.4 - 0.26) / 0.35 = 0.4.
			if (timeLeft < timeToPrepareJump)
			{
				lerpFactor = (timeLeft / timeToPrepareJump);
				prevVector = shoulderOffset;
				postVector = Vector2.LerpUnclamped(glideShoulderOffsetPreparingJump, glideShoulderOffsetPreparingJumpStanding, standUpFactor);
				prevBikeAngle = bodyAngleOffset;
				postBikeAngle = Mathf.LerpUnclamped(physicsGraphicsAdjustmentAnglePreparingJump, physicsGraphicsAdjustmentAnglePreparingJumpStanding, standUpFactor);
				animationLerpFactor = lerpFactor;
			}

			else
			{
				timeLeft -= timeToPrepareJump;
				if (timeLeft < timeToJump)
				{
					lerpFactor = (timeLeft / timeToJump);
					prevVector = Vector2.LerpUnclamped(glideShoulderOffsetPreparingJump, glideShoulderOffsetPreparingJumpStanding, standUpFactor);
					postVector = Vector2.LerpUnclamped(glideShoulderOffsetJumping, glideShoulderOffsetJumpingStanding, standUpFactor);
					prevBikeAngle = Mathf.LerpUnclamped(physicsGraphicsAdjustmentAnglePreparingJump, physicsGraphicsAdjustmentAnglePreparingJumpStanding, standUpFactor);
					postBikeAngle = Mathf.LerpUnclamped(physicsGraphicsAdjustmentAngleJumping, physicsGraphicsAdjustmentAngleJumpingStanding, standUpFactor);
					animationLerpFactor = 1;
				}

				else
				{
					timeLeft -= timeToJump;
					lerpFactor = timeLeft / timeToEndJump;
					prevVector = Vector2.LerpUnclamped(glideShoulderOffsetJumping, glideShoulderOffsetJumpingStanding, standUpFactor);
					postVector = shoulderOffset;
					prevBikeAngle = Mathf.LerpUnclamped(physicsGraphicsAdjustmentAngleJumping, physicsGraphicsAdjustmentAngleJumpingStanding, standUpFactor);
					postBikeAngle = bodyAngleOffset;

					// When the ease-out completes, the animation stops and later frames use the
					// live pose unchanged.
					if (lerpFactor >= 1)
					{
						lerpFactor = 1;
						isPlayingJumpAnimation = false;
					}

					animationLerpFactor = 1f - lerpFactor;
				}
			}

			shoulderOffset = Vector2.LerpUnclamped(prevVector, postVector, lerpFactor);
			bodyAngleOffset = Mathf.LerpUnclamped(prevBikeAngle, postBikeAngle, lerpFactor);
		}

		maxGlideShoulderToReferenceShoulderShoulderX = Mathf.LerpUnclamped(bikeNode.maxGlideShoulderToReferenceShoulderShoulderX, bikeNode.maxGlideShoulderToReferenceShoulderShoulderXJump, animationLerpFactor);
	}

	protected void UpdateBikeNode(Vector3 bikePivotPosition, Quaternion bikeRotation, Vector3 shoulderOffset, float bikeAngle)
	{
		bikeNode.bikeObject.transform.localPosition = bikePivotPosition;
		bikeNode.bikeObject.transform.localRotation = bikeRotation;

		// Multiplying by 57.29578 (180/π) converts the radian wheel angles to the degrees that
		// AngleAxis expects.
		bikeNode.frontWheel.localRotation = baseRotation * Quaternion.AngleAxis(frontWheelAngle * 57.29578f, Vector3.forward);
		bikeNode.rearWheel.localRotation = baseRotation * Quaternion.AngleAxis(rearWheelAngle * 57.29578f, Vector3.forward);

		// The rider's offset from the bike pivot in bike-local space. Its x is capped by the value
		// UpdateRiderMovement stored this frame, and its y is floored at the rig's minimum.
		Vector3 glideShoulderToReferenceShoulder = (Vector3)localReferenceShoulderPosition - localReferenceBodyRotation * shoulderOffset;
		if (glideShoulderToReferenceShoulder.x > maxGlideShoulderToReferenceShoulderShoulderX)
		{
			glideShoulderToReferenceShoulder.x = maxGlideShoulderToReferenceShoulderShoulderX;
		}
		if (glideShoulderToReferenceShoulder.y < bikeNode.minGlideShoulderToReferenceShoulderShoulderY)
		{
			glideShoulderToReferenceShoulder.y = bikeNode.minGlideShoulderToReferenceShoulderShoulderY;
		}

		Vector3 riderPosition = bikePivotPosition + bikeRotation * glideShoulderToReferenceShoulder;
		Quaternion riderRotation = localReferenceBodyRotation * bikeRotation;

		//Correct this stuff based on bodyfollow
		float followPhysics = bikeNode.animator.isInitialized ? bikeNode.animator.GetFloat(bikeNode.bodyFollowPhysicsParameter) : 1;
		if (followPhysics < 0.999f)
		{
			riderPosition = Vector3.LerpUnclamped(bikePivotPosition, riderPosition, followPhysics);
			riderRotation = Quaternion.SlerpUnclamped(bikeRotation, riderRotation, followPhysics);
		}
		
		bikeNode.riderObject.transform.localPosition = riderPosition;
		bikeNode.riderObject.transform.localRotation = riderRotation;

		bikeNode.SetPedalling(isPedalling);
		bikeNode.SetPedalSpeed(pedalSpeed);
		bikeNode.SetPedalForce(pedalForce);
		
		bikeNode.UpdateBikeNode(bikePivotPosition, bikeRotation, riderRotation, bikeAngle);
	}

	/// <summary>
	/// Empty hooks that subclasses can override.
	/// </summary>
	public virtual void OnLandTrickSafely()
	{
	}

	public virtual void OnTrickComplete()
	{
	}
}
