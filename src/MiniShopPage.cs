using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// One offer page of the mini shop (next bike, premium bike, skins, rockets, premium, starter
/// pack, ...). The mini shop shows one page at a time with arrows to page through the offers,
/// refreshes a page after a purchase (the content is swapped while the page is scaled away) and
/// plays the purchase particles before a bought offer is removed.
/// </summary>
public class MiniShopPage : MonoBehaviour
{
	const float refreshDuration = 0.2f;
	const float particlesDuration = 1f;

	[SerializeField]
	private GameObject content;
	[SerializeField]
	private GameObject forwardButton;
	[SerializeField]
	private GameObject backwardButton;
	[SerializeField]
	private ParticleSystem purchaseParticles;

	private Coroutine runningAnimation;
	private Vector3 restScale = Vector3.one;
	private bool isShown;

	private GameObject contentRoot
	{
		get { return content != null ? content : gameObject; }
	}

	/// <summary>
	/// The backward arrow is only offered when there is more than one page.
	/// </summary>
	public void Show(bool hasBackwardButton)
	{
		isShown = true;
		contentRoot.SetActive(true);
		if (forwardButton != null)
		{
			forwardButton.SetActive(hasBackwardButton);
		}
		if (backwardButton != null)
		{
			backwardButton.SetActive(hasBackwardButton);
		}
	}

	public void Hide()
	{
		isShown = false;
		FinishAnimation();
		if (content != null)
		{
			content.SetActive(false);
		}
		if (forwardButton != null)
		{
			forwardButton.SetActive(false);
		}
		if (backwardButton != null)
		{
			backwardButton.SetActive(false);
		}
	}

	/// <summary>
	/// Scales the page away, runs onDone to put the new content in, and scales it back in. A page
	/// that is not on screen gets its new content at once.
	/// </summary>
	public void Refresh(Action onDone)
	{
		FinishAnimation();
		if (!isShown || !gameObject.activeInHierarchy)
		{
			if (onDone != null)
			{
				onDone();
			}
			return;
		}
		runningAnimation = StartCoroutine(RefreshRoutine(onDone));
	}

	/// <summary>
	/// Plays the purchase particles and calls onDone once they have had time to show.
	/// </summary>
	public void PlayPurchaseParticles(Action onDone)
	{
		if (purchaseParticles != null)
		{
			purchaseParticles.Play();
		}

		if (!gameObject.activeInHierarchy)
		{
			if (onDone != null)
			{
				onDone();
			}
			return;
		}
		StartCoroutine(WaitThen(particlesDuration, onDone));
	}

	void FinishAnimation()
	{
		if (runningAnimation != null)
		{
			StopCoroutine(runningAnimation);
			runningAnimation = null;
			contentRoot.transform.localScale = restScale;
		}
	}

	IEnumerator RefreshRoutine(Action onDone)
	{
		Transform target = contentRoot.transform;
		restScale = target.localScale;

		for (float time = 0f; time < refreshDuration; time += Time.unscaledDeltaTime)
		{
			target.localScale = Vector3.Lerp(restScale, Vector3.zero, time / refreshDuration);
			yield return null;
		}
		target.localScale = Vector3.zero;

		if (onDone != null)
		{
			onDone();
		}

		for (float time = 0f; time < refreshDuration; time += Time.unscaledDeltaTime)
		{
			target.localScale = Vector3.Lerp(Vector3.zero, restScale, time / refreshDuration);
			yield return null;
		}
		target.localScale = restScale;
		runningAnimation = null;
	}

	IEnumerator WaitThen(float seconds, Action onDone)
	{
		yield return new WaitForSecondsRealtime(seconds);
		if (onDone != null)
		{
			onDone();
		}
	}
}
