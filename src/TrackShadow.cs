using UnityEngine;

/// <summary>
/// Blob shadow of a wheel on the track: it lies on the track surface under followTarget, tilted
/// with the slope, and shrinks and fades as the wheel rises.
/// </summary>
public class TrackShadow : MonoBehaviour
{
	public Transform followTarget;
	public float maxHeight = 6f;
	public float lift = 0.05f;

	Vector3 baseScale;
	Bike bike;

	void Awake()
	{
		baseScale = transform.localScale;
	}

	void LateUpdate()
	{
		if (followTarget == null)
		{
			return;
		}

		if (bike == null)
		{
			bike = GetComponentInParent<Bike>();
		}

		Track track = bike != null ? bike.track : null;
		if (track == null || track.hmap == null)
		{
			return;
		}

		Vector3 target = followTarget.position;
		float ground = track.GetInterpolatedHeightAt(target.x);
		Vector2 normal = track.GetPlaneAt(target.x).normal;

		transform.position = new Vector3(target.x, ground + lift, target.z);
		transform.rotation = Quaternion.FromToRotation(Vector3.up, new Vector3(normal.x, normal.y, 0));

		float t = 1f - Mathf.Clamp01((target.y - ground) / maxHeight);
		transform.localScale = baseScale * t;
	}
}
