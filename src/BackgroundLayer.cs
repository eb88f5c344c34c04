using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One parallax layer of an environment: the tiles repeated along the track, the curve it follows
/// (anchored at the top, middle or bottom of the track and rising at most maxSlope per column),
/// and its draw order.
/// </summary>
public class BackgroundLayer : MonoBehaviour
{
	public enum Alignment
	{
		Top,
		Middle,
		Bottom,
	}

	public Alignment alignment = Alignment.Middle;
	public float maxSlope = 0.05f;
	public bool isForeground;
	public bool useBreadthFirstSortOrderOnProps;
	public List<BackgroundTile> tiles;
	/// <summary>
	/// Highest point the camera may show of this layer, when it is the environment's limiting
	/// layer.
	/// </summary>
	public Transform topLimit;

	/// <summary>
	/// Opaque renderers all get the opaque order. Transparent ones count up from the transparent
	/// order in hierarchy order, depth first or level by level, within one sort bucket.
	/// </summary>
	public void SetSortOrder(int opaque, int transparent, bool breadthFirst)
	{
		int next = transparent;
		int last = transparent + TrackEnvironment.sortBucketSize - 1;

		foreach (Transform t in breadthFirst ? BreadthFirst(transform) : DepthFirst(transform))
		{
			Renderer renderer = t.GetComponent<Renderer>();

			if (renderer == null)
			{
				continue;
			}

			Material material = renderer.sharedMaterial;
			bool isTransparent = material != null && material.renderQueue >= 3000;

			if (isTransparent)
			{
				renderer.sortingOrder = next;
				next = Mathf.Min(next + 1, last);
			}
			else
			{
				renderer.sortingOrder = opaque;
			}
		}
	}

	static IEnumerable<Transform> DepthFirst(Transform root)
	{
		yield return root;

		for (int i = 0; i < root.childCount; i++)
		{
			foreach (Transform t in DepthFirst(root.GetChild(i)))
			{
				yield return t;
			}
		}
	}

	static IEnumerable<Transform> BreadthFirst(Transform root)
	{
		var queue = new Queue<Transform>();
		queue.Enqueue(root);

		while (queue.Count > 0)
		{
			Transform t = queue.Dequeue();
			yield return t;

			for (int i = 0; i < t.childCount; i++)
			{
				queue.Enqueue(t.GetChild(i));
			}
		}
	}
}
