using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Card on the main menu's scroller showing one MainMenuItem. Locked items show lockedRoot; the main
/// menu animates cards out when their item is done, unlocks the cards of its dependants and bounces
/// the cards of new items. Buttons on the card reach its OnClickX handlers (it is their ClickTarget).
/// </summary>
public abstract class MainMenuCard : ClickTarget
{
	const float transitionOutDuration = 0.35f;
	const float unlockDuration = 0.5f;
	const float newBouncePeriod = 1.2f;
	const float newBounceDelayPerCard = 0.15f;
	const float newBounceScale = 0.05f;

	public TurboLabel title;

	public GameObject lockedRoot;

	[NonSerialized]
	public MainMenuItem item;

	[NonSerialized]
	protected MainMenu mainMenu;

	private Coroutine runningAnimation;
	private Action onAnimationDone;
	private Action finishAnimation;
	private Coroutine newAnimation;
	private Vector3 restScale = Vector3.one;

	/// <summary>
	/// Play buttons work only on an unlocked card while the main menu is not animating its cards
	/// and no transition is running.
	/// </summary>
	public bool areInteractionsAllowed
	{
		get
		{
			if (item == null || !item.isUnlocked || runningAnimation != null)
			{
				return false;
			}
			if (mainMenu != null && mainMenu.isAnimatingProgress)
			{
				return false;
			}
			return !MonoSingleton<MenuSystem>.hasInstance || !MonoSingleton<MenuSystem>.instance.IsTransitioning();
		}
	}

	/// <summary>
	/// Links the item and the card both ways and shows the item's title.
	/// </summary>
	public virtual void Setup(MainMenuItem item)
	{
		this.item = item;
		item.card = this;
		if (title != null)
		{
			title.text = item.title;
		}
	}

	public void SetMainMenu(MainMenu mainMenu)
	{
		this.mainMenu = mainMenu;
	}

	/// <summary>
	/// Shows the lock while the item is locked.
	/// </summary>
	public virtual void UpdateState()
	{
		if (lockedRoot != null && item != null)
		{
			lockedRoot.SetActive(!item.isUnlocked);
		}
	}

	/// <summary>
	/// Shows the lock again so that the unlock can be animated.
	/// </summary>
	public void ShowLockedRoot()
	{
		if (lockedRoot != null)
		{
			lockedRoot.SetActive(true);
			lockedRoot.transform.localScale = Vector3.one;
		}
	}

	/// <summary>
	/// Shrinks the card away, then calls onDone.
	/// </summary>
	public void TransitionOut(Action onDone)
	{
		StopAnimateNew();
		Vector3 from = transform.localScale;
		RunAnimation(onDone,
			t => transform.localScale = Vector3.Lerp(from, Vector3.zero, Easing.SmoothStep(t)),
			transitionOutDuration);
	}

	/// <summary>
	/// Shrinks the lock away and hides it, then calls onDone.
	/// </summary>
	public void AnimateLock(Action onDone)
	{
		if (lockedRoot == null || !lockedRoot.activeSelf)
		{
			if (onDone != null)
			{
				onDone();
			}
			return;
		}

		Transform lockTransform = lockedRoot.transform;
		Vector3 from = lockTransform.localScale;
		RunAnimation(() =>
			{
				lockTransform.localScale = from;
				lockedRoot.SetActive(false);
				if (onDone != null)
				{
					onDone();
				}
			},
			t => lockTransform.localScale = Vector3.Lerp(from, Vector3.zero, Easing.SmoothStep(t)),
			unlockDuration);
	}

	/// <summary>
	/// Ends a running transition or unlock at once, with its end state and callback.
	/// </summary>
	public void FastForwardAnimations()
	{
		if (finishAnimation != null)
		{
			finishAnimation();
		}
	}

	/// <summary>
	/// Pulses the card's scale until StopAnimateNew; cards further right start later.
	/// </summary>
	public void AnimateNew(int cardIndex, int cardCount)
	{
		if (!gameObject.activeInHierarchy)
		{
			return;
		}
		StopAnimateNew();
		restScale = transform.localScale;
		newAnimation = StartCoroutine(AnimateNewRoutine(cardIndex * newBounceDelayPerCard));
	}

	public void StopAnimateNew()
	{
		if (newAnimation != null)
		{
			StopCoroutine(newAnimation);
			newAnimation = null;
			transform.localScale = restScale;
		}
	}

	IEnumerator AnimateNewRoutine(float delay)
	{
		float time = -delay;
		while (true)
		{
			time += Time.deltaTime;
			if (time > 0f)
			{
				float pulse = Mathf.Sin(time / newBouncePeriod * Mathf.PI * 2f) * 0.5f + 0.5f;
				transform.localScale = restScale * (1f + newBounceScale * pulse);
			}
			yield return null;
		}
	}

	void RunAnimation(Action onDone, Action<float> apply, float duration)
	{
		FastForwardAnimations();

		onAnimationDone = onDone;
		finishAnimation = () =>
		{
			if (runningAnimation != null)
			{
				StopCoroutine(runningAnimation);
				runningAnimation = null;
			}
			finishAnimation = null;
			apply(1f);
			Action done = onAnimationDone;
			onAnimationDone = null;
			if (done != null)
			{
				done();
			}
		};

		if (!gameObject.activeInHierarchy)
		{
			finishAnimation();
			return;
		}
		runningAnimation = StartCoroutine(AnimationRoutine(apply, duration));
	}

	IEnumerator AnimationRoutine(Action<float> apply, float duration)
	{
		for (float time = 0f; time < duration; time += Time.deltaTime)
		{
			apply(time / duration);
			yield return null;
		}
		runningAnimation = null;
		if (finishAnimation != null)
		{
			finishAnimation();
		}
	}
}
