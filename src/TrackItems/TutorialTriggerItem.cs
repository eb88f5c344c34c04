using UnityEngine;

namespace TrackItems
{
	/// <summary>
	/// A tutorial sign. While it is the active sign, GameSystem hands it the input of the judged
	/// bike every frame; the sign decides whether the rider did what it asks and tells its
	/// TutorialIndicator the outcome.
	/// </summary>
	public abstract class TutorialTriggerItem : TriggerItem
	{
		public bool isCompleted { get; private set; }

		public override string prefab { get { return "TrackItems/TutorialIndicator"; } }

		protected TutorialIndicator indicator { get { return trigger as TutorialIndicator; } }

		/// <summary>
		/// How far before and after the sign the expected input counts.
		/// </summary>
		protected virtual float windowBefore { get { return TutorialIndicator.lookaheadEnd; } }
		protected virtual float windowAfter { get { return TutorialIndicator.lookbehindEnd; } }

		public override void Reset()
		{
			isCompleted = false;
		}

		public void Update(Controls.InputController input, Bike bike, TrackMesh track)
		{
			if (isCompleted)
			{
				return;
			}

			// The sign's own position already holds the offset of signs put early (forward signs).
			float startX = trigger != null ? trigger.transform.position.x : track.GetWorldX(track.startExtent + index);
			float endX = Mathf.Max(startX, track.GetWorldX(track.startExtent + end));

			Judge(input, bike.bikePosition.x, startX, endX);
		}

		/// <summary>
		/// The expected input anywhere inside the window around the sign passes; riding past the
		/// window without it fails.
		/// </summary>
		protected virtual void Judge(Controls.InputController input, float x, float startX, float endX)
		{
			if (x < startX - windowBefore)
			{
				return;
			}

			if (IsExpectedInput(input))
			{
				Complete(true);
			}
			else if (x > endX + windowAfter)
			{
				Complete(false);
			}
		}

		protected abstract bool IsExpectedInput(Controls.InputController input);

		protected void Complete(bool succeeded)
		{
			isCompleted = true;

			if (indicator != null)
			{
				indicator.CompleteTutorial(succeeded);
			}
		}
	}
}
