/*
 * Extension helpers for Unity objects and their child hierarchies. The AddChild overloads only
 * turn GameObjects into transforms and end in the Transform pair form, so reparenting behaviour
 * lives in one place; SetLayer walks down the hierarchy while GetPathInHierarchy walks up it.
 */
using UnityEngine;

public static class GameObjectTools
{
	public static void AddChild(this GameObject parent, GameObject child)
	{
		AddChild(parent.transform, child.transform);
	}

	public static void AddChild(this GameObject parent, Transform child)
	{
		AddChild(parent.transform, child);
	}

	public static void AddChild(this Transform parent, GameObject child)
	{
		AddChild(parent, child.transform);
	}

	public static void AddChild(this Transform parent, Transform child)
	{
		// Passing false keeps the child's local position, rotation and scale values, so it lands
		// relative to its new parent.
		child.SetParent(parent, false);
	}

	public static T Instantiate<T>(this GameObject prefab) where T : Component
	{
		GameObject newObj = GameObject.Instantiate(prefab);
		T component = newObj.GetComponent<T>();

		return component;
	}

	public static void DestroyAllChildrenImmediate(Transform parent)
	{
		// DestroyImmediate detaches the child at once, so childCount drops on each pass and the
		// loop ends with no children left.
		while (parent.childCount > 0)
		{
			Transform child = parent.GetChild(parent.childCount - 1);
			Object.DestroyImmediate(child.gameObject);
		}
	}

	public static void SetLayer(this GameObject gameObject, int layer)
	{
		gameObject.layer = layer;

		int numChildren = gameObject.transform.childCount;

		for (int i = 0; i < numChildren; i++)
		{
			SetLayer(gameObject.transform.GetChild(i).gameObject, layer);
		}
	}

	public static bool IsInLayerMask(this GameObject go, LayerMask mask)
	{
		// For example, layer 3 tests bit 8 of the mask.
		return (mask.value & (1 << go.layer)) > 0;
	}

	public static void FlipLocalX(this Transform transform)
	{
		Vector3 pos = transform.localPosition;
		pos.x = -pos.x;
		transform.localPosition = pos;
	}

	public static string GetPathInHierarchy(this GameObject gameObject)
	{
		string path = gameObject.name;

		for (Transform parent = gameObject.transform.parent; parent != null; parent = parent.parent)
		{
			path = parent.gameObject.name + "->" + path;
		}

		return path;
	}
}
