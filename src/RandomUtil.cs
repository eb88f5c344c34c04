using System.Collections.Generic;
using UnityEngine;

public static class RandomUtil
{
	/// <summary>
	/// A random element of the list, or the default value for an empty or null list.
	/// </summary>
	public static T Element<T>(IList<T> list)
	{
		if (list == null || list.Count == 0)
		{
			return default(T);
		}
		return list[Random.Range(0, list.Count)];
	}

	/// <summary>
	/// -1 or 1 with equal chance.
	/// </summary>
	public static float sign
	{
		get { return Random.value < 0.5f ? -1f : 1f; }
	}
}
