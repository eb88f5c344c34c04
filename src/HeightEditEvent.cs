using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Changes heights of single columns of the extended height map. A tool calls Edit for the
/// columns it changes (in world units), ApplyMeshChanges to show them and EndEdit when the drag is
/// over; the first value seen of each column is kept for Undo.
/// </summary>
public class HeightEditEvent : EditEvent
{
	readonly Dictionary<int, int> oldHeights = new Dictionary<int, int>();
	readonly Dictionary<int, int> newHeights = new Dictionary<int, int>();
	bool isOpen;

	public HeightEditEvent(string name) : base(name)
	{
		BeginEdit();
	}

	public override bool isChanged
	{
		get { return isOpen && newHeights.Count > 0; }
	}

	public void Edit(int index, float height)
	{
		TrackMesh tm = trackEditor.trackMesh;
		int[] heights = tm.hmap.heightData;

		if (index < 0 || index >= heights.Length)
		{
			return;
		}

		if (!oldHeights.ContainsKey(index))
		{
			oldHeights[index] = heights[index];
		}

		newHeights[index] = Mathf.RoundToInt(height / tm.scale.y);
	}

	public void ApplyMeshChanges()
	{
		Apply(newHeights);
	}

	public override void Undo()
	{
		Apply(oldHeights);
	}

	public override void Redo()
	{
		Apply(newHeights);
	}

	public override void BeginEdit()
	{
		isOpen = true;
		trackEditor.level.BeginEdit();
	}

	public override void EndEdit()
	{
		isOpen = false;
		trackEditor.level.EndEdit();
	}

	void Apply(Dictionary<int, int> values)
	{
		if (values.Count == 0)
		{
			return;
		}

		TrackMesh tm = trackEditor.trackMesh;
		Level level = trackEditor.level;
		int[] h = (int[])tm.hmap.heightData.Clone();

		foreach (KeyValuePair<int, int> pair in values)
		{
			if (pair.Key < h.Length)
			{
				h[pair.Key] = pair.Value;
			}
		}

		tm.SetHeights(h);
		tm.BuildTrackVertices(false);
		level.CreateFinishLine(level.environmentInfo);
	}
}
