using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A track as stored in a file: the height profile of one lap, its scale, the lap count, the
/// background seed and the items placed on it.
/// </summary>
public class TrackData
{
	/// <summary>
	/// One placed item or trigger. type is the TrackItemList index; a placeable item keeps its
	/// position relative to the track start, a trigger its column range relative to startExtent.
	/// </summary>
	public struct Item
	{
		public int type;
		public Vector2 position;
		public int index;
		public int length;
	}

	public int[] heights;
	public Vector2 scale;
	public int laps;
	public int seed;
	public List<Item> items = new List<Item>();
}
