/*
 * Subdivides a mesh in place, one pass per level: each pass copies the mesh's current arrays, adds
 * each edge's midpoint vertex at most once through a per-pass cache, then writes the arrays back,
 * so the next pass works on the finer mesh.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MeshExtensions
{
	/// <summary>
	/// Splits every triangle into four at its edge midpoints, levels times, so the mesh can be
	/// bent (e.g. text laid along the track). Edges shared by two triangles share their midpoint;
	/// normals, uvs and colours are interpolated with the positions.
	/// </summary>
	public static void Tessellate(this Mesh mesh, int levels)
	{
		for (int level = 0; level < levels; level++)
		{
			List<Vector3> vertices = new List<Vector3>(mesh.vertices);
			int count = vertices.Count;

			Vector3[] normalArray = mesh.normals;
			Vector2[] uvArray = mesh.uv;
			Vector2[] uv2Array = mesh.uv2;
			Color[] colorArray = mesh.colors;
			// An attribute is carried only when it has one entry per vertex; otherwise it stays
			// null, is never extended and is not written back.
			List<Vector3> normals = normalArray.Length == count ? new List<Vector3>(normalArray) : null;
			List<Vector2> uvs = uvArray.Length == count ? new List<Vector2>(uvArray) : null;
			List<Vector2> uvs2 = uv2Array.Length == count ? new List<Vector2>(uv2Array) : null;
			List<Color> colors = colorArray.Length == count ? new List<Color>(colorArray) : null;

			int[] triangles = mesh.triangles;
			List<int> newTriangles = new List<int>(triangles.Length * 4);
			Dictionary<long, int> midpoints = new Dictionary<long, int>();

			System.Func<int, int, int> midpoint = (a, b) =>
			{
				// Ordering the two indices gives edge (7,3) and (3,7) the same key, 3<<32|7, so
				// the neighbouring triangle reuses the vertex; the uint cast stops b from
				// sign-extending into the high half.
				long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
				int index;
				if (midpoints.TryGetValue(key, out index))
					return index;

				index = vertices.Count;
				vertices.Add((vertices[a] + vertices[b]) * 0.5f);
				if (normals != null)
					normals.Add((normals[a] + normals[b]).normalized);
				if (uvs != null)
					uvs.Add((uvs[a] + uvs[b]) * 0.5f);
				if (uvs2 != null)
					uvs2.Add((uvs2[a] + uvs2[b]) * 0.5f);
				if (colors != null)
					colors.Add(Color.Lerp(colors[a], colors[b], 0.5f));
				midpoints[key] = index;
				return index;
			};

			// Trailing indices that do not form a whole triangle are dropped.
			for (int i = 0; i + 2 < triangles.Length; i += 3)
			{
				int v0 = triangles[i];
				int v1 = triangles[i + 1];
				int v2 = triangles[i + 2];
				int m01 = midpoint(v0, v1);
				int m12 = midpoint(v1, v2);
				int m20 = midpoint(v2, v0);

				newTriangles.AddRange(new int[] { v0, m01, m20 });
				newTriangles.AddRange(new int[] { m01, v1, m12 });
				newTriangles.AddRange(new int[] { m20, m12, v2 });
				// All four children keep the parent's winding order.
				newTriangles.AddRange(new int[] { m01, m12, m20 });
			}

			// Vertices are assigned before triangles, so the new indices never point past the
			// vertex array.
			mesh.vertices = vertices.ToArray();
			if (normals != null)
				mesh.normals = normals.ToArray();
			if (uvs != null)
				mesh.uv = uvs.ToArray();
			if (uvs2 != null)
				mesh.uv2 = uvs2.ToArray();
			if (colors != null)
				mesh.colors = colors.ToArray();
			mesh.triangles = newTriangles.ToArray();
		}
	}
}
