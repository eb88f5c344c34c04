using System;
using UnityEngine;

/// <summary>
/// Base of every screen on a MenuStack (menus in the MenuSystem, popups in the PopupSystem). The
/// stack calls OnEnter/OnExit as the menu becomes or stops being the top one, and reads the flags
/// below to decide how the menu is animated, deactivated, destroyed and stashed. Buttons inside the
/// menu reach its OnClickX handlers through MenuButton, since a menu is their ClickTarget.
/// </summary>
public class Menu : ClickTarget
{
	/// <summary>
	/// The top bar shows its back button (running OnClickBack) while this menu is on top.
	/// </summary>
	public bool addBackButton = true;

	/// <summary>
	/// Plays the MenuAnimation components of the menu on push and pop.
	/// </summary>
	public bool enableMenuAnimations = true;

	/// <summary>
	/// Deactivates the menu once another menu has been pushed over it.
	/// </summary>
	public bool deactivateOnPushOut = true;

	/// <summary>
	/// Destroys the menu once it has been popped.
	/// </summary>
	public bool destroyOnPopOut = true;

	/// <summary>
	/// Keeps the live GameObject in the stash instead of rebuilding the menu from its prefab.
	/// </summary>
	public bool saveGameObjectInStash;

	/// <summary>
	/// A menu with this cleared is dropped when the stack is stashed.
	/// </summary>
	public bool isStashed = true;

	/// <summary>
	/// Delay before the menu pushed over this one starts animating in.
	/// </summary>
	public float nextMenuAnimationDelay;

	/// <summary>
	/// Delay before the menu under this one animates back in once this one is popped.
	/// </summary>
	public float prevMenuAnimationDelay;

	/// <summary>
	/// Runs when the menu is popped, before the pop animation starts.
	/// </summary>
	[NonSerialized]
	public Action onPop;

	protected virtual void Start()
	{
	}

	/// <summary>
	/// The back key (Escape or the "Brake" button) runs OnClickBack and the menu key runs
	/// DoContextMenu, while this menu is on top of the MenuSystem, no popup is up and nothing is
	/// loading or animating.
	/// </summary>
	protected virtual void Update()
	{
		if (SceneLoader.isLoading || !MonoSingleton<MenuSystem>.hasInstance)
		{
			return;
		}

		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		if (menuSystem.Peek() != this || menuSystem.IsTransitioning() || !menuSystem.inputEnabled)
		{
			return;
		}

		if (MonoSingleton<PopupSystem>.hasInstance && !MonoSingleton<PopupSystem>.instance.IsEmpty())
		{
			return;
		}

		if (UnityEngine.Input.GetKeyUp(KeyCode.Escape) || Drasania.Input.GetButtonUp("Brake"))
		{
			OnClickBack();
		}
		else if (UnityEngine.Input.GetKeyUp(KeyCode.Menu))
		{
			DoContextMenu();
		}
	}

	/// <summary>
	/// Called when the menu becomes the top of its stack.
	/// </summary>
	public virtual void OnEnter()
	{
	}

	/// <summary>
	/// Called when the menu stops being the top of its stack (covered or popped).
	/// </summary>
	public virtual void OnExit()
	{
	}

	/// <summary>
	/// Going back pops this menu.
	/// </summary>
	public virtual void OnClickBack()
	{
		MonoSingleton<MenuSystem>.instance.Pop();
	}

	/// <summary>
	/// Called before the menu is put into a stash.
	/// </summary>
	public virtual void StashSave()
	{
	}

	/// <summary>
	/// Called when the menu is taken back out of a stash, after its [RestoreFromStash] fields are set.
	/// </summary>
	public virtual void StashRestore()
	{
	}

	protected virtual void DoContextMenu()
	{
	}
}
