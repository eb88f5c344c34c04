namespace TrackItems
{
	/// <summary>
	/// Hold down. A sign longer than one column is a hold area: down must be held from its start
	/// to its end, and the area turns green or red while it is ridden.
	/// </summary>
	public class TutorialTriggerDown : TutorialTriggerItem
	{
		bool wasReleased;

		public override void Reset()
		{
			base.Reset();
			wasReleased = false;
		}

		protected override bool IsExpectedInput(Controls.InputController input)
		{
			return input.down;
		}

		protected override void Judge(Controls.InputController input, float x, float startX, float endX)
		{
			if (length <= 1)
			{
				base.Judge(input, x, startX, endX);
				return;
			}

			if (x < startX)
			{
				return;
			}

			if (x <= endX)
			{
				wasReleased |= !input.down;

				if (indicator != null)
				{
					indicator.UpdateColors(!wasReleased);
				}
				return;
			}

			Complete(!wasReleased);
		}
	}
}
