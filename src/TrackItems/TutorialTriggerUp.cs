namespace TrackItems
{
	/// <summary>
	/// Jump at the sign.
	/// </summary>
	public class TutorialTriggerUp : TutorialTriggerItem
	{
		protected override bool IsExpectedInput(Controls.InputController input)
		{
			return input.up;
		}
	}
}
