/*
 * Shows and hides this object by playing a show or hide clip, forward or in reverse as set per
 * direction. Calls made before Start only switch the object on or off and record the wanted state,
 * and Start replays a pending show with its animation. A hide leaves the object active until the
 * hide clip finishes, and then BecameHidden switches it off.
 */
using UnityEngine;

public class BackgroundActivityIndicator : MonoBehaviour
{
	[SerializeField] AnimationClip showAnimation;
	[SerializeField] AnimationClip hideAnimation;
	[SerializeField] bool reverseShowAnimation;
	[SerializeField] bool reverseHideAnimation;

	private bool isShowing = false;
	private bool started = false;

	void Start ()
	{
		started = true;
		if(isShowing)
		{
			// Cleared first so that the show == isShowing check in Show does not swallow the
			// replayed show.
			isShowing = false;
			Show (true);
		}
	}

	public void Show(bool show)
	{
		if(!started)
		{
			gameObject.SetActive(show);
			isShowing = show;
			return;
		}

		if(show == isShowing)
			return;

		isShowing = show;

		gameObject.SetActive(true);

		AnimationClip clip = show ? showAnimation : hideAnimation;
		bool reverse = show ? reverseShowAnimation : reverseHideAnimation;
		AnimationOrTween.Direction direction = reverse ? AnimationOrTween.Direction.Reverse : AnimationOrTween.Direction.Forward;

		ActiveAnimation activeAnim = ActiveAnimation.Play(gameObject.GetComponent<Animation>(), clip.name, direction,
		                                                  AnimationOrTween.EnableCondition.EnableThenPlay, AnimationOrTween.DisableCondition.DoNotDisable);
		activeAnim.Reset();

		if(!show)
		{
			activeAnim.onFinished.Add(new EventDelegate (BecameHidden));
		}
	}

	public void BecameHidden ()
	{
		gameObject.SetActive(false);
	}
}
