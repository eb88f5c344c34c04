using System;
using System.Collections.Generic;
using TrackItems;
using UnityEngine;

/// <summary>
/// Places items on the track: Ctrl-click places the chosen kind, drag moves an item, right click
/// deletes it and X deletes them all.
/// </summary>
public class ItemTool : EditTool
{
	const float pickRadius = 2f;

	readonly List<int> itemTypes = new List<int>();
	int currentType = -1;
	TrackItem draggedItem;
	Vector3 dragOffset;

	public ItemTool(TrackEditor editor) : base(editor)
	{
		for (int i = 0; i < TrackItemList.count; i++)
		{
			if (TrackItemList.GetType(i).IsSubclassOf(typeof(PlaceableItem)))
			{
				itemTypes.Add(i);
			}
		}

		if (itemTypes.Count > 0)
		{
			currentType = itemTypes[0];
		}
	}

	/// <summary>
	/// Number of placeable kinds in the palette.
	/// </summary>
	public int count
	{
		get { return itemTypes.Count; }
	}

	/// <summary>
	/// index is a position in the palette, not a TrackItemList index.
	/// </summary>
	public Type GetItemType(int index)
	{
		return TrackItemList.GetType(itemTypes[index]);
	}

	public void SelectItem(int index)
	{
		if (index < 0 || index >= itemTypes.Count)
		{
			Debug.LogError("Index out of range");
			return;
		}

		currentType = itemTypes[index];
	}

	float itemZ
	{
		get { return -trackMesh.driveAreaWidth / 2; }
	}

	/// <summary>
	/// Items keep x relative to the first lap's start; Level.AddNewItem adds it back.
	/// </summary>
	float startX
	{
		get { return trackMesh.startExtent * trackMesh.scale.x; }
	}

	protected override void OnMouseDown(Vector3 point, bool isSelecting, bool hitMenu)
	{
		draggedItem = null;

		if (hitMenu)
		{
			return;
		}

		if (TrackEditor.isPressingControl)
		{
			if (currentType >= 0)
			{
				var item = (PlaceableItem)TrackItemList.InstantiateTrackItemFromType(currentType);
				item.trackSpacePosition = new Vector3(point.x - startX, point.y, 0);
				level.AddNewItem(item, itemZ);
			}
			return;
		}

		draggedItem = FindItemAt(point);
		if (draggedItem != null)
		{
			dragOffset = level.itemGameObjects[draggedItem].transform.position - point;
		}
	}

	protected override void OnToolUpdate(Vector3 point, bool isSelecting, bool hitMenu)
	{
		if (draggedItem != null && Input.GetMouseButton(0))
		{
			GameObject go = level.itemGameObjects[draggedItem];
			Vector3 position = point + dragOffset;
			position.z = go.transform.position.z;
			go.transform.position = position;
			((PlaceableItem)draggedItem).trackSpacePosition = new Vector3(position.x - startX, position.y, 0);
		}

		if (hitMenu)
		{
			return;
		}

		if (Input.GetMouseButtonDown(1))
		{
			TrackItem item = FindItemAt(point);
			if (item != null)
			{
				level.RemoveItem(item);
			}
		}

		if (Input.GetKeyUp(KeyCode.X) && !TrackEditor.isPressingControl)
		{
			foreach (TrackItem item in new List<TrackItem>(level.itemGameObjects.Keys))
			{
				level.RemoveItem(item);
			}
		}
	}

	protected override void OnMouseUp(Vector3 point, bool isSelecting, bool hitMenu)
	{
		draggedItem = null;
	}

	/// <summary>
	/// The placed item nearest to the point within pickRadius, compared in x and y.
	/// </summary>
	TrackItem FindItemAt(Vector3 point)
	{
		TrackItem nearest = null;
		float nearestDistance = pickRadius;

		foreach (KeyValuePair<TrackItem, GameObject> pair in level.itemGameObjects)
		{
			if (pair.Value == null)
			{
				continue;
			}

			float distance = Vector2.Distance(pair.Value.transform.position, point);
			if (distance < nearestDistance)
			{
				nearest = pair.Key;
				nearestDistance = distance;
			}
		}

		return nearest;
	}
}
