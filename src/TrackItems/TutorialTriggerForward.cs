namespace TrackItems
{
	/// <summary>
	/// Pedal at the sign; its indicator stands seven columns before the item index.
	/// </summary>
	public class TutorialTriggerForward : TutorialTriggerItem
	{
		protected override bool IsExpectedInput(Controls.InputController input)
		{
			return input.throttle;
		}
	}
}
