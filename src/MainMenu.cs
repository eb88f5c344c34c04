/*
 * Runs the main menu's scrolling card grid. RefreshMenu builds one card per item in
 * MainMenuItemList, then queues the items to remove and the dependants they unlock.
 * AnimateCardStates plays these queues one card at a time, calling itself again from each
 * animation callback until both are empty. A key press meanwhile hands the rest to SetCardStates,
 * which applies it without animation. After that come the login prompt, boss taunts and new-card
 * highlights, while LateUpdate restores the scroll position after a rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MainMenu : Menu {
	public static bool hasEnteredOnce = false;

	public UIScrollView scrollView;
	[SerializeField] private DynamicGrid grid;
	[SerializeField] private float delayBeforeAnimatingProgress;
	[SerializeField] private float cardMovementDuration;

	/// <summary>
	/// Item to scroll to when the grid is next restored; RestoreScrollOffset clears it.
	/// </summary>
	[RestoreFromStash] private MainMenuItem scrollToItem;

	private List<MainMenuItem> cachedMenuItems = new List<MainMenuItem>();
	private Queue<MainMenuItem> removeMenuItemsQueue = new Queue<MainMenuItem>();
	private Queue<MainMenuItem> unlockMenuItemsQueue = new Queue<MainMenuItem>();
	private bool shouldResetScroller = false;
	private Action onRemoveCardCompletedAction;
	private MainMenuCard currentlyAnimatedCard = null;

	private bool willAnimateNewCards = false;
	/// <summary>
	/// Frames Update waits after OnEnable before the new-card highlight; at 3 it starts on the
	/// fourth qualifying frame.
	/// </summary>
	private int willAnimateNewCardsCountdown;

	/// <summary>
	/// Lerp fraction from scrollOrigin to scrollTarget. Update raises it by scrollToItemSpeed per
	/// second until it reaches 1, so a speed of 4 takes about 0.25 s.
	/// </summary>
	private float scrollProgress = 1f;
	private Vector2 scrollOrigin;
	private Vector2 scrollTarget;
	private float scrollToItemSpeed = 1f;

	private bool showLoginPrompt = false;
	private bool didUnlockNewCards = false;

	public bool isAnimatingProgress { get; private set; }

	/// <summary>
	/// First division or boss item in list order. Null entries are skipped, and the first locked
	/// item ends the search with null.
	/// </summary>
	private MainMenuItem nextItemToPlay {
		get {
			foreach (var item in cachedMenuItems) {
				if (item == null) {
					continue;
				}

				if (!item.isUnlocked) {
					return null;
				}

				if (item is DivisionItem || item is BossItem) {
					return item;
				}
			}
			return null;
		}
	}

	private void Awake () {
		MonoSingleton<MenuPreloader>.instance.PreloadShops();

		BossEncyclopedia.replayingBossId = null;
	}

	/// <summary>
	/// The grid is repositioned first so its width is current. A grid narrower than the screen is
	/// centred and the saved item ignored. Otherwise it is left-aligned and scrolled to the saved
	/// item, or reset if that item is gone.
	/// </summary>
	void RestoreScrollOffset () {
		var scrollItemIndex = -1;
		if (scrollToItem != null) {
			scrollItemIndex = cachedMenuItems.FindIndex(item => item.id == scrollToItem.id);
		}

		grid.Reposition();

		bool isGridStartingPointVisible = (grid.CalcWidth() < Screen.width);
		if (isGridStartingPointVisible) {
			scrollView.contentPivot = UIWidget.Pivot.Center;
			scrollItemIndex = -1;
		} else {
			scrollView.contentPivot = UIWidget.Pivot.Left;
		}

		if (scrollItemIndex == -1) {
			scrollView.ResetPosition();
		} else {
			var desiredScrollPosition = scrollView.GetDesiredScrollPosition(grid, scrollItemIndex);
			scrollView.SetScrollPosition(desiredScrollPosition);
		}

		scrollToItem = null;
	}

	/// <summary>
	/// Does nothing for null or for items no longer in cachedMenuItems.
	/// </summary>
	private void JumpToItem (MainMenuItem scrollItem, float scrollSpeed = 0f) {
		if (scrollItem == null) {
			return;
		}

		var scrollItemIndex = cachedMenuItems.FindIndex(item => item.id == scrollItem.id);
		if (scrollItemIndex == -1) {
			return;
		}
		scrollTarget = scrollView.GetDesiredScrollPosition(grid, scrollItemIndex);
		if (scrollSpeed <= 0) {
			scrollProgress = 1f;
			scrollView.SetScrollPosition(scrollTarget);
		}
		scrollToItemSpeed = scrollSpeed;

		scrollOrigin = scrollView.GetScrollPosition();
		scrollProgress = 0f;
	}

	public void SaveScrollPosition (MainMenuItem item) {
		scrollToItem = item;
	}

	/// <summary>
	/// The first entry in the process also saves premium tracks if no save file exists and preloads
	/// a rewarded video. The grid is rebuilt only when empty; otherwise only the enter event is
	/// tracked here.
	/// </summary>
	public override void OnEnter () {
		var premiumTracks = PremiumTracksManager.instance;

		if (!hasEnteredOnce) {
			if (!premiumTracks.saveFileExists) {
				premiumTracks.Save(true);
			}

			AdManager adManager = MonoSingleton<AdManager>.instance;
			adManager.PreloadRewardedVideo();
		}

		hasEnteredOnce = true;

		MonoSingleton<VirtualItemList>.instance.TakeStartItems();

		if (cachedMenuItems.Count == 0) {
			RefreshMenu();
		} else {
			MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.main.enter");
		}

		GameResources.DownloadAssetBundles();

		PublicProfile.GetMe().UpdateGameVersion();

		MonoSingleton<Wallet>.instance.ClearStaleSubscriptions();

		TopBar.instance.ShowExtraButton(TopBar.Icon.Achievements, delegate {
			var menuSystem = MonoSingleton<MenuSystem>.instance;
			var achievementMenu = menuSystem.CreateMenu<AchievementsMenu>();
			menuSystem.Push(achievementMenu);
		});

		if (MonoSingleton<TurboNet>.instance.IsAuthenticated()) {
			var followings = MonoSingleton<TurboNet>.instance.followings;
			if (!followings.isLoaded) {
				followings.Refresh();
			}
		}
	}
	
	public override void OnExit ()
	{
		base.OnExit();

		GameABTests.UpdateAdWaterfall();
	}

	void OnEnable () {
		willAnimateNewCards = true;
		willAnimateNewCardsCountdown = 3;
	}

	void OnDisable () {
		StopAnimateNewCards();
	}

	public override void OnClickBack () {
		// BACK HOOK. If this menu is visible, we should close the app instead of going back.
		try {
			AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
			AndroidJavaObject activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
			activity.Call<bool>("moveTaskToBack", true);
		} catch (Exception e) {
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// Every card is rebuilt. Each card's lock overlay is pushed back on z by its index, so the
	/// card at index 3 moves 3 units.
	/// </summary>
	public void RefreshMenu (bool startAnimationsEarly = false) {
		Divisions.instance.UpdateCurrentDivision();

		var gameProgress = MonoSingleton<GameProgress>.instance;
		var menuItemList = MonoSingleton<MainMenuItemList>.instance;

		didUnlockNewCards = false;
		cachedMenuItems.Clear();
		cachedMenuItems.AddRange(menuItemList.items);

		grid.DestroyChildren();

		MainMenuItem menuItem = null;
		MainMenuCard card = null;

		for (int cardIndex = 0; cardIndex < cachedMenuItems.Count; cardIndex++) {
			menuItem = cachedMenuItems[cardIndex];
			card = menuItem.InstantiateCard();
			card.SetMainMenu(this);
			card.UpdateState();

			grid.transform.AddChild(card.transform);
			
			if (card.lockedRoot != null) {
				Vector3 pos = card.lockedRoot.transform.localPosition;
				pos.z -= cardIndex;
				card.lockedRoot.transform.localPosition = pos;
			}
		}

		removeMenuItemsQueue.Clear();
		unlockMenuItemsQueue.Clear();

		// Items to remove leave progress and the item list at once, but their cards stay until the
		// animations remove them. The locked overlay of each dependant they unlock is shown again
		// so the unlock can be animated.
		for (int cardIndex = 0; cardIndex < cachedMenuItems.Count; cardIndex++) {
            menuItem = cachedMenuItems[cardIndex];

			if (menuItem.shouldBeRemoved) {
				isAnimatingProgress = true;

				gameProgress.RemoveItem(menuItem);
				menuItemList.RemoveItem(menuItem);

				removeMenuItemsQueue.Enqueue(menuItem);

				foreach (MainMenuItem dependant in menuItem.unlockedDependants) {
					unlockMenuItemsQueue.Enqueue(dependant);
					dependant.card.ShowLockedRoot();
				}
			}
		}

		shouldResetScroller = true;

		// Without removals the closing steps run at once. Otherwise the animations start after
		// delayBeforeAnimatingProgress, after 0.5 s when startAnimationsEarly is set, or are
		// applied at once under the debug setting.
		if (isAnimatingProgress) {
			if (DebugSettings.instance.disableMenuCardAnimations) {
				SetCardStates();
			} else if (startAnimationsEarly) {
				Invoke("AnimateCardStates", 0.5f);
			} else {
				Invoke("AnimateCardStates", delayBeforeAnimatingProgress);
			}
		} else {
			ShowLoginPromptIfNeeded();
			ShowBossTaunts();
			AnimateNewCards();
			MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.main.enter");

			MonoSingleton<LocalNotificationManager>.instance.ClaimReturnRewardIfEligible();
		}

		gameProgress.UpdateShopTutorialProgress();
	}

	/// <summary>
	/// Fast-forwards the card being animated, destroys the queued removed cards, repositions the
	/// grid and hides the queued lock overlays. The last call finds both queues empty and so runs
	/// only the closing steps.
	/// </summary>
	private void SetCardStates () {
		if (currentlyAnimatedCard != null) {
			currentlyAnimatedCard.FastForwardAnimations();
			currentlyAnimatedCard = null;
		}

		while (removeMenuItemsQueue.Count > 0) {
			MainMenuItem item = removeMenuItemsQueue.Dequeue();

			MainMenuCard card = item.card;
			DynamicGridItem gridItem = card.gameObject.GetComponent<DynamicGridItem>();
			gridItem.width = 0f;
			cachedMenuItems.Remove(item);
			Destroy(card.gameObject);
		}

		RepositionCards();

		while (unlockMenuItemsQueue.Count > 0) {
			MainMenuItem item = unlockMenuItemsQueue.Dequeue();
			if (item.card.lockedRoot != null) {
				item.card.lockedRoot.SetActive(false);
			}
		}

		isAnimatingProgress = false;

		AnimateCardStates();
	}

	/// <summary>
	/// Handles one card per call, removals before unlocks, and retries every 0.5 s while a popup is
	/// open. Debug unlock-all skips the unlock animations.
	/// </summary>
	private void AnimateCardStates () {
		bool removeCard = removeMenuItemsQueue.Count > 0;
		bool unlockCard = unlockMenuItemsQueue.Count > 0 && !DebugSettings.instance.unlockAllMenuItems;

		if (removeCard || unlockCard) {
			if (MonoSingleton<PopupSystem>.hasInstance && MonoSingleton<PopupSystem>.instance.IsActive()) {
				Invoke("AnimateCardStates", 0.5f);
				return;
			}
		}

		if (removeCard) {
			MainMenuItem removeItem = removeMenuItemsQueue.Dequeue();
			JumpToItem(removeItem, 4f);
			currentlyAnimatedCard = removeItem.card;
			removeItem.card.TransitionOut(delegate {
				currentlyAnimatedCard = null;
				RemoveCard(removeItem, AnimateCardStates);
			});

			// Removing a boss card switches the background to the current environment's.
			bool isBossId = removeItem is BossItem;
			if (isBossId) {
				var texture = GameResources.LoadTexture(Environments.currentEnvironmentMenuBackgroundPath);
				MonoSingleton<MenuSystem>.instance.ChangeBackground(texture, true);
			}

			// Set again on every removal, so only the last card removed decides whether the prompt
			// shows.
			showLoginPrompt = removeItem is BossItem && (removeItem as BossItem).id == "boss1";

		} else if (unlockCard) {
			didUnlockNewCards = true;

			MainMenuItem unlockItem = unlockMenuItemsQueue.Dequeue();

			currentlyAnimatedCard = unlockItem.card;
			JumpToItem(unlockItem, scrollSpeed: 4f);
			unlockItem.card.AnimateLock(delegate {
				currentlyAnimatedCard = null;
				AnimateCardStates();
			});
		} else {
			if (didUnlockNewCards) {
				var itemToPlay = nextItemToPlay;
				if (itemToPlay != null) {
					JumpToItem(itemToPlay, scrollSpeed: 4f);
				}
			}

			isAnimatingProgress = false;
			ShowLoginPromptIfNeeded();
			ShowBossTaunts();
			AnimateNewCards();
		}
	}

	/// <summary>
	/// Clears willAnimateNewCards so Update does not start the highlight again.
	/// </summary>
	private void AnimateNewCards () {
		for (int cardIndex = 0; cardIndex < cachedMenuItems.Count; cardIndex++) {
			MainMenuItem item = cachedMenuItems[cardIndex];
			if (item.isNew) {
				item.card.AnimateNew(cardIndex, cachedMenuItems.Count);
			}
		}
		willAnimateNewCards = false;
	}

	private void StopAnimateNewCards () {
		for (int cardIndex = 0; cardIndex < cachedMenuItems.Count; cardIndex++) {
			MainMenuItem item = cachedMenuItems[cardIndex];
			if (item.isNew) {
				item.card.StopAnimateNew();
			}
		}
	}

	/// <summary>
	/// Slides each card after the removed one left by its width over cardMovementDuration, then
	/// zeroes the width and destroys the card. The reposition and the callback run 0.05 s after the
	/// slide; only the latest callback is kept.
	/// </summary>
	public void RemoveCard (MainMenuItem item, Action onRemoveCardCompleted = null) {
		onRemoveCardCompletedAction = onRemoveCardCompleted;

		MainMenuCard card = item.card;
		DynamicGridItem gridItem = card.gameObject.GetComponent<DynamicGridItem>();

		bool encounteredCurrentCard = false;

		foreach (var child in grid.children) {
			if (child == gridItem) {
				encounteredCurrentCard = true;
			} else if (encounteredCurrentCard) {
				var tween = child.gameObject.GetComponent<TweenPosition>();
				if (tween == null) {
					tween = child.gameObject.AddComponent<TweenPosition>();
				}

				tween.from = child.transform.localPosition;
				tween.to = new Vector3(tween.from.x - gridItem.width, tween.from.y, tween.from.z);
				tween.duration = cardMovementDuration;
				tween.ResetToBeginning();
				tween.PlayForward();
			}
		}

		gridItem.width = 0f;
		cachedMenuItems.Remove(item);
		Destroy(card.gameObject);

		Invoke("RepositionCards", cardMovementDuration + 0.05f);
	}

	private void RepositionCards () {
		grid.Reposition();

		if (onRemoveCardCompletedAction != null) {
			onRemoveCardCompletedAction();
			onRemoveCardCompletedAction = null;
		}
	}

	/// <summary>
	/// Only the first unlocked boss that is not completed is handled, and a locked boss ends the
	/// search. Without a seen introduction it shows the introduction. Otherwise the taunt counter
	/// rises on each call and a taunt shows when it reaches a multiple of menuTauntInterval, for
	/// example at 3, 6 and 9 with an interval of 3.
	/// </summary>
	public void ShowBossTaunts () {
		if (TurboNetLoginFlow.isLoginInProgress || DebugSettings.instance.disableBossTaunts) {
			return;
		}

		Divisions.instance.UpdateCurrentDivision();

		var gameProgress = MonoSingleton<GameProgress>.instance;
		var progress = gameProgress.progress;

		for (int cardIndex = 0; cardIndex < cachedMenuItems.Count; cardIndex++) {
			MainMenuItem item = cachedMenuItems[cardIndex];
			BossItem bossItem = item as BossItem;
			if (bossItem == null) {
				continue;
			}

			if (!bossItem.isUnlocked) {
				break;
			}

			if (bossItem.isCompleted) {
				continue;
			}
            
			if (!progress.bosses.ContainsKey(bossItem.id) || !progress.bosses[bossItem.id].seenIntroduction) {
				bossItem.progress.seenIntroduction = true;
				BossDialoguePopup.ShowMenuIntroduction(bossItem);
				MonoSingleton<GameProgress>.instance.Save(synchronize: false);
			} else {
				if (!progress.bosses.ContainsKey(bossItem.id)) {
					bossItem.progress.tauntIndicies = 0;
				}

				bossItem.progress.tauntIndicies++;
				MonoSingleton<GameProgress>.instance.Save(synchronize: false);

				if (bossItem.progress.tauntIndicies % bossItem.boss.menuTauntInterval == 0) {
					BossTauntNotification.Show(bossItem.boss);
				}
			}
			break;
		}
	}

	void ShowLoginPromptIfNeeded () {
		if (showLoginPrompt && !MonoSingleton<TurboNet>.instance.IsAuthenticated()) {
			showLoginPrompt = false;

			EncourageLoginPopup.Show();
		}
	}

	protected override void Update () {
		base.Update();

		// Downloaded data and the new-card highlight wait until no scene load, transition, popup,
		// spinner or card animation is active.
		if (!SceneLoader.isLoading
			&& !MonoSingleton<MenuSystem>.instance.IsTransitioning()
			&& MonoSingleton<PopupSystem>.instance.IsEmpty()
			&& !ActivityPopup.IsActive()
			&& !isAnimatingProgress) {

			Synchronizer synchronizer = MonoSingleton<Synchronizer>.instance;
			if (synchronizer.isGoodTimeToApplyDownloadedUserData) {
				synchronizer.ApplyDownloadedUserData();
			}

			if (willAnimateNewCards && MonoSingleton<MenuPreloader>.instance.areShopsPreloaded) {
				if (willAnimateNewCardsCountdown > 0) {
					--willAnimateNewCardsCountdown;
				} else {
					AnimateNewCards();
				}
			}
		}

		// A key press cancels the pending animation call, stops the scroll and applies the
		// remaining states at once.
		if (isAnimatingProgress && Input.anyKeyDown) {
			CancelInvoke("AnimateCardStates");
			scrollProgress = 1f;
			SetCardStates();
		}

		if (scrollProgress < 1f) {
			scrollProgress = scrollProgress + scrollToItemSpeed * Time.deltaTime;
			scrollView.SetScrollPosition(Vector2.Lerp(scrollOrigin, scrollTarget, scrollProgress));
		}
	}

	void LateUpdate () {
		if (shouldResetScroller) {
			RestoreScrollOffset();
			shouldResetScroller = false;
		}
	}

	public T GetCard<T>(string id) where T : MainMenuCard {
		var item = MonoSingleton<MainMenuItemList>.instance.GetItem(id);
		T card = (T)item.card;
		return card;
	}

	/// <summary>
	/// Clears each item's card reference as this menu is destroyed.
	/// </summary>
	void OnDestroy () {
		for (int i = 0; i < cachedMenuItems.Count; i++) {
			cachedMenuItems[i].ClearCard();
		}
	}
}
