/*
 * Runs the horizontally paged bike shop, with one screen-sized cell per bike. Init sizes the grid
 * to the menu screen and creates a full page only for the equipped bike, loading its skin at once.
 * Every other bike gets an empty filler panel, and the drag collider is sized to span all cells.
 * Each LateUpdate finds the page under the view, publishes its bike and customize panel, plays a
 * swipe sound on page change, starts at most one async skin load while nothing moves, and replaces
 * fillers near the current page with real pages. Update completes finished loads, and shopPages
 * maps each bike and its premium version to its page.
 */
using System.Collections.Generic;
using UnityEngine;
using VirtualItems;

[RequireComponent(typeof(UIPanel))]
public class BikeShopGrid : MonoBehaviour
{
	[SerializeField] UIScrollView scrollView;
	[SerializeField] SpringPanel spring;

	private Vector2 cellSize;
	public Dictionary<VirtualBikeItem, BikeShopPage> shopPages = new Dictionary<VirtualBikeItem, BikeShopPage>();
	public BikeShopPage bikeTemplate;
	public UIGrid grid;
	public UIScrollBar scrollBar;

	[System.NonSerialized]
	public BikeShopItem activeBikeItem;
	[System.NonSerialized]
	public BikeShopCustomizePanel activeCustomizePanel;
	
	[SerializeField] UIPanel panel;
	private float scrollStartX;
	private float scrollTargetX;
	private float scrollDistanceX;
	private bool shouldScrollToBike = true;
	private bool isInitialized = false;

	private bool canScrollToBike
	{
		get
		{
			// Bike numbers are 1-based, so number 3 maps to index 2, which is valid only once the
			// grid has at least three children.
			int i = MonoSingleton<VirtualItemList>.instance.currentBike.number - 1;
			return i >= 0 && i < grid.GetChildList().Count;
		}
	}

	private BikeShopPage.AsyncLoad asyncBikeSkinLoad = null;
	public bool isLoadingBikeSkin { get { return (asyncBikeSkinLoad != null); } }
	private RiderShopItem.AsyncLoad asyncBackgroundRiderSkinLoad = null;

	private List<Transform> childList;

	public bool isMoving
	{
		get
		{
			// Counts as moving during menu transitions, drags, leftover momentum above 0.001, or
			// while the spring animates. Skin loads and neighbour page creation wait for this to
			// be false.
			float xVelocity = Mathf.Abs(scrollView.currentMomentum.x);
			return MonoSingleton<MenuSystem>.instance.IsTransitioning()
				|| scrollView.isDragging
				|| xVelocity > 0.001f
				|| spring.enabled;
		}
	}

	public void Init()
	{
		UIRoot uiRoot = MonoSingleton<MenuSystem>.instance.FindUIRoot();
		float width = Platform.GetMenuScreenWidth(uiRoot);
		float height = Platform.GetMenuScreenHeight(uiRoot);
		cellSize = new Vector2(width, height);
		panel.baseClipRegion = new Vector4(0, 0, width, height);
		grid.sorting = UIGrid.Sorting.None;
		grid.cellWidth = cellSize.x;
		grid.cellHeight = cellSize.y;
		
		List<VirtualBikeItem> bikes = MonoSingleton<VirtualItemList>.instance.bikes;
		scrollBar.numberOfSteps = bikes.Count;
		scrollBar.GetComponent<ShopScrollDots>().Init(bikes.Count);
		for (int i = 0; i < bikes.Count; i++)
		{
			VirtualBikeItem bikeItem = bikes[i];
			if (bikeItem.isEquipped)
			{
				BikeShopPage bikeShopPage = CreatePage(i);
				bikeShopPage.LoadBikeSkinNow();
			}
			else
			{
				// The filler holds a cell so that grid order and indices match the bikes list
				// until CreatePage replaces it.
				GameObject filler = new GameObject("Filler " + i);
				UIPanel filledPanel = filler.AddComponent<UIPanel>();
				filledPanel.clipping = UIDrawCall.Clipping.ConstrainButDontClip;
				filledPanel.baseClipRegion = new Vector4(0, 0, grid.cellWidth, grid.cellHeight);
				filledPanel.clipOffset = Vector2.zero;
				filler.transform.SetParent(grid.transform, false);
			}
		}
		bikeTemplate.gameObject.SetActive(false);

		grid.Reposition();
		childList = grid.GetChildList();

		// Panel size
		panel.baseClipRegion = new Vector4(0, 0, width, height);
		scrollView.ResetPosition();
		BoxCollider scrollBox = grid.GetComponent<BoxCollider>();
		// The collider spans every cell and is centred halfway between the first and last cell
		// positions. For example, 5 cells of width 1024 give a width of 5120 and a centre x of
		// (5120 - 1024) / 2 = 2048.
		float gridWidth = childList.Count * cellSize.x;
		scrollBox.size = new Vector3(gridWidth, grid.cellHeight, 1);
		scrollBox.center = new Vector3((gridWidth - grid.cellWidth) / 2.0f, -60, 0);

		isInitialized = true;
	}

	private BikeShopPage CreatePage(int index)
	{
		Vector3 position = Vector3.zero;
		// Replaces the filler at this index and keeps its local position. DestroyImmediate removes
		// it at once so the sibling index and refreshed child list below no longer include it.
		if (childList != null && index < childList.Count)
		{
			GameObject oldObj = childList[index].gameObject;
			position = oldObj.transform.localPosition;
			DestroyImmediate(oldObj);
		}
		BikeShopPage bikeShopPage = Instantiate(bikeTemplate);
		List<VirtualBikeItem> bikes = MonoSingleton<VirtualItemList>.instance.bikes;
		VirtualBikeItem bikeItem = bikes[index];
		bikeShopPage.gameObject.SetActive(true);
		bikeShopPage.Init(bikeItem);
		bikeShopPage.transform.localPosition = position;
		bikeShopPage.transform.SetParent(grid.transform, false);
		// Restores the page to its bike's slot so grid order still matches the bikes list.
		bikeShopPage.transform.SetSiblingIndex(index);
		
		shopPages[bikeItem] = bikeShopPage;
		if (bikeItem.hasPremiumVersion)
		{
			// A premium variant shares the regular bike's page, so either item finds the same
			// page.
			shopPages[(VirtualBikeItem)bikeItem.premiumBike] = bikeShopPage;
		}

		// The cached list is refreshed because a child was just replaced.
		childList = grid.GetChildList();
		return bikeShopPage;
	}

	public void UpdateItems()
	{
		foreach (Transform child in childList)
		{
			// Destroyed children compare equal to null in Unity and are skipped. Filler cells have
			// no BikeShopPage and are skipped too.
			if (child == null) continue;

			BikeShopPage page = child.GetComponent<BikeShopPage>();
			if (page != null)
			{
				page.UpdatePage();
			}
		}
	}

	void Update ()
	{
		// A finished load is applied here, and clearing the field lets LateUpdate start the next
		// one.
		if(asyncBikeSkinLoad != null && asyncBikeSkinLoad.isDone)
		{
			asyncBikeSkinLoad.page.LoadBikeSkinNow();
			asyncBikeSkinLoad = null;
		}

		if(asyncBackgroundRiderSkinLoad != null && asyncBackgroundRiderSkinLoad.isDone)
		{
			asyncBackgroundRiderSkinLoad.page.LoadRiderSkinNow();
			asyncBackgroundRiderSkinLoad = null;
		}
	}
	
	private int currentItemIndex = -1;
	void LateUpdate()
	{
		// Checked before isInitialized and retried every frame until the current bike's index
		// exists in the grid.
		if (shouldScrollToBike && canScrollToBike)
		{
			ScrollToEquippedBike(true);
			shouldScrollToBike = false;
		}

		if (!isInitialized)
			return;

		// Converts the clip offset into cells plus one half, so truncation picks the nearest page.
		// For example, cell 1024 and clip x 1600 give (1600 + 512) / 1024 = 2.06, which is page 2.
		float offset = (scrollView.panel.clipOffset.x + cellSize.x * 0.5f) / cellSize.x;
		int pageIndex = (int)offset;
		pageIndex = Mathf.Clamp(pageIndex, 0, childList.Count - 1);
		Transform page = childList[pageIndex];
		BikeShopPage bikeShopPage = page.GetComponent<BikeShopPage>();
		if (bikeShopPage != null)
		{
			activeBikeItem = bikeShopPage.regularBike;
			activeCustomizePanel = bikeShopPage.customizePanel;
		}

		if (pageIndex != currentItemIndex)
		{
			// currentItemIndex starts at -1, so the first page assignment plays no swipe sound.
			if (currentItemIndex != -1)
			{
				// page changed:
				MonoSingleton<GameSoundManager>.instance.PlayBikeShopSwipe();
			}
			currentItemIndex = pageIndex;
		}

		bool isTransitioning = MonoSingleton<MenuSystem>.instance.IsTransitioning();
		bool isMoving = this.isMoving;
		
		// Load next thing
		if (asyncBikeSkinLoad == null && !isMoving)
		{
			// The only preload offset is 0, so just the current page loads. Its bike skin loads
			// first, then its background rider skin, and the break limits this to one request per
			// frame.
			int[] preloads = new int[]{ 0 };
			for(int i = 0; i < preloads.Length; i++)
			{
				int index = pageIndex + preloads[i];
				if(index < 0)
					continue;
				if(index >= childList.Count)
					continue;
				Transform nextPageTransform = childList[index];
				BikeShopPage nextPage = nextPageTransform.GetComponent<BikeShopPage>();
				if(nextPage != null && !nextPage.isBikeSkinLoaded)
				{
					asyncBikeSkinLoad = nextPage.LoadBikeSkinAsync ();
					break;
				}
				if (nextPage != null && nextPage.backgroundRiderPage != null && !nextPage.backgroundRiderPage.riderShopItem.isRiderSkinLoaded)
				{
					asyncBackgroundRiderSkinLoad = nextPage.backgroundRiderPage.riderShopItem.LoadRiderSkinAsync();
					break;
				}
			}
		}

		for (int i = 0; i < childList.Count; i++)
		{
			Transform currentPage = childList[i];
			BikeShopPage bikeShopPage2 = currentPage.GetComponent<BikeShopPage>();
			// Pages within one cell of the current page count as visible.
			bool visible = i.IsWithin(pageIndex - 1, pageIndex + 1); //-1 is to load the last bike model

			if (visible && bikeShopPage2 == null && !isTransitioning)
			{
				// centerOffset is the distance in cells between page i's centre and the view. At
				// offset 2.06, page 2 is 0.44 away and is created, while page 3 is 1.44 away and
				// waits until the current page's skin is loaded and the view is still.
				float centerOffset = Mathf.Abs(i + 0.5f - offset);
				if(centerOffset < 0.95f || ((bikeShopPage != null) && bikeShopPage.isBikeSkinLoaded && !isMoving))
				{
					bikeShopPage2 = CreatePage(i);
				}
			}
			
			if (bikeShopPage2 != null)
			{
				// Pages farther than one cell from the current page get ShowPage(false).
				bikeShopPage2.ShowPage(visible);
			}
		}
	}

	public void ScrollToEquippedBike(bool instant = false)
	{
		// Setting the index here means the next LateUpdate sees no page change and plays no swipe
		// sound.
		currentItemIndex = MonoSingleton<VirtualItemList>.instance.currentBike.number - 1;

		Vector2 pos = scrollView.GetDesiredScrollPosition(grid, currentItemIndex);
		
		if (instant)
		{
			scrollView.SetScrollPosition(pos);
			grid.GetComponent<UICenterOnChild>().Recenter();
		}
		else
		{
			// Without instant, a spring animates the panel to the negated x position at strength
			// 12.
			SpringPanel.Begin(base.gameObject, new Vector3(-pos.x, 0, 0), 12);
		}
	}
}
