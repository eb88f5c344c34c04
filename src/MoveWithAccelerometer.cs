using UnityEngine;

/// <summary>
/// Move with accelerometer.
/// Move transform from menu object based on device physical orientation.
/// </summary>
public class MoveWithAccelerometer : MonoBehaviour {

	private Vector3 originalLocalPosition;

	// Use this for initialization
	void Start () {
		originalLocalPosition = transform.localPosition;
	}
	
	// Update is called once per frame
	void Update () {
		Vector3 acc = Input.acceleration;
		// Offsets opposite to the tilt at ten units per g. An acceleration x of 0.2 moves x by -2;
		// z is dropped.
		acc *= -10.0f;

		acc.z = 0;
		
		transform.localPosition = originalLocalPosition + acc;
	}
}
