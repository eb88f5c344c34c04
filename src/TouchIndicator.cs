/*
 * Keeps a background object hidden: Start deactivates it, and DisableBackground deactivates it and
 * also resets the stored lifetime to zero.
 */
using UnityEngine;

public class TouchIndicator : MonoBehaviour
{
	private bool isShowing;
	private float lifetime;

	[SerializeField]
	private GameObject backgroundRoot;

	[SerializeField]
	private TweenAlpha tween;

	[SerializeField]
	private Camera camera;

	private void Start()
	{
		this.backgroundRoot.SetActive(false);
	}

	private void Update()
	{
	}

	private void DisableBackground()
	{
		this.backgroundRoot.SetActive(false);
		this.lifetime = 0f;
	}
}
