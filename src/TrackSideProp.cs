using UnityEngine;

/// <summary>
/// Template of a roadside prop with the rules Level.CreateProps places it by: how often it is
/// picked, in batches of how many, how far apart, on which side, and on how rough ground.
/// Distances are in world units, angles in degrees.
/// </summary>
public class TrackSideProp : MonoBehaviour
{
	public GameObject[] versionTemplates;
	public bool randomizeTemplate = true;
	public bool useSameTemplateOnBothSides;
	public bool placeOnOneSideOnly;

	public float probability = 1f;
	public float nearSideProbability = 0.5f;
	public float farSideProbability = 0.5f;

	public int minInARow = 1;
	public int maxInARow = 3;
	public float minSpacing = 0.5f;
	public float maxSpacing = 2f;
	/// <summary>
	/// Gap before a batch, in mesh widths.
	/// </summary>
	public float minBatchSpace = 1f;
	public float maxBatchSpace = 3f;
	public float meshXWidth = 4f;
	/// <summary>
	/// Chance that a prop left alone at the end of a batch is kept.
	/// </summary>
	public float lonelyPropFactor = 0.5f;

	public float topologicalTolerance = 0.1f;
	public float maxHeightDiff = 0.5f;
	public float yPositionOffset;
	public float zPositionOffset = 1f;
	public float maxZPositionOffset = 3f;
	public float maxYRotationDegrees = 20f;
	public float maxZRotationDegrees = 15f;
}
