using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A row of fence panels along one edge of the track, drawn from a sprite of the environment's
/// atlas. The row is cut into chunks so that only the chunks in the camera view are shown.
/// </summary>
public class Fence : MonoBehaviour
{
	public enum Type
	{
		Near,
		Far,
	}

	const float panelWidth = 4f;
	const float panelHeight = 1.5f;
	const int panelsPerChunk = 25;

	readonly List<GameObject> chunks = new List<GameObject>();
	readonly List<Vector2> chunkRanges = new List<Vector2>();

	/// <summary>
	/// Panel heights vary through UnityEngine.Random, which the caller seeds.
	/// </summary>
	public void BuildFence(Type type, UIAtlas atlas, MutableDictionary environmentInfo, Track track, float z)
	{
		string key = type == Type.Near ? "fenceNearSprite" : "fenceFarSprite";
		string spriteName = environmentInfo[key].WithDefault(type == Type.Near ? "fence_near" : "fence_far");
		Rect uv = GetSpriteUV(atlas, spriteName);
		Material material = atlas != null ? atlas.spriteMaterial : null;

		float start = track.startLapPosition.x;
		float end = track.finishLinePosition;
		int panels = Mathf.Max(0, Mathf.FloorToInt((end - start) / panelWidth));

		for (int first = 0; first < panels; first += panelsPerChunk)
		{
			int count = Mathf.Min(panelsPerChunk, panels - first);
			var vertices = new Vector3[count * 4];
			var uvs = new Vector2[count * 4];
			var triangles = new int[count * 6];

			for (int p = 0; p < count; p++)
			{
				float x0 = start + (first + p) * panelWidth;
				float x1 = x0 + panelWidth;
				float height = panelHeight * Random.Range(0.9f, 1.1f);
				float y0 = track.GetInterpolatedHeightAt(x0);
				float y1 = track.GetInterpolatedHeightAt(x1);
				int v = p * 4;

				vertices[v] = new Vector3(x0, y0, z);
				vertices[v + 1] = new Vector3(x0, y0 + height, z);
				vertices[v + 2] = new Vector3(x1, y1 + height, z);
				vertices[v + 3] = new Vector3(x1, y1, z);

				uvs[v] = new Vector2(uv.xMin, uv.yMin);
				uvs[v + 1] = new Vector2(uv.xMin, uv.yMax);
				uvs[v + 2] = new Vector2(uv.xMax, uv.yMax);
				uvs[v + 3] = new Vector2(uv.xMax, uv.yMin);

				int t = p * 6;
				triangles[t] = v;
				triangles[t + 1] = v + 1;
				triangles[t + 2] = v + 2;
				triangles[t + 3] = v;
				triangles[t + 4] = v + 2;
				triangles[t + 5] = v + 3;
			}

			var mesh = new Mesh();
			mesh.vertices = vertices;
			mesh.uv = uvs;
			mesh.triangles = triangles;
			mesh.RecalculateBounds();

			var chunk = new GameObject(name + " " + chunks.Count);
			chunk.transform.SetParent(transform, false);
			chunk.AddComponent<MeshFilter>().sharedMesh = mesh;
			chunk.AddComponent<MeshRenderer>().sharedMaterial = material;

			chunks.Add(chunk);
			chunkRanges.Add(new Vector2(start + first * panelWidth, start + (first + count) * panelWidth));
		}
	}

	/// <summary>
	/// Shows the chunks that overlap the camera's view of the track.
	/// </summary>
	public void SetCameraViewSize(Camera camera)
	{
		Vector3 position = camera.transform.position;
		float halfWidth = camera.GetViewSizeAtDistance(Mathf.Abs(position.z)).x * 0.5f;

		for (int i = 0; i < chunks.Count; i++)
		{
			bool visible = chunkRanges[i].y >= position.x - halfWidth && chunkRanges[i].x <= position.x + halfWidth;
			if (chunks[i].activeSelf != visible)
			{
				chunks[i].SetActive(visible);
			}
		}
	}

	static Rect GetSpriteUV(UIAtlas atlas, string spriteName)
	{
		UISpriteData sprite = atlas != null ? atlas.GetSprite(spriteName) : null;
		Texture texture = atlas != null ? atlas.texture : null;

		if (sprite == null || texture == null || texture.width == 0 || texture.height == 0)
		{
			return new Rect(0, 0, 1, 1);
		}

		// Atlas sprite rectangles count from the top left in pixels; UVs from the bottom left.
		return new Rect(
			(float)sprite.x / texture.width,
			1f - (float)(sprite.y + sprite.height) / texture.height,
			(float)sprite.width / texture.width,
			(float)sprite.height / texture.height);
	}
}
