using System;
using UnityEngine;

/// <summary>
/// Counts a number on the label of its object from "from" to "to", writing string.Format(format,
/// value).
/// </summary>
public class TweenAmountLabel : UITweener
{
	public string format = "{0}";

	public long from;

	public long to;

	private TurboLabel label;

	protected override void OnUpdate(float factor, bool isFinished)
	{
		if (label == null)
		{
			label = GetComponent<TurboLabel>();
			if (label == null)
			{
				return;
			}
		}

		long value = isFinished ? to : (long)Math.Round(from + (to - from) * (double)factor);
		label.text = string.Format(format, value);
	}
}
