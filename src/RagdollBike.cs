/*
 * Switches a bike model between animation and physics. While disabled, the four rigidbodies are
 * kinematic. When enabled outside a replay, physics runs and Update copies the ragdoll wheel poses
 * onto the animated wheels each frame. During a trick, LateUpdate copies the other way, after
 * animation, so the ragdoll wheels follow the animated ones. Only the wheels are synced; Awake
 * records the local poses that ApplyOriginalPose restores.
 */
using UnityEngine;

#pragma warning disable 618
public class RagdollBike : MonoBehaviour
{
	public Transform frontWheel;
	public Transform rearWheel;
	public Transform frame;
	public Transform handle;
	public Transform steering;
	public Transform steeringRotate;

	public ParticleSystem explosionParticleSystem;

	public Rigidbody ragFrame;
	public Rigidbody ragFrontWheel;
	public Rigidbody ragRearWheel;
	public Rigidbody ragHandle;

	/// <summary>
	/// Looks the component up on every access.
	/// </summary>
	public Collider bikeHandleCollider
	{
		get
		{
			return ragHandle.GetComponent<Collider>();
		}
	}

	bool m_isDoingTrick = false;
	[SerializeField] HingeJoint hjRearWheel;
	[SerializeField] HingeJoint hjFrontWheel;
	[SerializeField] HingeJoint hjHandle;

	Vector3 originalFramePosition;
	Quaternion originalFrameRotation;
	Vector3 originalHandlePosition;
	Quaternion originalHandleRotation;
	Vector3 originalRearWheelPosition;
	Quaternion originalRearWheelRotation;
	Vector3 originalFrontWheelPosition;
	Quaternion originalFrontWheelRotation;
	Vector3 originalSteeringRotatePosition;
	Quaternion originalSteeringRotateRotation;

	public bool isReplay = false;

	/// <summary>
	/// Write-only; also snaps the ragdoll wheels to the animation at once.
	/// </summary>
	public bool isDoingTrick
	{
		set
		{
			m_isDoingTrick = value;
			PoseRagdollFromAnimation();
		}
	}

	private bool m_isEnabled = false;

	public bool isEnabled
	{
		get
		{
			return m_isEnabled;
		}
		set
		{
			if (value == m_isEnabled)
			{
				return;
			}

			// Enabling first moves the ragdoll wheels onto the animated pose so physics starts
			// from it; disabling restores the stored pose and stops explosion emission.
			if (value)
			{
				PoseRagdollFromAnimation();
			}
			else
			{
				ApplyOriginalPose();
				isExplosionActive = false;
			}

			// A replay keeps the bodies kinematic even when enabled: isReplay true and value true
			// still give isKinematic true.
			ragFrame.isKinematic = isReplay || !value;
			ragRearWheel.isKinematic = isReplay || !value;
			ragHandle.isKinematic = isReplay || !value;
			ragFrontWheel.isKinematic = isReplay || !value;
			m_isEnabled = value;
		}
	}
	
	private bool isExplosionActive
	{
		get
		{
			// Without a particle system the getter reports false and the setter does nothing.
			if (explosionParticleSystem)
			{
				return explosionParticleSystem.emission.enabled;
			}
			else
			{
				return false;
			}
		}
		set
		{
			if (explosionParticleSystem)
			{
				// The emission module writes through to its particle system, so setting enabled on
				// this local takes effect.
				var emission = explosionParticleSystem.emission;
				emission.enabled = value;
			}
		}
	}

	void Awake()
	{
		originalSteeringRotatePosition = steeringRotate.localPosition;
		originalSteeringRotateRotation = steeringRotate.localRotation;
		originalFramePosition = frame.localPosition;
		originalFrameRotation = frame.localRotation;
		originalHandlePosition = handle.localPosition;
		originalHandleRotation = handle.localRotation;
		originalRearWheelPosition = rearWheel.localPosition;
		originalRearWheelRotation = rearWheel.localRotation;
		originalFrontWheelPosition = frontWheel.localPosition;
		originalFrontWheelRotation = frontWheel.localRotation;

		// Setting the flag to true first gets past the setter's equality check, so setting false
		// runs the full disable path: original pose, no explosion, kinematic bodies.
		m_isEnabled = true;
		isEnabled = false;
	}

	void Start()
	{
		PoseRagdollFromAnimation();
		isExplosionActive = false;
	}

	public void ApplyOriginalPose()
	{
		frame.localPosition = originalFramePosition;
		frame.localRotation = originalFrameRotation;
		steeringRotate.localPosition = originalSteeringRotatePosition;
		steeringRotate.localRotation = originalSteeringRotateRotation;
		handle.localPosition = originalHandlePosition;
		handle.localRotation = originalHandleRotation;
		rearWheel.localPosition = originalRearWheelPosition;
		rearWheel.localRotation = originalRearWheelRotation;
		frontWheel.localPosition = originalFrontWheelPosition;
		frontWheel.localRotation = originalFrontWheelRotation;

		PoseRagdollFromAnimation();
	}

	void PoseRagdollFromAnimation()
	{
		ragRearWheel.transform.position = rearWheel.position;
		ragRearWheel.transform.rotation = rearWheel.rotation;
		ragFrontWheel.transform.position = frontWheel.position;
		ragFrontWheel.transform.rotation = frontWheel.rotation;
	}

	void PoseAnimationFromRagdoll()
	{
		rearWheel.position = ragRearWheel.transform.position;
		rearWheel.rotation = ragRearWheel.transform.rotation;
		frontWheel.position = ragFrontWheel.transform.position;
		frontWheel.rotation = ragFrontWheel.transform.rotation;
	}

	void Update()
	{
		if (isEnabled)
		{
			PoseAnimationFromRagdoll();
		}
	}

	void LateUpdate()
	{
		if (m_isDoingTrick)
		{
			PoseRagdollFromAnimation();
		}
	}
}
