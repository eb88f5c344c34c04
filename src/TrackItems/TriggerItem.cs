namespace TrackItems
{
	/// <summary>
	/// A range of height map columns, counted from the track's startExtent, with a Trigger object
	/// in the scene (set by Trigger.Create or TutorialIndicator.Create).
	/// </summary>
	public abstract class TriggerItem : TrackItem
	{
		public int index;
		public int length = 1;
		public Trigger trigger;

		/// <summary>
		/// Last column of the range, inclusive.
		/// </summary>
		public int end { get { return index + length - 1; } }

		public override string prefab { get { return "TrackItems/Trigger"; } }

		/// <summary>
		/// Called when the race restarts.
		/// </summary>
		public virtual void Reset()
		{
		}

		public override void Deserialize(TrackData.Item item)
		{
			index = item.index;
			length = item.length;
		}

		public override void Serialize(ref TrackData.Item item)
		{
			item.index = index;
			item.length = length;
		}
	}
}
