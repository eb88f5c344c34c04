/*
 * Builds a vertical strip mesh along the track at z = -driveAreaWidth, with a top and a bottom
 * vertex for each height map column. BuildSkirtFollowingTrack stores the track, depth and color,
 * sets the material and builds. SetCameraViewSize only works after that call, and it rebuilds only
 * when the view's bottom edge drops.
 */
using UnityEngine;

/// <summary>
/// The skirt under the near edge of an editable track: a face from the track edge down to depth
/// below it, deepened to the bottom of the camera view whenever the view reaches lower.
/// </summary>
public class TrackSideMesh : MonoBehaviour
{
	TrackMesh track;
	float depth;
	Color color;
	/// <summary>
	/// MaxValue makes the bottom edge plain y - depth until a camera view is set.
	/// </summary>
	float viewBottom = float.MaxValue;
	Mesh mesh;

	public void BuildSkirtFollowingTrack(MutableDictionary environmentInfo, TrackMesh track, float depth, Color color)
	{
		this.track = track;
		this.depth = depth;
		this.color = color;

		MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
		if (meshRenderer == null)
		{
			meshRenderer = gameObject.AddComponent<MeshRenderer>();
		}

		Material material = GameResources.LoadMaterial(environmentInfo["skirtMaterial"].WithDefault("Materials/Unlit"));
		if (material != null)
		{
			meshRenderer.sharedMaterial = material;
		}

		Build();
	}

	public void SetCameraViewSize(Camera camera)
	{
		if (track == null)
		{
			return;
		}

		// Distance from the camera to the skirt plane: camera z -20 with width 3 gives 17.
		float distance = Mathf.Abs(camera.transform.position.z + track.driveAreaWidth);
		float bottom = camera.transform.position.y - camera.GetViewSizeAtDistance(distance).y * 0.5f - 1f;

		// Only a lower view rebuilds the mesh.
		if (bottom < viewBottom)
		{
			viewBottom = bottom;
			Build();
		}
	}

	void Build()
	{
		MeshFilter meshFilter = GetComponent<MeshFilter>();
		if (meshFilter == null)
		{
			meshFilter = gameObject.AddComponent<MeshFilter>();
		}

		if (mesh == null)
		{
			mesh = new Mesh();
			mesh.name = "Track Skirt";
		}

		int count = track.hmap.xsize;
		float z = -track.driveAreaWidth;
		var vertices = new Vector3[count * 2];
		var colors = new Color[count * 2];
		var triangles = new int[(count - 1) * 6];

		for (int i = 0; i < count; i++)
		{
			float x = track.GetWorldX(i);
			float y = track.GetHeight(i);
			vertices[i * 2] = new Vector3(x, y, z);
			// Example: y 2, depth 5 and viewBottom -10 give a bottom at -10.
			vertices[i * 2 + 1] = new Vector3(x, Mathf.Min(y - depth, viewBottom), z);
			colors[i * 2] = colors[i * 2 + 1] = color;

			if (i < count - 1)
			{
				// Columns i and i+1 form a quad of two triangles; even vertices are the top edge,
				// odd ones the bottom.
				int t = i * 6;
				int v = i * 2;
				triangles[t] = v + 1;
				triangles[t + 1] = v;
				triangles[t + 2] = v + 2;
				triangles[t + 3] = v + 1;
				triangles[t + 4] = v + 2;
				triangles[t + 5] = v + 3;
			}
		}

		// Clear comes first, so old triangles never point past a shorter new vertex array.
		mesh.Clear();
		mesh.vertices = vertices;
		mesh.colors = colors;
		mesh.triangles = triangles;
		mesh.RecalculateBounds();
		meshFilter.sharedMesh = mesh;
	}
}
