namespace TrackItems
{
	/// <summary>
	/// End of a whoops section that starts at a down sign; it asks for nothing and completes when
	/// the rider reaches it.
	/// </summary>
	public class TutorialTriggerDownWhoopsEnd : TutorialTriggerItem
	{
		protected override bool IsExpectedInput(Controls.InputController input)
		{
			return false;
		}

		protected override void Judge(Controls.InputController input, float x, float startX, float endX)
		{
			if (x >= startX)
			{
				Complete(true);
			}
		}
	}
}
