/*
 * Drives a rigid-body rider ragdoll that switches between a kinematic, IK-posed state and a
 * simulated state. While simulated, it adds scripted torques so the body rolls, curls up on impact
 * and then relaxes or starts to get up. The isEnabled setter flips every body's physics flags,
 * resets the timers and turns the IK object off or on; Awake records the rest pose of the joints
 * and then runs that setter once to start disabled. UpdateRagdoll is called each step by its owner
 * and reads ground contact from flags that RagdollRiderCollisionDetector components on the bodies
 * write through OnRiderCollision. In replay mode the bodies turn dynamic but detect no collisions,
 * use no gravity and have their velocities cleared.
 */
using System;
using UnityEngine;
using RootMotion.FinalIK;

/// <summary>
/// Rigid bodied rider used for the after crash and replay rider.
/// </summary>
public class RagdollRider : MonoBehaviour {
    public Rigidbody[] bodies;
    public Transform[] joints;

    /// <summary>
    /// Local positions and rotations of joints, captured in Awake index for index and written back
    /// by ApplyOriginalPose.
    /// </summary>
    private Vector3[] originalPositions;
    private Quaternion[] originalRotations;

    public Rigidbody head;
    public Rigidbody leftShoulder;
    public Rigidbody leftElbow;
    public Rigidbody leftWrist;
    public Rigidbody rightShoulder;
    public Rigidbody rightElbow;
    public Rigidbody rightWrist;
    public Rigidbody upperBack;
    public Rigidbody lowerBack;
    public Rigidbody hip;
    public Rigidbody leftHip;
    public Rigidbody leftKnee;
    public Rigidbody rightHip;
    public Rigidbody rightKnee;
    public Rigidbody leftFoot;
    public Rigidbody rightFoot;

    public bool isReplay;
    
    private Collider leftWristCollider;
    private Collider rightWristCollider;
    /// <summary>
    /// One track-contact flag per entry of bodies, at the same index; set by OnRiderCollision and
    /// cleared whenever isEnabled changes.
    /// </summary>
    private bool[] isBodiesColliding;

    private const float curlUpLifeTime = 0.6f;
    private const float curlUpRelaxTime = 0.3f;
    /// <summary>
    /// Seconds of curl-up left; the curl torques in UpdateRagdoll stop at zero, and over the last
    /// 0.3 s they fade out.
    /// </summary>
    private float curlUpLife = curlUpLifeTime;
    /// <summary>
    /// Grows from 0 to 1 at curlUpRampUpFactor per second after enabling, so the curl torques fade
    /// in over about one second.
    /// </summary>
    private float curlUpRampUp = 0f;
    private const float curlUpRampUpFactor = 1f;

    private const float rollLifeTime = 0.6f;
    private float rollLife = rollLifeTime;
    /// <summary>
    /// Angular velocity added to both back bodies on every update during the first rollLifeTime
    /// seconds; picked at random on enable.
    /// </summary>
    private Vector3 rollVelocity;

    private const float ignoreBikeHandleTime = 0.1f;
    /// <summary>
    /// Seconds left during which the wrists ignore the bike handle collider; counted down in
    /// UpdateRagdoll.
    /// </summary>
    private float ignoreBikeHandleLife = 0;

    private int trackLayer;

    /// <summary>
    /// Hinge axes of the leg CharacterJoints, normalized in Awake and used as local torque
    /// directions to bend hips and knees.
    /// </summary>
    private Vector3 leftHipJointAxis;
    private Vector3 leftKneeJointAxis;
    private Vector3 rightHipJointAxis;
    private Vector3 rightKneeJointAxis;

    [SerializeField] private IKExecutionOrder inverseKinematics;
    
    private bool m_isEnabled;

    public Collider bikeHandleCollider {
        private get;
        set;
    }

    public bool isEnabled {
        get {
            return m_isEnabled;
        }
        set {
            // The early return makes repeated assignments do nothing; Awake forces m_isEnabled to
            // true first so its initial false assignment gets through.
            if (m_isEnabled == value)
                return;

            m_isEnabled = value;
            
            for (int i = 0; i < bodies.Length; ++i) {
                bodies[i].isKinematic = !value;
                // In replay mode collisions and gravity stay off even when enabled, and velocities
                // are cleared below both when disabling and in replay.
                bodies[i].detectCollisions = !isReplay && value;
                bodies[i].useGravity = !isReplay && value;
                isBodiesColliding[i] = false;
                if (!m_isEnabled || isReplay) {
                    bodies[i].velocity = Vector3.zero;
                    bodies[i].angularVelocity = Vector3.zero;
                }
            }

            if (value) {
                curlUpLife = curlUpLifeTime;
                rollLife = rollLifeTime;
                // Each axis gets a magnitude between 2 and 5 with a sign from RandomUtil.sign, so
                // each crash can roll the back in a different direction.
                rollVelocity = new Vector3(
                    RandomUtil.sign * UnityEngine.Random.Range(2.0f, 5.0f),
                    RandomUtil.sign * UnityEngine.Random.Range(2.0f, 5.0f),
                    RandomUtil.sign * UnityEngine.Random.Range(2.0f, 5.0f)
                );
                curlUpRampUp = 0f;
            } else {
                // Disabling snaps every joint back to the pose captured in Awake before IK takes
                // over again.
                ApplyOriginalPose();
            }

            // IK and physics are exclusive: the IK component and its GameObject are active only
            // while the ragdoll is disabled.
            inverseKinematics.enabled = !value;
            inverseKinematics.gameObject.SetActive(!value);
            
            // On each toggle with a handle collider assigned, both wrists stop colliding with the
            // handle for ignoreBikeHandleTime (0.1 s); UpdateRagdoll turns the collisions back on
            // when that timer runs out.
            if (bikeHandleCollider != null) {
                Physics.IgnoreCollision(bikeHandleCollider, leftWristCollider, true);
                Physics.IgnoreCollision(bikeHandleCollider, rightWristCollider, true);
                ignoreBikeHandleLife = ignoreBikeHandleTime;
            }
        }
    }

    private void Awake() {
        originalPositions = new Vector3[joints.Length];
        originalRotations = new Quaternion[joints.Length];
        // The length of joints sets the size of both pose arrays.
        for (int i = 0; i < joints.Length; ++i) {
            originalPositions[i] = joints[i].localPosition;
            originalRotations[i] = joints[i].localRotation;
        }

        isBodiesColliding = new bool[bodies.Length];
        // Only contacts with objects on the "Track" layer count as ground in OnRiderCollision.
        trackLayer = LayerMask.NameToLayer("Track");

        leftWristCollider = leftWrist.GetComponent<Collider>();
        rightWristCollider = rightWrist.GetComponent<Collider>();

        CharacterJoint leftHipCharacterJoint = leftHip.GetComponent<CharacterJoint>();
        CharacterJoint leftKneeCharacterJoint = leftKnee.GetComponent<CharacterJoint>();
        CharacterJoint rightHipCharacterJoint = rightHip.GetComponent<CharacterJoint>();
        CharacterJoint rightKneeCharacterJoint = rightKnee.GetComponent<CharacterJoint>();

        leftHipJointAxis = leftHipCharacterJoint.axis.normalized;
        leftKneeJointAxis = leftKneeCharacterJoint.axis.normalized;
        rightHipJointAxis = rightHipCharacterJoint.axis.normalized;
        rightKneeJointAxis = rightKneeCharacterJoint.axis.normalized;
        
        // Forces the setter past its equality check so the bodies, IK and timers are put in the
        // disabled state at startup.
        m_isEnabled = true;
        isEnabled = false;
    }

    public void ApplyOriginalPose() {
        for (int i = 0; i < joints.Length; ++i) {
            joints[i].localPosition = originalPositions[i];
            joints[i].localRotation = originalRotations[i];
        }
    }

    public void UpdateRagdoll() {
        if (!m_isEnabled) {
            return;
        }

        // Counted with fixedDeltaTime; setting the timer to exactly zero makes the restore run
        // once.
        if (ignoreBikeHandleLife > 0) {
            ignoreBikeHandleLife -= Time.fixedDeltaTime;
            if (ignoreBikeHandleLife <= 0f) {
                ignoreBikeHandleLife = 0f;
                Physics.IgnoreCollision(bikeHandleCollider, leftWristCollider, false);
                Physics.IgnoreCollision(bikeHandleCollider, rightWristCollider, false);
            }
        }

        // Rotating Vector3.right by -90 degrees around Z gives (0,-1,0), so this is the hip's
        // local negative Y axis in world space; within 70 degrees of world up the rider counts as
        // getting up.
        Vector3 spineUpDirection = hip.rotation * Quaternion.Euler(0f, 0f, -90.0f) * Vector3.right;
        float spineUpDirectionAngle = Vector3.Angle(Vector3.up, spineUpDirection);
        float xVelocity = upperBack.velocity.x;

        bool isGettingUp = spineUpDirectionAngle < 70.0f;
        bool isTouchingGround = IsCollidingWithGround();
        // With this debug flag the ragdoll simulates passively: the handle timer still runs, but
        // no roll or curl torques are applied.
        if (DebugSettings.instance.deadRagdoll) {
            return;
        }
        // During the first 0.6 s the same rollVelocity is added on every call, so back spin builds
        // up over several updates rather than being set once.
        rollLife = Mathf.Max(0f, rollLife - Time.deltaTime);
        if (rollLife > 0f) {
            lowerBack.angularVelocity += rollVelocity;
            upperBack.angularVelocity += rollVelocity;
        }

        // Curl-up time drains only once the rider has nearly stopped along x (under 3 units per
        // second) and some body touches the track; while sliding, the curl holds.
        if (Mathf.Abs(xVelocity) < 3f && isTouchingGround) {
            curlUpLife = Mathf.Max(0f, curlUpLife - Time.deltaTime);
        }

        // Fade is the remaining life over the 0.3 s relax time, capped at 1, times the ramp.
        // Example: curlUpLife 0.15 with the ramp at 1 gives 0.5. It uses the ramp value from
        // before this call's increase, so the first update after enabling has fade 0.
        float fade = Mathf.Min(curlUpLife / curlUpRelaxTime, 1f) * curlUpRampUp;
        curlUpRampUp = Mathf.Min(1f, curlUpRampUp + Time.deltaTime * curlUpRampUpFactor);
        // Getting up with the curl partly faded switches the arms from curling to the opposite,
        // unscaled torques further down.
        bool stopApplyingCurlingArmsForces = isGettingUp && fade < 1f;

        if (curlUpLife > 0f) {
            // Upright on the ground, the head is tipped forward gently; otherwise the head, arms
            // and back are curled and the legs pulled in.
            if (isGettingUp && isTouchingGround) {
                head.AddRelativeTorque(new Vector3(50f, 0f, 0f) * fade, ForceMode.Force);
            } else {
                head.AddRelativeTorque(new Vector3(-100f, 0f, 0f) * fade, ForceMode.Force);

                if (!stopApplyingCurlingArmsForces) {
                    rightElbow.AddRelativeTorque(new Vector3(0f, 0f, -1000f) * fade, ForceMode.Force);
                    leftElbow.AddRelativeTorque(new Vector3(0f, 0f, -1000f) * fade, ForceMode.Force);
                    rightShoulder.AddRelativeTorque(new Vector3(0f, 500f, -1000f) * fade, ForceMode.Force);
                    leftShoulder.AddRelativeTorque(new Vector3(0f, 500f, -1000f) * fade, ForceMode.Force);
                }
                upperBack.AddRelativeTorque(new Vector3(0f, 200f, 0f) * fade, ForceMode.Force);
                // The leg torques are not scaled by fade, so they act at full strength for the
                // whole curl-up life.
                leftHip.AddRelativeTorque(leftHipJointAxis * -500f, ForceMode.Force);
                leftKnee.AddRelativeTorque(leftKneeJointAxis * 100f, ForceMode.Force);
                rightHip.AddRelativeTorque(rightHipJointAxis * -500f, ForceMode.Force);
                rightKnee.AddRelativeTorque(rightKneeJointAxis * 100f, ForceMode.Force);
            }
        }

        // Does not depend on curlUpLife, so these uncurling torques keep acting after the curl has
        // ended, for as long as the rider stays upright.
        if (stopApplyingCurlingArmsForces) {
            head.AddRelativeTorque(new Vector3(50f, 0f, 0f), ForceMode.Force);
            rightElbow.AddRelativeTorque(new Vector3(0f, 0f, 1000f), ForceMode.Force);
            leftElbow.AddRelativeTorque(new Vector3(0f, 0f, 1000f), ForceMode.Force);
            rightShoulder.AddRelativeTorque(new Vector3(0f, 500f, 0f), ForceMode.Force);
            leftShoulder.AddRelativeTorque(new Vector3(0f, 500f, 0f), ForceMode.Force);
        }
    }

    /// <summary>
    /// True if any body is flagged as touching the track.
    /// </summary>
    public bool IsCollidingWithGround() {
        for (int i = 0; i < isBodiesColliding.Length; ++i) {
            if (isBodiesColliding[i]) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false for a body that is not in bodies.
    /// </summary>
    public bool IsBodyPartCollidingWithGround(Rigidbody bodyPart) {
        for (int i = 0; i < bodies.Length; ++i) {
            if (bodyPart == bodies[i]) {
                return isBodiesColliding[i];
            }
        }

        return false;
    }
    
    /// <summary>
    /// Contacts on any layer other than the track are ignored; the matching body's flag takes
    /// isCollision, which is true on enter and false on exit.
    /// </summary>
    public void OnRiderCollision(Rigidbody bodyPart, bool isCollision, Collision collision) {
        if (collision.gameObject.layer != trackLayer)
            return;

        for (int i = 0; i < bodies.Length; ++i) {
            if (bodyPart == bodies[i]) {
                isBodiesColliding[i] = isCollision;
                break;
            }
        }
    }
}

/// <summary>
/// Placed on each ragdoll body so its collision enter and exit events reach the rider;
/// RequireComponent makes sure GetComponent finds a Rigidbody.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class RagdollRiderCollisionDetector : MonoBehaviour {
    [SerializeField] private RagdollRider rider;

    private void OnCollisionEnter(Collision collision) {
        Rigidbody rigidbody = GetComponent<Rigidbody>();
        rider.OnRiderCollision(rigidbody, true, collision);
    }

    private void OnCollisionExit(Collision collision) {
        Rigidbody rigidbody = GetComponent<Rigidbody>();
        rider.OnRiderCollision(rigidbody, false, collision);
    }
}
