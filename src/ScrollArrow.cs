/*
 * Slides an arrow between in and out offsets around a center point with TweenPosition, and shows
 * or hides its child sprites through alpha. Init places it at once, without a tween. The
 * IsArrowVisible setter tweens instead: it shows the sprites immediately when appearing and hides
 * them through a delayed Invoke after the tween when disappearing. CancelInvoke stops a pending
 * hide from blanking an arrow that is shown again.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScrollArrow : MonoBehaviour
{
	[HideInInspector]
	public Vector3 tweenCenterPosition;
	public Vector3 tweenOutRelativePosition;
	public Vector3 tweenInRelativePosition;
	public float tweenDuration = 0f;
	
	bool m_isArrowVisible = false;

	public bool IsArrowVisible
	{
		get { return m_isArrowVisible; }
		set
		{
			// Setting the same value again does nothing, so repeated calls do not restart the
			// tween.
			if (m_isArrowVisible != value)
			{
				m_isArrowVisible = value;
				if (m_isArrowVisible)
				{
                    base.CancelInvoke();
                    ShowArrow();    
					TweenPosition.Begin(gameObject, tweenDuration, tweenCenterPosition + tweenInRelativePosition);
				}
				else
				{
                    base.CancelInvoke();
					TweenPosition.Begin(gameObject, tweenDuration, tweenCenterPosition + tweenOutRelativePosition);
					Invoke("HideArrow", tweenDuration);
				}
			}
		}
	}

	public void Init(Vector3 centerPosition, bool show = false)
	{
		tweenCenterPosition = centerPosition;
		// Writes the backing field directly, so no tween or invoke starts.
		m_isArrowVisible = show;
		if (m_isArrowVisible)
		{
			transform.localPosition = tweenCenterPosition + tweenInRelativePosition;
            ShowArrow();
		}
		else
        {
            transform.localPosition = tweenCenterPosition + tweenOutRelativePosition;
            HideArrow();
        }
	}

    void ShowArrow() {
        var sprites = gameObject.GetComponentsInChildren<UISprite>();
        foreach (var tempSprite in sprites)
            tempSprite.alpha = 1;
    }

    void HideArrow()
	{
		var sprites = gameObject.GetComponentsInChildren<UISprite>();
		foreach (var tempSprite in sprites)
			tempSprite.alpha = 0;
	}
}
