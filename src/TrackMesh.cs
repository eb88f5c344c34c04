using UnityEngine;

/// <summary>
/// The visible track: a drive surface and a front face built from the height map, lit with the
/// environment's TrackLight colours. Editable tracks keep their mesh unbatched and rebuild it
/// whenever the editor changes the heights.
/// </summary>
public class TrackMesh : Track
{
	/// <summary>
	/// World units covered by one repeat of the surface texture.
	/// </summary>
	const float textureRepeat = 8f;

	/// <summary>
	/// How far the front face reaches below the lowest point of the track.
	/// </summary>
	const float frontFaceDepth = 20f;

	TrackLight trackLight;
	bool isEditableTrack;
	Mesh mesh;

	public void LoadFile(MutableDictionary environmentInfo, TrackData data, int laps, bool loadingFromEditor, bool isEditableTrack, TrackLight light)
	{
		this.isEditableTrack = isEditableTrack;

		LoadHeightmap(data, laps, isEditableTrack);
		SetEditorEnvironment(environmentInfo, light);
	}

	/// <summary>
	/// Applies the environment's material and lighting and rebuilds the mesh with them.
	/// </summary>
	public void SetEditorEnvironment(MutableDictionary environmentInfo, TrackLight light)
	{
		trackLight = light;

		MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
		if (meshRenderer == null)
		{
			meshRenderer = gameObject.AddComponent<MeshRenderer>();
		}

		string materialPath = environmentInfo["trackMaterial"].WithDefault("Materials/Track");
		Material material = GameResources.LoadMaterial(materialPath);
		if (material != null)
		{
			meshRenderer.sharedMaterial = material;
		}

		BuildTrackVertices(true);
	}

	/// <summary>
	/// Takes a whole extended height map (start extent, laps, end extent) as the editor computes
	/// it. The first lap becomes the track data, and the map is extended again from it, so the
	/// start and end extents always follow the profile the way a saved track will.
	/// </summary>
	public void SetHeights(int[] heights)
	{
		int length = Mathf.Max(2, (heights.Length - startExtent - endExtent) / numLaps);
		int[] lap = new int[length];

		for (int i = 0; i < length; i++)
		{
			lap[i] = heights[Mathf.Clamp(startExtent + i, 0, heights.Length - 1)];
		}

		data.heights = lap;
		LoadHeightmap(data, numLaps, isEditableTrack);
	}

	/// <summary>
	/// Rebuilds the mesh from the current height map. The editor skips the normals while it edits,
	/// as the track is lit by its vertex colours.
	/// </summary>
	public void BuildTrackVertices(bool calculateNormals)
	{
		MeshFilter meshFilter = GetComponent<MeshFilter>();
		if (meshFilter == null)
		{
			meshFilter = gameObject.AddComponent<MeshFilter>();
		}

		if (mesh == null)
		{
			mesh = new Mesh();
			mesh.name = "Track";
		}

		int count = hmap.xsize;
		float bottom = FindLowestY() - frontFaceDepth;
		float width = driveAreaWidth;

		// Per sample: far and near edge of the surface, then top and bottom of the front face.
		var vertices = new Vector3[count * 4];
		var uvs = new Vector2[count * 4];
		var colors = new Color32[count * 4];
		var triangles = new int[(count - 1) * 12];

		for (int i = 0; i < count; i++)
		{
			float x = GetWorldX(i);
			float y = GetHeight(i);
			float u = x / textureRepeat;
			Color32 color = GetLightColorAt(x);
			int v = i * 4;

			vertices[v] = new Vector3(x, y, 0);
			vertices[v + 1] = new Vector3(x, y, -width);
			vertices[v + 2] = new Vector3(x, y, -width);
			vertices[v + 3] = new Vector3(x, bottom, -width);

			uvs[v] = new Vector2(u, 1);
			uvs[v + 1] = new Vector2(u, 0);
			uvs[v + 2] = new Vector2(u, 0);
			uvs[v + 3] = new Vector2(u, -(y - bottom) / textureRepeat);

			colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = color;

			if (i < count - 1)
			{
				int t = i * 12;
				int n = v + 4;

				// Surface, facing up.
				triangles[t] = v + 1;
				triangles[t + 1] = v;
				triangles[t + 2] = n;
				triangles[t + 3] = v + 1;
				triangles[t + 4] = n;
				triangles[t + 5] = n + 1;

				// Front face, facing the camera.
				triangles[t + 6] = v + 3;
				triangles[t + 7] = v + 2;
				triangles[t + 8] = n + 2;
				triangles[t + 9] = v + 3;
				triangles[t + 10] = n + 2;
				triangles[t + 11] = n + 3;
			}
		}

		mesh.Clear();
		mesh.vertices = vertices;
		mesh.uv = uvs;
		mesh.colors32 = colors;
		mesh.triangles = triangles;
		if (calculateNormals)
		{
			mesh.RecalculateNormals();
		}
		mesh.RecalculateBounds();

		meshFilter.sharedMesh = mesh;
	}

	public float GetWorldX(int index)
	{
		return index * scale.x;
	}

	public float GetHeight(int index)
	{
		return GetHeightAt(index);
	}

	/// <summary>
	/// The height map column nearest to the point, or null outside the map.
	/// </summary>
	public int? PosToHeightMapIndex(Vector3 point)
	{
		int index = Mathf.RoundToInt(point.x / scale.x);

		if (index < 0 || index >= hmap.xsize)
		{
			return null;
		}

		return index;
	}

	/// <summary>
	/// World bounds of the drive surface.
	/// </summary>
	public Bounds bounds
	{
		get
		{
			float min, max;
			hmap.FindExtremeY(out min, out max);

			var bounds = new Bounds();
			bounds.SetMinMax(
				transform.position + new Vector3(0, min * scale.y, -driveAreaWidth),
				transform.position + new Vector3(actualLength, max * scale.y, 0));
			return bounds;
		}
	}

	/// <summary>
	/// The light colour of the track at x, blended along the track from the environment's
	/// TrackLight.
	/// </summary>
	public Color32 GetLightColorAt(float x)
	{
		if (trackLight == null)
		{
			return Color.white;
		}

		return trackLight.GetColorAt(actualLength > 0 ? x / actualLength : 0);
	}
}
