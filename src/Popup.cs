/*
 * Base for menus shown as popups. Start clears addBackButton and, on non-widescreen screens,
 * scales the popup to nonWidescreenScale (0.8 by default): through AnimatedScale's maxScale when
 * that component exists, otherwise by setting the transform directly. Each frame, when no scene is
 * loading, the popup stack is not empty and neither popups nor menus are transitioning, Escape or
 * the Brake button backs out and the Menu key calls DoContextMenu, which does nothing here.
 */
using UnityEngine;

public class Popup : Menu
{
	[SerializeField]
	float nonWidescreenScale = 0.8f;

	protected override void Start()
	{
		addBackButton = false;

		base.Start();
		if (!Platform.isWidescreen)
		{
			AnimatedScale animatedScale = transform.GetComponent<AnimatedScale>();
			if (animatedScale != null)
			{
				animatedScale.maxScale.x = nonWidescreenScale;
				animatedScale.maxScale.y = nonWidescreenScale;
			}
			else
			{
				transform.localScale = new Vector3(nonWidescreenScale, nonWidescreenScale, 1f);
			}
		}
	}

	public override void OnClickBack()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
	}

	protected override void DoContextMenu()
	{
	}

	protected override void Update()
	{
		if (!SceneLoader.isLoading &&
		    !MonoSingleton<PopupSystem>.instance.IsEmpty() &&
		    !MonoSingleton<PopupSystem>.instance.IsTransitioning() &&
		    !MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			if (UnityEngine.Input.GetKeyUp(KeyCode.Escape))
			{
				OnClickBack();
			}
			else if (UnityEngine.Input.GetKeyUp(KeyCode.Menu))
			{
				DoContextMenu();
			}

			if (Drasania.Input.GetButtonUp("Brake")) 
			{
				OnClickBack();
			}
		}
	}
}
