namespace TrackItems
{
	/// <summary>
	/// Base of everything placed on a track: placeable props and pickups, and trigger ranges.
	/// Each kind is stored in TrackData.Item under its TrackItemList index.
	/// </summary>
	public abstract class TrackItem
	{
		/// <summary>
		/// Resources path of the prefab shown for this item.
		/// </summary>
		public abstract string prefab { get; }

		public virtual void Deserialize(TrackData.Item item)
		{
		}

		public virtual void Serialize(ref TrackData.Item item)
		{
		}
	}
}
