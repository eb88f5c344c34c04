/*
 * Acts as a singleton front end to the MenuStack on the same object. It creates menus from prefabs
 * by name and passes push, pop, stash and edit calls to the stack. Each animated Push or Pop sets
 * isTransitioning and turns input off, and OnFinishedTransition, hooked up in Init, turns both
 * back. Input is applied by enabling the menu camera, which also depends on popup state. It also
 * runs a two-layer background crossfade.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MenuStack))]
public class MenuSystem : MonoSingleton<MenuSystem> {
	[SerializeField] private UITexture background;
	[SerializeField] private UITexture backgroundTwo;
	public DeviceSpecificMargin contentArea;
	UICamera menuCamera;
	/// <summary>
	/// Set by Push, Pop and a PopUntil that popped something; cleared by OnFinishedTransition and
	/// StashPop.
	/// </summary>
	bool isTransitioning;
	public bool addTopBar = true;

	public MenuStack.OnBecomeEmptyDelegate onBecomeEmptyDelegate {
		get {
			return menuStack.onBecomeEmptyDelegate;
		}
		set {
			menuStack.onBecomeEmptyDelegate = value;
		}
	}

	public MenuStack menuStack { get; protected set; }

	private bool m_inputEnabled = true;

	public int Count {
		get { return menuStack.Count; }
	}

	protected override void Init() {
		menuStack = GetComponent<MenuStack>();
		// Ties this stack to the shared stash named "menu", the same id that GetStashedMenus
		// reads.
		menuStack.stashId = "menu";
		menuStack.onFinishedTransition += OnFinishedTransition;

		menuCamera = menuStack.menuCamera;
		UpdateInputEnabledState();

		if (background != null) {
			var bossItem = MainMenuItemList.activeMainMenuItem as BossItem;
			bool bossCompleted = bossItem != null && bossItem.isCompleted;
			if (bossCompleted) {
				background.mainTexture = GameResources.LoadTexture(
					Environments.BossIdToMenuBackgroundPath(bossItem.id));
			} else {
				background.mainTexture = GameResources.LoadTexture(
					Environments.currentEnvironmentMenuBackgroundPath);
			}
		}

		if (backgroundTwo != null) {
			backgroundTwo.alpha = 0f;
			backgroundTwo.gameObject.SetActive(false);
		}

		if (addTopBar) {
			var topBar = TopBar.instance;
			topBar.Slide(true);
			menuStack.sendEventsToTopBar = true;
		}
	}

	public void RestoreBackground() {
		ChangeBackground(null, false);
	}

	/// <summary>
	/// Crossfades the overlay layer backgroundTwo over the base background: a texture fades it in
	/// and null fades it out. Returns false and changes nothing when either layer is unassigned.
	/// </summary>
	public bool ChangeBackground(Texture2D texture, bool isPermanent = false) {
		if (background == null || backgroundTwo == null) {
			return false;
		}

		float prevAlpha = backgroundTwo.alpha;

		float newAlpha;
		if (texture != null) {
			newAlpha = 1f;
			backgroundTwo.mainTexture = texture;
			backgroundTwo.gameObject.SetActive(true);
		} else {
			newAlpha = 0f;
		}
		background.gameObject.SetActive(true);
		// Duration scales with how far alpha must move: going from 0 to 1 takes 0.75 seconds, and
		// a call that leaves alpha where it is gets zero.
		TweenAlpha tween = TweenAlpha.Begin(backgroundTwo.gameObject, Mathf.Abs(newAlpha - prevAlpha)*0.75f,  newAlpha);

		// When the fade ends, backgroundTwo is hidden if it faded out; otherwise the covered base
		// is hidden. With isPermanent, the hidden layer takes the new texture.
		var eventDelegate = new EventDelegate(() => {
			var obj = backgroundTwo.alpha <= 0f ? backgroundTwo : background;
			obj.gameObject.SetActive(false);
			if (isPermanent) {
				obj.mainTexture = texture;
			}
		});
		// Drops callbacks left by an earlier call, so a fade that was cut short cannot hide a
		// layer after this one.
		tween.onFinished.Clear();
		// When the tween is not running, its callback would never fire, so it runs right away.
		if (tween.enabled) {
			tween.onFinished.Add(eventDelegate);
		} else {
			eventDelegate.Execute();
		}
		return true;
	}

	public T CreateMenu<T>() where T : Menu {
		return CreateMenu<T>(typeof(T).Name);
	}

	public T CreateMenu<T>(string name) where T : Menu {
		var prefab = GameResources.LoadPrefab(name);
		var gameObject = Instantiate(prefab) as GameObject;
		// Instantiate adds a "(Clone)" suffix. Restoring the prefab name lets StashedMenu recreate
		// the menu through CreateMenu(menu.name).
		gameObject.name = prefab.name;
		var menu = gameObject.GetComponent<T>();
		return menu;
	}

	public void Push(List<string> names) {
		Push(names.ToArray());
	}

	public void Push(params string[] names) {
		Push(null, names);
	}

	public void Push(Action<Menu> onPushFinished, params string[] names) {
		var menus = new Menu[names.Length];
		for (int i = 0; i < names.Length; i++) {
			menus[i] = CreateMenu<Menu>(names[i]);
		}
		Push(onPushFinished, menus);
	}

	public void Push(List<Menu> menus) {
		Push(menus.ToArray());
	}

	public void Push(params Menu[] menus) {
		Push(null, menus);
	}

	public void Push(Action<Menu> onPushFinished, params Menu[] menus) {
		if (!menuStack.IsEmpty()) {
			GameSoundManager.instance.PlayMenuCameraSwoosh();
		}
		isTransitioning = true;
		inputEnabled = false;
		menuStack.Push(onPushFinished, menus);
	}

	public void Pop(Action<Menu> onPopFinished = null) {
		GameSoundManager.instance.PlayMenuCameraSwoosh();
		isTransitioning = true;
		inputEnabled = false;
		menuStack.Pop(onPopFinished);
	}

	/*
	 * Rationale:
	 * Occasionally we want to go back to a particular menu, not just pop any menu. This function does that.
	 * Also, when you're animating between menus, we disable input. don't want dastardly users pressing too many buttons.
	 * <example>
	 * Say we don't pop anything, then no disable input
	 * MenuA					 MenuC
	 * MenuB	     =>    Pop(MenuB)    =>    false
	 * MenuC                 popped 0
	 * </example>
	 * <example>
	 * Say we pop two Menus, then disable input
	 * MenuA     				 MenuA
	 * MenuB	     =>    Pop(MenuA)    =>    true
	 * MenuC                 popped 2
	 * </example>
	 */
	public bool PopUntil<UntilThisMenu>(Action<Menu> onFinished = null) where UntilThisMenu : Menu {
		int popped;
		var success = menuStack.PopUntil<UntilThisMenu>(out popped, onFinished);
		// The flags are raised only when a pop happened; with zero pops, as in the first example,
		// input is left as it was.
		if (success && popped > 0) {
			isTransitioning = true;
			inputEnabled = false;
		}
		return success;
	}

	public Menu Peek() {
		return menuStack.Peek();
	}

	public bool IsEmpty() {
		return menuStack.IsEmpty();
	}

	public void Collapse() {
		menuStack.Collapse();
	}

	public void Insert(Menu menu, int stackPosition) {
		menuStack.Insert(menu, stackPosition);
	}

	public void Remove<T>() where T : Menu {
		menuStack.Remove<T>();
	}

	void OnFinishedTransition() {
		inputEnabled = true;
		isTransitioning = false;
		menuStack.Peek();
	}

	public bool inputEnabled {
		get { return m_inputEnabled; }
		set {
			m_inputEnabled = value;
			UpdateInputEnabledState();
		}
	}

	public bool IsTransitioning() {
		return isTransitioning;
	}

	public bool IsActive() {
		return gameObject.activeSelf;
	}

	/// <summary>
	/// The camera takes input only when it is wanted here and no popup, activity popup or
	/// input-blocking popup is up. Nothing here re-evaluates this by itself, so it must be called
	/// again when those states change.
	/// </summary>
	public void UpdateInputEnabledState() {
		bool enabled = m_inputEnabled && !MonoSingleton<PopupSystem>.instance.IsActive() && !ActivityPopup.IsActive() &&
					   !MasterInput.popupBlocksAllInput;
		menuCamera.enabled = enabled;
	}

	/// <summary>
	/// Toggles one layer bit in the camera's event mask: layer 5 is the bit 1&lt;&lt;5 = 32,
	/// cleared to block and set to unblock.
	/// </summary>
	public void BlockInputOnLayer(int layer, bool block) {
		var mask = menuCamera.eventReceiverMask;
		if (block) {
			mask &= ~(1 << layer);
		} else {
			mask |= 1 << layer;
		}
		menuCamera.eventReceiverMask = mask;
	}

	/// <summary>
	/// Returns the stash's live list, not a copy. MenuStackStash.Stash replaces it and
	/// MenuStackStash.Pop clears it.
	/// </summary>
	public List<StashedMenu> GetStashedMenus() {
		var stash = MenuStackStash.GetStash(menuStack.stashId);
		return stash.storedMenus;
	}

	public void Stash() {
		menuStack.Stash();
	}

	/// <summary>
	/// Pushes the stashed menus without animation, or a new MainMenu when PopStash returns null.
	/// Input is then re-enabled at once, and the callback receives the new top menu.
	/// </summary>
	public void StashPop(Action<Menu> onPushFinished = null) {
		var popped = menuStack.PopStash();
		if (popped == null) {
			menuStack.PushNoAnimation(new Menu[] { CreateMenu<MainMenu>() });
		} else {
			menuStack.PushNoAnimation(popped);
		}
		inputEnabled = true;
		isTransitioning = false;
		if (onPushFinished != null) {
			onPushFinished(Peek());
		}
	}

	public void ShowBackground(bool show) {
		menuStack.ShowBackground(show);
	}

	public void ShowMenu(bool show) {
		menuStack.ShowMenu(show);
	}

	public UIRoot FindUIRoot() {
		var root = NGUITools.FindInParents<UIRoot>(menuCamera.gameObject);
		return root;
	}

	/// <summary>
	/// Adopts or removes menus already placed under the stack: a child counts if it is tagged or
	/// layered "Menu" and has a Menu component.
	/// </summary>
	public void StartWithFirstChildMenu() {
		Transform menuStackTransform = menuStack.transform;
		for (int i = 0; i < menuStackTransform.childCount; i++) {
			Transform child = menuStackTransform.GetChild(i);
			if (child.tag == "Menu" || child.gameObject.layer == LayerMask.NameToLayer("Menu")) {
				var menu = child.gameObject.GetComponent<Menu>();
				if (menu == null) {
					continue;
				}
				// if active from a previous scene, start with it
				if (child.gameObject.activeSelf && menuStack.IsEmpty()) {
					Debug.Log("Starts with " + child.gameObject);
					menuStack.StartWithExistingMenu(menu);
					UpdateInputEnabledState();
				} else {
					// Inactive menus, and any active one found after the stack already holds a
					// menu, are destroyed.
					Destroy(child.gameObject);
				}
			}
		}
	}
}
