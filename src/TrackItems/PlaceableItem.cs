using UnityEngine;

namespace TrackItems
{
	/// <summary>
	/// An item instantiated from its prefab at a position relative to the track start; the lap
	/// copies and the z lane are added by Level.AddNewItem.
	/// </summary>
	public abstract class PlaceableItem : TrackItem
	{
		public Vector3 trackSpacePosition;

		public override void Deserialize(TrackData.Item item)
		{
			trackSpacePosition = new Vector3(item.position.x, item.position.y, 0);
		}

		public override void Serialize(ref TrackData.Item item)
		{
			item.position = trackSpacePosition;
		}
	}
}
