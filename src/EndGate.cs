using Drasania.BMX;
using UnityEngine;

/// <summary>
/// The arch over the finish line. Its crossbar is a collision box for the physics bike: a rider
/// who jumps into it crashes (tag "Endgate"), which still counts as a finish when the line was
/// crossed first.
/// </summary>
public class EndGate : MonoBehaviour
{
	/// <summary>
	/// Width of the gate along the track, starting at the finish line.
	/// </summary>
	public float width = 4f;

	/// <summary>
	/// Height of the crossbar's underside above the track, and its thickness.
	/// </summary>
	[SerializeField] float clearance = 14f;
	[SerializeField] float barThickness = 2f;

	BmxBike bike;
	bool isHit;

	public void AddCollisionBox(BmxBike bike)
	{
		RemoveCollisionBox();
		this.bike = bike;
		bike.extraConstraint += Collide;
	}

	void RemoveCollisionBox()
	{
		if (bike != null)
			bike.extraConstraint -= Collide;
		bike = null;
		isHit = false;
	}

	void Collide(BmxBike physicsBike)
	{
		if (isHit)
			return;

		Vector3 gate = transform.position;
		Vector2 shoulder = physicsBike.rider.shoulder.position;
		float bottom = gate.y + clearance;
		if (shoulder.x >= gate.x && shoulder.x <= gate.x + width && shoulder.y >= bottom && shoulder.y <= bottom + barThickness)
			isHit = true;
	}

	void FixedUpdate()
	{
		if (!isHit)
			return;

		isHit = false;
		GameSystem gameSystem = MonoSingleton<GameSystem>.weakInstance;
		if (gameSystem != null && gameSystem.playerBike != null)
			gameSystem.playerBike.OnHitDetected("Endgate");
	}

	void OnDestroy()
	{
		RemoveCollisionBox();
	}
}
