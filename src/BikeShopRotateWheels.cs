/*
 * Spins both wheels about the negative z axis in proportion to how far this object moved along x
 * since the last frame.
 */
using UnityEngine;

public class BikeShopRotateWheels : MonoBehaviour
{
	public GameObject frontWheel;
	public GameObject rearWheel;
	
	float oldPosition;
	public float wheelDiameterBias = 0.16f;
	
	void Update()
	{
		// oldPosition starts at 0, so the first frame counts the whole x position as movement.
		float diff = transform.position.x - oldPosition;
		oldPosition = transform.position.x;
		// Distance over circumference times 360: moving 0.5 units with the 0.16 default gives 0.5
		// / (0.16π) × 360 ≈ 358 degrees.
		float degrees = 360.0f * diff / (wheelDiameterBias * Mathf.PI);
		rearWheel.transform.Rotate(Vector3.back * degrees);
		frontWheel.transform.Rotate(Vector3.back * degrees);
	}
}
