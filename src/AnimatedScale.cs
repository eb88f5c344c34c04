using UnityEngine;

/// <summary>
/// Scales its object up from startScale to maxScale with a small overshoot each time it is enabled
/// (popups pop in). Once done it keeps the object at maxScale, so a later change of maxScale (a
/// popup fitted to a narrow screen) takes effect.
/// </summary>
public class AnimatedScale : MonoBehaviour
{
	public Vector3 maxScale = Vector3.one;

	const float startScale = 0.6f;
	const float duration = 0.25f;
	const float overshoot = 0.08f;

	private float time;

	void OnEnable()
	{
		time = 0f;
		Apply();
	}

	void Update()
	{
		time += Time.unscaledDeltaTime;
		Apply();
	}

	void Apply()
	{
		float t = Mathf.Clamp01(time / duration);
		// Rises past 1 on the way and settles at exactly 1.
		float factor = Mathf.Lerp(startScale, 1f, t) + overshoot * Mathf.Sin(t * Mathf.PI);
		transform.localScale = maxScale * factor;
	}
}
