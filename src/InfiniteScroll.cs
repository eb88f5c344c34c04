/*
 * Recycles a fixed pool of item objects, split into three pages of one viewport each, to show a
 * long or unbounded list inside a scrolling panel. Init sizes the pages from the panel and cell
 * size, creates any missing items from the template and fills them through populateItems, which
 * gets a start index, a count and the page's objects and returns how many it filled. Update finds
 * the most visible page and, while momentum carries on, moves the first page to the end (or the
 * last page to the front), refills it and shifts the clip offset by one page so the content
 * appears not to move. firstIndex and lastIndex bound the data indices held, and a
 * totalNumberOfItems of zero means the list has no end.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

[RequireComponent(typeof(UIPanel))]
public class InfiniteScroll : MonoBehaviour {
	/// <summary>
	/// Snapshot of the panel position and clip offset along the scroll axis, the first held index,
	/// and how many pages the most visible page sits from currentPage, so the setter can restore
	/// the same relative view.
	/// </summary>
	public struct ScrollPosition {
		public float position;
		public float clip;
		public int firstIndex;
		public int offsetFromCurrentPage;
	}

	[SerializeField]
	GameObject itemTemplate;

	[SerializeField]
	UIGrid.Arrangement arrangement;

	[SerializeField]
	Vector2 cellSize;

	[SerializeField]
	float scrollWheelFactor = 0.25f;

	[SerializeField]
	UIProgressBar scrollBar;

	/// <summary>
	/// Arguments are start index, count and the page's objects; the return value is how many
	/// leading objects stay active. Update logs an error when forward results fall outside
	/// 1..itemsPerPage, and when backward results are anything but itemsPerPage.
	/// </summary>
	public Func<int,int,List<GameObject>,int> populateItems;

	/// <summary>
	/// Zero makes the list unbounded (see isInfinite and lastPage).
	/// </summary>
	[HideInInspector] public int totalNumberOfItems;

	int itemsPerPage;
	/// <summary>
	/// firstIndex is the data index of pages[0][0], and lastIndex is the exclusive end, kept at
	/// firstIndex + itemsPerPage * numberOfPages; currentPage 1 is the middle loaded page.
	/// </summary>
	int firstIndex, lastIndex, currentPage = 1;

	const int numberOfPages = 3;

	UIGrid grid;
	UIPanel panel;

	/// <summary>
	/// The outer list is rotated while scrolling; the inner lists and their objects are reused,
	/// never recreated.
	/// </summary>
	List<List<GameObject>> pages;

	public float cellWidth => cellSize.x;
	public float cellHeight => cellSize.y;

	public int topItemIndex => firstIndex;
	/// <summary>
	/// Clamps to the last real item; e.g. lastIndex 30 with 25 items gives 24.
	/// </summary>
	public int bottomItemIndex => Mathf.Min(lastIndex - 1, totalNumberOfItems - 1);

	public UIScrollView scrollView { get; private set; }

	public ScrollPosition scrollPosition {
		get {
			var result = new ScrollPosition();
			var v = panel.transform.localPosition;
			var d = panel.clipOffset;

			if (scrollView.movement == UIScrollView.Movement.Vertical) {
				result.position = v.y;
				result.clip = d.y;
			} else {
				result.position = v.x;
				result.clip = d.x;
			}

			result.firstIndex = firstIndex;
			result.offsetFromCurrentPage = FindMostVisiblePage() - currentPage;

			return result;
		}
		set {
			// can't jump to an arbitrary position
			if (value.firstIndex % itemsPerPage != 0) {
				return;
			}

			var v = panel.transform.localPosition;
			var d = panel.clipOffset;

			if (scrollView.movement == UIScrollView.Movement.Vertical) {
				v.y = value.position;
				d.y = value.clip;
			} else {
				v.x = value.position;
				d.x = value.clip;
			}

			panel.transform.localPosition = v;
			panel.clipOffset = d;

			firstIndex = value.firstIndex;
			lastIndex = firstIndex + itemsPerPage * numberOfPages;

			// Clamping to 1..lastPage-1 keeps currentPage off the first and last data pages, where
			// no rotation is possible.
			currentPage = Mathf.Clamp(FindMostVisiblePage(), 1, lastPage - 1);

			var offset = value.offsetFromCurrentPage;
			var newOffset = FindMostVisiblePage() - currentPage;

			// When the restored page offset differs from the saved one, firstIndex shifts by the
			// difference in whole pages. For example, saved 1 and new 0 give firstIndex +=
			// itemsPerPage, and the scroll moves back pageSize so the same content stays in view.
			if (offset != newOffset) {
				var adjustScroll = newOffset < offset;

				firstIndex += (offset - newOffset) * itemsPerPage;
				lastIndex = firstIndex + itemsPerPage * numberOfPages;

				if (adjustScroll) {
					var scrollOffset = pageSize * (newOffset - value.offsetFromCurrentPage);
					AdjustScrollPosition(scrollOffset);
				}

				currentPage = Mathf.Clamp(FindMostVisiblePage(), 1, lastPage - 1);
			}

			RepopulatePages();
		}
	}

	/// <summary>
	/// Reuses an existing UIScrollView or adds one, then creates the child UIGrid that lays out
	/// every pooled item.
	/// </summary>
	void Awake() {
		panel = GetComponent<UIPanel>();
		scrollView = gameObject.GetComponent<UIScrollView>();
		if (scrollView == null) {
			scrollView = gameObject.AddComponent<UIScrollView>();
		}
		scrollView.scrollWheelFactor = scrollWheelFactor;

		grid = NGUITools.AddChild<UIGrid>(gameObject);
		// Alphabetic sorting plus the zero-padded names from SortItems orders grid children by
		// data index.
		grid.sorting = UIGrid.Sorting.Alphabetic;
		grid.cellWidth = cellSize.x;
		grid.cellHeight = cellSize.y;
		grid.arrangement = arrangement;
	}

	void Start() {
		// The template itself is hidden; only its clones from CreateItem are shown.
		itemTemplate.SetActive(false);

		scrollView.RestrictWithinBounds(true, scrollView.canMoveHorizontally, scrollView.canMoveVertically);
	}

	/// <summary>
	/// Maps a data index to a page and slot; e.g. firstIndex 20, 10 per page, index 34 gives page
	/// 1, slot 4. The object returned may be inactive if it was not populated.
	/// </summary>
	public GameObject GetItem(int index) {
		if (index < firstIndex || index >= lastIndex) {
			return null;
		}

		var pageIndex = (index - firstIndex) / itemsPerPage;
		var itemIndex = (index - firstIndex) % itemsPerPage;

		return pages[pageIndex][itemIndex];
	}

	/// <summary>
	/// Runs the action on every pooled object, active or not, in current page order; does nothing
	/// before Init.
	/// </summary>
	public void UpdateItems(Action<GameObject> action) {
		if (pages != null) {
			for (int p = 0; p < numberOfPages; p++) {
				for (int i = 0; i < itemsPerPage; i++) {
					action(pages[p][i]);
				}
			}
		}
	}

	/// <summary>
	/// Can run again: existing pages are kept and only grown to the new itemsPerPage. populateItems
	/// should be set first, or every item stays hidden.
	/// </summary>
	public void Init() {
		if (arrangement == UIGrid.Arrangement.Vertical) {
			scrollView.movement = UIScrollView.Movement.Vertical;
			// Rounding up counts a partly visible row; e.g. height 500 with cells 120 gives 5 per
			// page.
			itemsPerPage = Mathf.CeilToInt(panel.height / cellSize.y);
		}
		else {
			scrollView.movement = UIScrollView.Movement.Horizontal;
			itemsPerPage = Mathf.CeilToInt(panel.width / cellSize.x);
		}

		if (pages == null) {
			pages = new List<List<GameObject>>();
		}

		for (int p = 0; p < numberOfPages; p++) {
			if (p >= pages.Count) {
				pages.Add(new List<GameObject>());
			}

			for (int i = pages[p].Count; i < itemsPerPage; i++) {
				var item = CreateItem();
				pages[p].Add(item);
			}
		}

		// Clear indexes up to itemsPerPage in each page, so the pages must already be filled
		// above.
		Clear();

		currentPage = 1;
		firstIndex = 0;
		lastIndex = firstIndex + itemsPerPage * numberOfPages;

		for (int p = 0; p < numberOfPages && populateItems != null; p++) {
			var populated = populateItems(itemsPerPage * p, itemsPerPage, pages[p]);

			for (int i = 0; i < pages[p].Count; i++) {
				var active = i < populated;
				pages[p][i].gameObject.SetActive(active);
			}
		}

		SortItems();

		if (scrollBar != null) {
			// Hidden until UpdateScrollBar sets alpha back to 1.
			scrollBar.alpha = 0;
		}
	}

	public void Clear() {
		for (int p = 0; p < numberOfPages; p++) {
			for (int i = 0; i < itemsPerPage; i++) {
				var item = pages[p][i];

				item.SetActive(false);
			}
		}

		JumpToTop();
	}

	/// <summary>
	/// Moves by exactly the current clip offset so it returns to zero; the horizontal value is
	/// negated to match AdjustScrollPosition's sign convention.
	/// </summary>
	public void JumpToTop() {
		float distanceToTop = 0;

		if (arrangement == UIGrid.Arrangement.Vertical) {
			distanceToTop = panel.clipOffset.y;
		} else {
			distanceToTop = -panel.clipOffset.x;
		}

		AdjustScrollPosition(distanceToTop);
	}

	bool isInfinite => totalNumberOfItems == 0;

	/// <summary>
	/// Index of the last page holding real items; e.g. 25 items at 10 per page gives 2. Unbounded
	/// lists use int.MaxValue so clamps never bind.
	/// </summary>
	int lastPage => totalNumberOfItems == 0 ?
		int.MaxValue : (totalNumberOfItems - 1) / itemsPerPage;

	/// <summary>
	/// Computes the target scroll distance, clamps it to the content bounds, and picks the page
	/// holding it. firstIndex is then set one page earlier, so the target lands in the middle
	/// loaded page. Finally the clip offset is set relative to the new firstIndex.
	/// </summary>
	public void JumpToItem(int index, bool shouldCenterItem = true) {
		if (populateItems == null) {
			return;
		}

		bool isHorizontal = arrangement == UIGrid.Arrangement.Horizontal;

		float scrollPos;
		float rectBoundCenter, maxRectBoundCenter, rectBoundCenterAtEdge;
		float distanceFromEdge;
		int page;

		Vector3 localPos = panel.transform.localPosition;

		if (isHorizontal) {
			var itemRectSize = cellSize.x;

			if (shouldCenterItem) {
				scrollPos = index * itemRectSize;
			} else {
				scrollPos = index * itemRectSize + (panel.width - itemRectSize) / 2f;
			}

			maxRectBoundCenter = itemRectSize * totalNumberOfItems - (panel.width / 2f) - itemRectSize / 2f;
			rectBoundCenterAtEdge = (panel.width - itemRectSize) / 2f;
			rectBoundCenter = Mathf.Clamp(scrollPos, rectBoundCenterAtEdge, isInfinite ? float.MaxValue : maxRectBoundCenter);
			page = Mathf.FloorToInt((rectBoundCenter + itemRectSize / 2f) / (itemRectSize * itemsPerPage));

			distanceFromEdge = localPos.x + panel.clipOffset.x;
		} else {
			var itemRectSize = cellSize.y;

			if (shouldCenterItem) {
				scrollPos = index * itemRectSize - (panel.height - itemRectSize) / 2f;
			} else {
				scrollPos = index * itemRectSize;
			}

			maxRectBoundCenter = itemRectSize * totalNumberOfItems - panel.height;
			rectBoundCenter = Mathf.Clamp(scrollPos, 0, isInfinite ? float.MaxValue : maxRectBoundCenter);
			// Vertical example: cell 100, 5 per page, height 500, index 23 not centered gives
			// scrollPos 2300 and page floor((2300+250)/500) = 5, so firstIndex becomes 20 and
			// distanceFromCenter is 300.
			page = Mathf.FloorToInt((rectBoundCenter + panel.height / 2f) / (itemRectSize * itemsPerPage));

			distanceFromEdge = localPos.y + panel.clipOffset.y;
		}

		var tentativeFirstIndex = page > 0 ? page - 1 : 0;

		// On the last page, loading starts two pages earlier so the three pages end at the data's
		// end.
		if (page == lastPage && tentativeFirstIndex > 0) {
			tentativeFirstIndex--;
		}

		firstIndex = tentativeFirstIndex * itemsPerPage;
		lastIndex = firstIndex + itemsPerPage * numberOfPages;

		float distanceFromCenter = rectBoundCenter - firstIndex * (isHorizontal ? cellSize.x : cellSize.y);
		var offset = panel.clipOffset;

		if (isHorizontal) {
			offset.x = distanceFromCenter;
			// Setting position to distanceFromEdge minus the offset keeps their sum, captured
			// before the jump, unchanged.
			localPos.x = distanceFromEdge - offset.x;
		} else {
			offset.y = -distanceFromCenter;
			localPos.y = distanceFromEdge - offset.y;
		}

		panel.clipOffset = offset;
		panel.transform.localPosition = localPos;

		currentPage = Mathf.Clamp(page, 1, lastPage - 1);

		RepopulatePages();
	}

	/// <summary>
	/// Refills all three pages from the current firstIndex without rotating them, after a jump, a
	/// restore or a data change.
	/// </summary>
	public void RepopulatePages() {
		for (int p = 0; p < numberOfPages && populateItems != null; p++) {
			var populated = populateItems(firstIndex + itemsPerPage * p, itemsPerPage, pages[p]);

			for (int i = 0; i < pages[p].Count; i++) {
				var active = i < populated;
				pages[p][i].gameObject.SetActive(active);
			}
		}

		SortItems();
		panel.SetDirty();		

		UpdateScrollBar();
	}

	/// <summary>
	/// Shifts clip offset and local position by equal, opposite amounts, so the visible window
	/// holds its place while content coordinates move.
	/// </summary>
	void AdjustScrollPosition(float adjustment) {
		var offset = panel.clipOffset;
		var currentPosition = panel.transform.localPosition;

		if (arrangement == UIGrid.Arrangement.Vertical) {
			offset.y -= adjustment;
			currentPosition.y += adjustment;
		} else {
			offset.x += adjustment;
			currentPosition.x -= adjustment;
		}

		panel.clipOffset = offset;
		panel.transform.localPosition = currentPosition;
	}

	/// <summary>
	/// Names each pooled object after its data index so the grid's alphabetic sort matches the data
	/// order.
	/// </summary>
	void SortItems() {
		var itemIndex = firstIndex;
		
		foreach(var page in pages) {
			foreach(var item in page) {
				item.name = string.Format("Item{0:000000}", itemIndex);
				itemIndex++;
			}
		}

		grid.Reposition();
	}

	float pageSize => arrangement == UIGrid.Arrangement.Vertical ?
		cellSize.y * itemsPerPage : cellSize.x * itemsPerPage;

	/// <summary>
	/// Returns the absolute page index under the panel's middle. Example: firstIndex 20, 5 per
	/// page, clip y -300, height 500 gives 4 + floor(550/500) = 5.
	/// </summary>
	int FindMostVisiblePage() {
		var firstPage = firstIndex / itemsPerPage;
		return arrangement == UIGrid.Arrangement.Vertical ?
			firstPage + Mathf.FloorToInt((panel.height / 2 - panel.clipOffset.y) / pageSize) :
			firstPage + Mathf.FloorToInt((cellSize.x / 2 + panel.clipOffset.x) / pageSize) ;
	}

	void Update() {
		if (populateItems == null) {
			return;
		}

		// Positive means moving forward through the list; the horizontal momentum is negated to
		// match.
		var verticalMomentum = arrangement == UIGrid.Arrangement.Vertical ?
			scrollView.currentMomentum.y : -scrollView.currentMomentum.x;

		var newPage = FindMostVisiblePage();

		// Unlike the lastPage property, this gives 0 for an unbounded list, which the isInfinite
		// check then bypasses.
		var lastPage = totalNumberOfItems > 0 ? (totalNumberOfItems - 1) / itemsPerPage : 0;
		bool isInfinite = totalNumberOfItems == 0;

		if (newPage != currentPage && newPage > 0) {
			if (newPage < lastPage || isInfinite) {
				int consecutiveMovements;

				// Each step recycles the first page for items from lastIndex onward and moves it
				// to the end. The cap of 50 steps per frame also applies after errors, because
				// continue still advances the counter.
				for (consecutiveMovements = 0; (isInfinite || lastIndex < totalNumberOfItems) && newPage > currentPage &&
					verticalMomentum > 0 && consecutiveMovements < 50; consecutiveMovements++) {
					var page = pages.First();
					var populated = populateItems(lastIndex, itemsPerPage, page);

					if (populated <= 0 || populated > itemsPerPage) {
						Debug.LogError("populateItems callback behaves incorrectly! returned: " +
							populated + " expected something between 1 and " + itemsPerPage);
						continue;
	 				}

					for (int i = 0; i < page.Count; i++) {
						var active = i < populated;
						page[i].gameObject.SetActive(active);
					}

					pages.Add(page);
					pages.RemoveAt(0);

					firstIndex += itemsPerPage;
					lastIndex += itemsPerPage;

					SortItems();
					// The grid moved every item up by one page, so the view moves back by the same
					// amount.
					AdjustScrollPosition(-pageSize);
					panel.SetDirty();

					++currentPage;
				}

				// Needs at least one full page before firstIndex. Earlier pages are always full,
				// which is why anything short of itemsPerPage is rejected.
				for (consecutiveMovements = 0; firstIndex >= itemsPerPage && newPage < currentPage &&
					verticalMomentum < 0 && consecutiveMovements < 50; consecutiveMovements++) {
					var page = pages.Last();
					var lastItemsNum = populateItems(firstIndex - itemsPerPage, itemsPerPage, page);

					if (lastItemsNum != itemsPerPage) {
						Debug.LogError("populateItems callback behaves incorrectly! returned: " +
							lastItemsNum + " expected: " + itemsPerPage);
						continue;
					}

					for (int i = 0; i < page.Count; i++) {
						page[i].gameObject.SetActive(true);
					}

					pages.Insert(0, page);
					pages.RemoveAt(numberOfPages);

					firstIndex -= itemsPerPage;
					lastIndex -= itemsPerPage;

					SortItems();
					AdjustScrollPosition(pageSize);
					panel.SetDirty();
					
					--currentPage;
				}
			}
		}

		UpdateScrollBar();
	}

	/// <summary>
	/// The bar value is the distance scrolled divided by the scrollable distance. Example: 100
	/// items of 100 in a 500 panel gives 9500; firstIndex 20 with clip y -300 gives 2300, about
	/// 0.24.
	/// </summary>
	void UpdateScrollBar() {
		if (scrollBar != null) {
			var isVertical = arrangement == UIGrid.Arrangement.Vertical;
			var scrollAbsolutePos = isVertical ? totalNumberOfItems * cellSize.y - panel.height :
				totalNumberOfItems * cellSize.x - panel.width;
			// The scroll bar math uses the cell size along the scroll axis.
			var currentAbsolutePos = isVertical ? firstIndex * cellSize.y - panel.clipOffset.y :
				firstIndex * cellSize.x + panel.clipOffset.x;

			scrollBar.alpha = 1;
			scrollBar.value = currentAbsolutePos / scrollAbsolutePos;
		}
	}

	/// <summary>
	/// The UIDragScrollView lets a drag that starts on an item move this scroll view; the item
	/// starts inactive until it is populated.
	/// </summary>
	private GameObject CreateItem() {
		var item = Instantiate(itemTemplate);

		GameObjectTools.AddChild(grid.transform, item.transform);

		var dragScroll = item.GetComponent<UIDragScrollView>();
		if (dragScroll == null) {
			dragScroll = item.AddComponent<UIDragScrollView>();
		}
		dragScroll.scrollView = scrollView;
		item.SetActive(false);

		return item;
	}
}
