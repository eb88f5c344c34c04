using UnityEngine;

/// <summary>
/// The race camera: looks at the track from the near side and follows one bike (the player's, or
/// a ghost when a replay is watched), a little ahead of it. Its height follows a smoothed track
/// profile (blurredTrack, one value per height map column) more than the bike, so jumps do not
/// shake the view. Also carries the transform the sound listener follows.
/// </summary>
[RequireComponent(typeof(Camera))]
public class BikeCamera : MonoBehaviour
{
	/// <summary>
	/// Camera position relative to the followed bike: ahead, above, and back from the track.
	/// </summary>
	[SerializeField] Vector3 offset = new Vector3(12f, 6f, -75f);

	/// <summary>
	/// How much of the bike's height above the smoothed track the camera follows (0..1).
	/// </summary>
	[SerializeField] float bikeHeightFollow = 0.4f;

	/// <summary>
	/// How fast the camera catches up with its target, per second.
	/// </summary>
	[SerializeField] float followSharpness = 6f;

	public Transform soundCaptureTransform;

	[System.NonSerialized]
	public float[] blurredTrack;

	public Bike bike { get; private set; }

	public Camera camera
	{
		get { return GetComponent<Camera>(); }
	}

	TrackMesh track;

	public void Setup(TrackMesh track, ParallaxLayer parallax, PlayerBike playerBike)
	{
		this.track = track;
		if (playerBike != null)
			FollowBike(playerBike);
		RestartFromBeginning();
	}

	public void FollowBike(Bike bike)
	{
		this.bike = bike;
	}

	/// <summary>
	/// Puts the camera on its target at once, without easing.
	/// </summary>
	public void RestartFromBeginning()
	{
		if (bike == null)
			return;
		transform.position = GetTargetPosition();
		UpdateSoundCapture();
	}

	public void BikeReset()
	{
		RestartFromBeginning();
	}

	public void UpdateCamera()
	{
		if (bike == null)
			return;

		Vector3 target = GetTargetPosition();
		float t = 1f - Mathf.Exp(-followSharpness * Time.fixedDeltaTime);
		transform.position = Vector3.Lerp(transform.position, target, t);
		UpdateSoundCapture();
	}

	void UpdateSoundCapture()
	{
		if (soundCaptureTransform != null)
			soundCaptureTransform.position = FollowedPosition();
	}

	Vector3 FollowedPosition()
	{
		return bike.hasCrashed ? bike.riderPosition : bike.bikePosition;
	}

	Vector3 GetTargetPosition()
	{
		Vector3 followed = FollowedPosition();
		float x = followed.x + offset.x;
		float y = followed.y;

		float trackY = GetSmoothedTrackHeight(x);
		if (!float.IsNaN(trackY))
			y = Mathf.Lerp(trackY, followed.y, bikeHeightFollow);

		return new Vector3(x, y + offset.y, offset.z);
	}

	float GetSmoothedTrackHeight(float x)
	{
		if (blurredTrack == null || blurredTrack.Length == 0 || track == null || track.scale.x <= 0f)
			return float.NaN;

		float column = x / track.scale.x;
		int i = Mathf.Clamp(Mathf.FloorToInt(column), 0, blurredTrack.Length - 1);
		int j = Mathf.Min(i + 1, blurredTrack.Length - 1);
		return Mathf.Lerp(blurredTrack[i], blurredTrack[j], Mathf.Clamp01(column - i));
	}
}
