namespace TrackItems
{
	/// <summary>
	/// A pickup; Level stretches its collider over the whole drive width and Level.Reset shows it
	/// again when the race restarts.
	/// </summary>
	public class CollectableItem : PlaceableItem
	{
		public override string prefab { get { return "TrackItems/Collectable"; } }
	}
}
