using UnityEngine;

/// <summary>
/// The start ramp with its gate. Its heights are added to the track just before startExtent, the
/// bike starts on it with the front wheel at frontWheel, and the gate holds the bike until the
/// race starts.
/// </summary>
public class TrackRamp : MonoBehaviour
{
	/// <summary>
	/// Heights added on top of the track, ending at startExtent (raw height map units). The
	/// default is a flat start; an environment's ramp shapes it.
	/// </summary>
	public int[] heightData = new int[16];
	public int firstTrackHeightIndex;
	public float trackInfoLabelXOffset = 4f;
	/// <summary>
	/// Direction from the front wheel to the rear wheel of a bike standing on the ramp.
	/// </summary>
	public Vector3 frontToRearWheelDirection = Vector3.left;
	/// <summary>
	/// Where the front wheel touches the ramp at the start, relative to the ramp.
	/// </summary>
	public Vector3 frontWheel = new Vector3(-1f, 0f, 0f);
	public GameObject gate;

	public bool isGateOpen { get; private set; }

	/// <summary>
	/// Places the ramp at the start of the track; its front end meets the track at startExtent.
	/// </summary>
	public void Init(TrackMesh track)
	{
		firstTrackHeightIndex = track.startExtent - heightData.Length + 1;
		transform.localPosition = new Vector3(track.GetWorldX(track.startExtent), track.GetHeight(track.startExtent), 0);
		CloseGate();
	}

	/// <summary>
	/// Closes the gate right in front of the bike's front wheel, so the bike waits against it
	/// until OpenGate.
	/// </summary>
	public void SetupConstraints(PlayerBike bike, Level level)
	{
		if (gate != null && bike != null)
		{
			Vector2 frontWheelPosition = level.GetBikeFrontWheelStartPosition(bike);
			float radius = (float)bike.frontWheelRadius;
			gate.transform.position = new Vector3(frontWheelPosition.x + radius, frontWheelPosition.y + radius, gate.transform.position.z);
		}

		CloseGate();
	}

	public void OpenGate()
	{
		isGateOpen = true;

		if (gate != null)
		{
			gate.SetActive(false);
		}
	}

	public void CloseGate()
	{
		isGateOpen = false;

		if (gate != null)
		{
			gate.SetActive(true);
		}
	}
}
