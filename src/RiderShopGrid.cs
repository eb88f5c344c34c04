/*
 * Builds a horizontal, page-per-screen carousel of riders. Init sizes every cell to the menu
 * screen and creates a real page only for the equipped rider; every other rider gets an empty
 * UIPanel filler so the grid keeps its full length. Each LateUpdate finds the centered index from
 * the clip offset and replaces fillers within one cell of it with real pages through CreatePage.
 * While nothing moves, it also starts one async skin load for the centered page. Update applies a
 * load once its requests finish. childList is shared by all of these and is re-read after every
 * page swap.
 */
using System.Collections.Generic;
using UnityEngine;
using VirtualItems;

[RequireComponent(typeof(UIPanel))]
public class RiderShopGrid : MonoBehaviour {

	public GameObject riderTemplate;
	public UIGrid grid;
	public UIScrollBar scrollBar;
	/// <summary>
	/// Taken from the centered page each LateUpdate; when the center is a filler, the previous
	/// value is kept.
	/// </summary>
	[System.NonSerialized] public RiderShopItem activeRiderItem;
	[System.NonSerialized] public RiderShopCustomizePanel activeCustomizePanel;
	[SerializeField] UIScrollView scrollView;
	[SerializeField] SpringPanel spring;
	[SerializeField] UIPanel panel;
	Vector2 cellSize;
	float scrollStartX;
	float scrollTargetX;
	float scrollDistanceX;
	/// <summary>
	/// Index of the last centered cell; -1 stops the next change from playing the swipe sound.
	/// </summary>
	int currentItemIndex;
	bool isInitialized;
	/// <summary>
	/// One-shot flag for the first jump to the equipped rider, done in LateUpdate once
	/// canScrollToRider holds.
	/// </summary>
	bool shouldScrollToRider = true;

	/// <summary>
	/// While non-null, LateUpdate starts no further load and isLoadingRiderSkin reports true.
	/// </summary>
	RiderShopItem.AsyncLoad asyncRiderSkinLoad;
	BikeShopPage.AsyncLoad asyncBackgroundBikeSkinLoad;
	List<Transform> childList;

	bool canScrollToRider {
		get {
			var itemList = MonoSingleton<VirtualItemList>.instance;
			var currentRider = itemList.currentRider;
			var currentIndex = itemList.riders.IndexOf(currentRider);
			// True only once the current rider's index exists among the grid children, which Init
			// creates.
			return currentIndex >= 0 && currentIndex < grid.GetChildList().Count;
		}
	}

	public bool isMoving {
		get {
			var isTransitioning = MonoSingleton<MenuSystem>.instance.IsTransitioning();
			var currentMomentumX = Mathf.Abs(scrollView.currentMomentum.x);
			// Momentum below 0.001 counts as stopped, so tiny leftover motion does not delay skin
			// loading.
			return isTransitioning || scrollView.isDragging || currentMomentumX > 0.001f || spring.enabled;
		}
	}

	public bool isLoadingRiderSkin {
		get {
			return asyncRiderSkinLoad != null;
		}
	}

	public void Init() {
		var menuSystem = MonoSingleton<MenuSystem>.instance;
		var root = menuSystem.FindUIRoot();

		float width = Platform.GetMenuScreenWidth(root);
		float height = Platform.GetMenuScreenHeight(root);

		panel = GetComponent<UIPanel>();
		panel.clipOffset = Vector2.zero;
		// The clip region covers exactly one screen, so one cell is visible at a time.
		panel.baseClipRegion = new Vector4(0, 0, width, height);

		cellSize = new Vector2(width, height);
		grid.cellWidth = cellSize.x;
		grid.cellHeight = cellSize.y;

		var riders = MonoSingleton<VirtualItemList>.instance.riders;
		scrollBar.GetComponent<ShopScrollDots>().Init(riders.Count);

		for (var i = 0; i < riders.Count; i++) {
			var item = riders[i];

			// NOTE: Spawn current/equipped rider right away to prevent the swap animation
			// from playing at the start of the game
			if (item.isEquipped) {
				var page = CreatePage(i);
				page.riderShopItem.LoadRiderSkinNow();
			} else {
				// Create filler object for the scroll view to work.
				var fillerObject = new GameObject("Filler " + i);
				var fillerPanel = fillerObject.AddComponent<UIPanel>();
				// Fillers get a cell-sized panel that constrains but does not clip, so they take
				// up the same space as a real page.
				fillerPanel.clipping = UIDrawCall.Clipping.ConstrainButDontClip;
				fillerPanel.baseClipRegion = new Vector4(0, 0, grid.cellWidth, grid.cellHeight);
				fillerPanel.clipOffset = Vector2.zero;
				fillerObject.transform.SetParent(grid.transform, false);
			}
		}

		// Hides the template; CreatePage sets each clone active, so the hidden original never
		// shows.
		riderTemplate.SetActive(false);

		grid.Reposition();

		// Read after Reposition so its order matches the rider list index for index.
		childList = grid.GetChildList();

		var collider = grid.GetComponent<BoxCollider>();
		// The collider spans every cell. Example: 5 cells of width 1024 give length 5120 and
		// center x 2048, the midpoint between the first cell at 0 and the last at 4096.
		var length = childList.Count * grid.cellWidth;
		collider.size = new Vector3(length, grid.cellHeight, 1);
		collider.center = new Vector3((length - grid.cellWidth)/2f, -60f, 0);

		scrollView.ResetPosition();
		panel.transform.localPosition = Vector3.zero;
		panel.clipOffset = Vector3.zero;
		panel.baseClipRegion = new Vector4(0f, 0f, width, height);
		isInitialized = true;
	}

	/// <summary>
	/// Replaces the child at index while keeping its local position and sibling slot, so grid order
	/// stays aligned with the rider list. During Init childList is null, so the page starts at zero
	/// and Init's Reposition places it.
	/// </summary>
	RiderShopPage CreatePage(int index) {
		var localPosition = Vector3.zero;

		if (childList != null && index < childList.Count) {
			var page = childList[index].gameObject;

			localPosition = page.transform.localPosition;
			// DestroyImmediate removes the old child at once, so the GetChildList call below no
			// longer sees it.
			Object.DestroyImmediate(page);
		}

		var rider = MonoSingleton<VirtualItemList>.instance.riders[index];
		var newPageObject = Object.Instantiate(riderTemplate) as GameObject;
		newPageObject.SetActive(true);
		newPageObject.name = rider.id;

		var newPage = newPageObject.GetComponent<RiderShopPage>();
		newPage.Init(rider, null);

		newPage.transform.localPosition = localPosition;
		newPage.transform.SetParent(grid.transform, false);
		newPage.transform.SetSiblingIndex(index);
		newPage.SetSize(cellSize);

		childList = grid.GetChildList();

		return newPage;
	}

	public void UpdateEntireState() {
		// Filler children have no RiderShopPage and are skipped.
		foreach(var child in childList) {
			var shopPage = child.GetComponent<RiderShopPage>();
			if (shopPage != null) {
				shopPage.UpdateEntireState();
			}	
		}
	}

	public void UpdateRiders() {
		foreach(var child in childList) {
			if (child == null) {
				continue;
			}

			var shopPage = child.GetComponent<RiderShopPage>();
			if (shopPage != null && shopPage.riderShopItem != null) {
				shopPage.riderShopItem.UpdateRider();
			}
		}
	}

	void Update() {
		if (asyncRiderSkinLoad != null && asyncRiderSkinLoad.isDone) {
			// The skin is applied in the first Update after both the mesh and the texture requests
			// report done.
			asyncRiderSkinLoad.page.LoadRiderSkinNow();
			asyncRiderSkinLoad = null;
		}

		if (asyncBackgroundBikeSkinLoad != null && asyncBackgroundBikeSkinLoad.isDone) {
			asyncBackgroundBikeSkinLoad.page.LoadBikeSkinNow();
			asyncBackgroundBikeSkinLoad = null;
		}
	}

	void LateUpdate() {
		// Runs before the isInitialized check; canScrollToRider is what makes sure the index is
		// valid.
		if (shouldScrollToRider && canScrollToRider) {
			this.ScrollToEquippedRider(instant: true);
			shouldScrollToRider = false;
		}

		if (!isInitialized) {
			return;
		}

		// Determine which item is at the center in the Scroll View.
		var scrollProgress = (scrollView.panel.clipOffset.x + cellSize.x * 0.5f) / cellSize.x;
		// Truncation picks the cell whose center is nearest. Example: cell width 1000 and
		// clipOffset.x 1400 give 1.9, so index 1; at 1500 it becomes 2.0, so index 2.
		var clippedIndex = (int) scrollProgress;
		clippedIndex = Mathf.Clamp(clippedIndex, 0, childList.Count - 1);

		var clippedChild = childList[clippedIndex];
		var clippedPage = clippedChild.GetComponent<RiderShopPage>();

		// A filler at the center leaves the previous active item and panel in place.
		activeRiderItem = clippedPage != null ? clippedPage.riderShopItem : activeRiderItem;
		activeCustomizePanel = clippedPage != null ? clippedPage.customizePanel : activeCustomizePanel;

		if (clippedIndex != currentItemIndex) {
			if (currentItemIndex != -1) {
				MonoSingleton<GameSoundManager>.instance.PlayBikeShopSwipe();
			}

			currentItemIndex = clippedIndex;
		}

		var isTransitioning = MonoSingleton<MenuSystem>.instance.IsTransitioning();
		var isMoving = this.isMoving;

		// Only one rider skin load at a time, and only while the view is still.
		if (asyncRiderSkinLoad == null && !isMoving) {
			// Only offset 0, the centered cell, is checked. Its rider skin loads first, then its
			// background bike skin on a later frame.
			var indicesToLoad = new int[] { 0 };
			for (var i = 0; i < indicesToLoad.Length; i++) {
				int index = clippedIndex + indicesToLoad[i];

				if (index < 0) {
					continue;
				}

				if (index >= childList.Count) {
					continue;
				}

				var child = childList[index];
				var page = child.GetComponent<RiderShopPage>();

				if (page != null && !page.riderShopItem.isRiderSkinLoaded) {
					asyncRiderSkinLoad = page.riderShopItem.LoadRiderSkinAsync();
					break;
				} else if (page != null && page.backgroundBikePage != null && !page.backgroundBikePage.isBikeSkinLoaded) {
					asyncBackgroundBikeSkinLoad = page.backgroundBikePage.LoadBikeSkinAsync();
					break;
				}
			}
		}

		// Create riders near the current menu position so we don't have to instantiate
		// every rider in one frame, and keeps all the riders memory constant. Load the rider at
		// the current position in the same frame so we don't see an empty space for a few frames.
		for (var i = 0; i < childList.Count; i++) {
			var child = childList[i];
			var page = child.GetComponent<RiderShopPage>();

			// Marks the centered cell and its immediate neighbours, bounded by clippedIndex - 1
			// and clippedIndex + 1.
			var isActiveRider = i.IsWithin(clippedIndex - 1, clippedIndex + 1);

			if (isActiveRider && page == null && !isTransitioning) {
				// A cell's center sits at i + 0.5 in progress units. At progress 1.9, cells 1 and
				// 2 are both 0.6 away and get created. Cell 0 is 1.4 away and is created only once
				// the active skin is loaded and nothing is moving.
				var distanceFromRider = Mathf.Abs((i + 0.5f) - scrollProgress);
				if (distanceFromRider < 0.95f || (activeRiderItem != null && activeRiderItem.isRiderSkinLoaded && !isMoving)) {
					page = CreatePage(i);
				}
			}

			if (page != null) {
				// Pages outside the window stay in place but are told to hide.
				page.ShowPage(isActiveRider);
			}
		}
	}

	public void ScrollToEquippedRider(bool instant = false) {
		var itemList = MonoSingleton<VirtualItemList>.instance;
		var currentRider = itemList.currentRider;
		// Setting currentItemIndex here means the next LateUpdate plays no swipe sound for this
		// jump.
		currentItemIndex = itemList.riders.IndexOf(currentRider);

		var desiredPosition = scrollView.GetDesiredScrollPosition(grid, currentItemIndex);

		if (instant) {
			scrollView.SetScrollPosition(desiredPosition);
		} else {
			// The non-instant path springs the grid to the negated desired x at strength 12.
			SpringPanel.Begin(this.gameObject, new Vector3(-desiredPosition.x, 0f, 0f), 12f);
		}
	}
}
