using System;
using TrackItems;

/// <summary>
/// Registry of the item kinds a track file can hold: the index is the type id stored in
/// TrackData.Item, so entries are only ever appended. Triggers come first, in the order of the
/// editor's trigger palette (the trigger tool starts on index 0).
/// </summary>
public static class TrackItemList
{
	static readonly Type[] types = new Type[]
	{
		typeof(SupermanTrigger),
		typeof(TutorialTriggerUp),
		typeof(TutorialTriggerDown),
		typeof(TutorialTriggerDownWhoopsEnd),
		typeof(TutorialTriggerForward),
		typeof(TutorialTriggerDownLanding),
		typeof(TutorialTriggerBackflip),
		typeof(CollectableItem),
	};

	public static int count { get { return types.Length; } }

	public static Type GetType(int index)
	{
		return types[index];
	}

	/// <summary>
	/// -1 for a type that is not registered.
	/// </summary>
	public static int GetIndex(Type type)
	{
		return Array.IndexOf(types, type);
	}

	/// <summary>
	/// False for ids written by a newer version, which are skipped when loading.
	/// </summary>
	public static bool HasType(int index)
	{
		return index >= 0 && index < types.Length;
	}

	public static TrackItem InstantiateTrackItemFromType(int index)
	{
		return InstantiateTrackItemFromType(types[index]);
	}

	public static TrackItem InstantiateTrackItemFromType(Type type)
	{
		return (TrackItem)Activator.CreateInstance(type);
	}

	public static TriggerItem InstantiateItem(int type, int index, int length)
	{
		return InstantiateItem(types[type], index, length);
	}

	public static TriggerItem InstantiateItem(Type type, int index, int length)
	{
		var item = (TriggerItem)InstantiateTrackItemFromType(type);
		item.index = index;
		item.length = length;
		return item;
	}
}
