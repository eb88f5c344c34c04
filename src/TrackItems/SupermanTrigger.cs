namespace TrackItems
{
	/// <summary>
	/// Marks a track where a crash ends the race instead of respawning the rider.
	/// </summary>
	public class SupermanTrigger : TriggerItem
	{
	}
}
