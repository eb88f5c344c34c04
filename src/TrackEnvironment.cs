/*
 * Gives background layers render sort orders in buckets of 100. Opaque orders fall as the layer
 * index rises, transparent orders sit above every opaque bucket and rise with the index, and
 * foreground layers get a fixed opaque order.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrackEnvironment : MonoBehaviour
{
	public const int sortBucketSize = 100;
	public const int opaqueForegroundSortOrder = -100;
	public const int trackSortOrder = 0;
	public const int opaqueBackgroundSortOrder = 100;

	public List<BackgroundLayer> layers;

	[SerializeField]
	private BackgroundLayer m_limitingLayer;
	public BackgroundLayer limitingLayer
	{
		get
		{
			return this.m_limitingLayer;
		}
	}

	[ContextMenu("Set Sort Order")]
	public void SetSortOrder()
	{
		for (int layerIndex = 0; layerIndex < this.layers.Count; layerIndex++)
		{
			int opaque = GetOpaque(layerIndex);
			int transparent = GetTransparent(layerIndex);

			if (this.layers[layerIndex].isForeground)
			{
				opaque = opaqueForegroundSortOrder;
			}

			this.layers[layerIndex].SetSortOrder(opaque, transparent, this.layers[layerIndex].useBreadthFirstSortOrderOnProps);
		}
	}

	public int GetOpaque(int layer)
	{
		// With 3 layers, indices 0, 1 and 2 get opaque orders 300, 200 and 100 and transparent
		// orders 400, 500 and 600.
		return sortBucketSize + (this.layers.Count - 1 - layer) * sortBucketSize;
	}

	public int GetTransparent(int layer)
	{
		int begin = sortBucketSize + (this.layers.Count * sortBucketSize);
		return begin + layer * sortBucketSize;
	}
}
