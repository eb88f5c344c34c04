namespace TrackItems
{
	/// <summary>
	/// Lean back for a backflip; the sign floats above the track and counts a longer stretch after
	/// it.
	/// </summary>
	public class TutorialTriggerBackflip : TutorialTriggerItem
	{
		protected override float windowBefore { get { return TutorialIndicator.lookbehindEnd; } }
		protected override float windowAfter { get { return TutorialIndicator.lookahead; } }

		protected override bool IsExpectedInput(Controls.InputController input)
		{
			return input.left;
		}
	}
}
