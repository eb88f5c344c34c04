using UnityEngine;

/// <summary>
/// A stair or street piece of a generated background row; its right end is leftToRightYOffset
/// higher than its left end (in local units), and the next piece continues from there.
/// </summary>
public class BackgroundStairPiece : MonoBehaviour
{
	public float leftToRightYOffset;
	public MeshFilter meshFilter;
}
