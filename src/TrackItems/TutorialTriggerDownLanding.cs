namespace TrackItems
{
	/// <summary>
	/// Press down to land; the sign floats above the track and counts a longer stretch after it.
	/// </summary>
	public class TutorialTriggerDownLanding : TutorialTriggerDown
	{
		protected override float windowAfter { get { return TutorialIndicator.lookahead; } }
	}
}
