using System;

/// <summary>
/// A page of the end screen; the end screen menu calls OnScrollEnter when the page is scrolled
/// into view, and the page calls onScreenComplete when it is done with it (to scroll on).
/// </summary>
public interface IEndscreen
{
	void OnScrollEnter(Action onScreenComplete = null);
}
