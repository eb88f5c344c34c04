using UnityEngine;

/// <summary>
/// Sits on the rider and on the bike frame of the player's bike and crashes the bike (ragdoll)
/// when that part hits something it must not: while pedalling, the track or the end gate; while
/// doing a trick, anything. Off while crashed, in replays and during restarts.
/// </summary>
public class PlayerCrashDetection : MonoBehaviour
{
	public enum Mode
	{
		Disabled,
		Pedal,
		Trick
	}

	[System.NonSerialized]
	public PlayerBike playerBike;

	public Mode mode { get; private set; }

	Rigidbody body;
	int trackLayer;

	void Awake()
	{
		body = GetComponent<Rigidbody>();
		trackLayer = LayerMask.NameToLayer("Track");
	}

	public void SetCrashDetectionMode(Mode mode)
	{
		this.mode = mode;
	}

	/// <summary>
	/// The detector's body moves with the bike, so contacts are judged at the bike's speed.
	/// </summary>
	public void SetVelocity(Vector3 velocity)
	{
		if (body != null && !body.isKinematic)
			body.velocity = velocity;
	}

	void OnCollisionEnter(Collision collision)
	{
		OnHit(collision.gameObject);
	}

	void OnTriggerEnter(Collider other)
	{
		OnHit(other.gameObject);
	}

	void OnHit(GameObject other)
	{
		if (mode == Mode.Disabled || playerBike == null || other == null)
			return;

		bool isEndGate = other.CompareTag("Endgate");
		if (mode == Mode.Pedal && other.layer != trackLayer && !isEndGate)
			return;

		playerBike.OnHitDetected(isEndGate ? "Endgate" : other.tag);
	}
}
