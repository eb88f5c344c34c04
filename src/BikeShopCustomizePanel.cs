/*
 * Drives the customization area of a bike shop page: the skin grid, a buy button under the
 * selected skin, and the notice for locked skins. Init must run first: it takes the scroll view's
 * springs, fills the grid and selects the equipped skin. OnSelectItem equips owned skins, sets up
 * a price or video button for unlocked ones, or shows the unlock requirement for locked ones. It
 * then passes the skin to the bike preview and can scroll the view so the buy button fits. Update
 * switches those springs off while the user drags or the menu changes.
 */
using UnityEngine;
using System.Linq;

public class BikeShopCustomizePanel : MonoBehaviour 
{
	public UIPanel customizationPanel;
	public UIScrollView scrollView;
	public BikeShopCustomizeGrid itemScroll { get; private set;}
	public Transform customizationTransform;
	public TurboLabel buyCustomizationLabel;
	public Animator buyButtonAnimator;
	public BikeShopItem bikeShopItem;
	[SerializeField] GameObject buyButtonRoot;
	[SerializeField] UIButton buyButton;
	[SerializeField] Transform buyButtonPushPosition;
	[SerializeField] GameObject skinLocked;
	[SerializeField] TurboLabel skinRequirementLabel;

	private VirtualItems.VirtualBikeItem bikeItem;

	private SpringPanel buyButtonSpring;
	private SpringPanel restrictScrollBoundsSpring;

	private bool isButtonShowing = false;

	private bool isInitialized = false;

	public void Init(VirtualItems.VirtualBikeItem bikeItem)
	{
		this.bikeItem = bikeItem;

		buyButtonRoot.SetActive(false);

		SpringPanel[] springs = scrollView.GetComponents<SpringPanel>();
		// Roles come from component order: the first SpringPanel keeps the view within bounds and
		// the second pushes it for the buy button. With fewer than two, this indexing throws
		// IndexOutOfRangeException.
		restrictScrollBoundsSpring = springs[0];
		buyButtonSpring = springs[1];
		buyButtonSpring.enabled = false;
		
		itemScroll = customizationPanel.GetComponent<BikeShopCustomizeGrid>();
		itemScroll.Populate(bikeItem);
		
		UpdateCustomizations();

		// Update does nothing until this is set, because the springs are still null before Init.
		isInitialized = true;
	}

	void OnEnable()
	{
		// Null until Init. On re-enable any pending buy-button push is cancelled and normal bounds
		// restriction is restored.
		if(buyButtonSpring != null)
		{
			buyButtonSpring.enabled = false;
			scrollView.restrictWithinPanel = true;
		}

		// Replays the shown state recorded by the last OnSelectItem.
		if(isButtonShowing)
		{
			buyButtonAnimator.SetBool("showButton", true);
			buyButtonAnimator.Play("Show button");
		}
	}

	public void UpdateCustomizations()
	{
		itemScroll.UpdateItems();
		if(itemScroll.highlightedButton != null)
		{
			OnSelectItem(itemScroll.highlightedButton.item);
		}
		customizationTransform.gameObject.SetActive(bikeItem.isOwned);
	}

	public void OnSelectItem(VirtualItems.VirtualBikeCustomizeItem item)
	{
		// Captures whether the button was already visible before this selection. This decides
		// between the Change and Reset triggers and setting showButton.
		isButtonShowing = buyButtonAnimator.isInitialized && buyButtonAnimator.GetBool("showButton");
		if (item.isOwned)
		{
			if (buyButtonAnimator.isInitialized)
			{
				buyButtonAnimator.SetBool("showButton", false);
			}

			item.Equip();
			buyButtonRoot.SetActive(false);
			skinLocked.SetActive(false);
		}
		else if (item.isUnlocked)
		{
			// Adjust Buy button panel to be under selected skin button
			if (buyButtonAnimator.isInitialized)
			{
				if (isButtonShowing)
				{
					// The button is already showing: if the buy root is active it plays Change,
					// and if a locked skin hid the root it plays Reset.
					if (buyButtonRoot.gameObject.activeSelf)
					{
						buyButtonAnimator.SetTrigger("Change");
					}
					else
					{
						buyButtonAnimator.SetTrigger("Reset");
					}
				}
				else
				{
					buyButtonAnimator.SetBool("showButton", true);
				}
			}

			if (item.isAdVideoReward)
			{
				if (MonoSingleton<AdManager>.instance.hasRewardedVideo)
				{
					buyButton.isEnabled = true;
					buyCustomizationLabel.text = "<sprite name=video> " + Language.GetTranslatedText("VIRTUALITEM_WATCHVIDEO_PRICETAG");
				}
				else
				{
					buyButton.isEnabled = false;
					buyCustomizationLabel.text = Language.GetTranslatedText("MENU_ENDSCREEN_WATCHTRAILER_NOTRAILER");
				}
			}
			else
			{
				buyButton.isEnabled = true;
				buyCustomizationLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", item.price.turboLabelString);
			}
			buyButtonRoot.SetActive(true);

			skinLocked.SetActive(false);
		}
		else
		{			
			// The animated panel is still shown for a locked skin, but the buy root is hidden and
			// the lock notice takes its place.
			if (buyButtonAnimator.isInitialized)
			{
				if (isButtonShowing)
				{
					buyButtonAnimator.SetTrigger("Reset");
				}
				else
				{
					buyButtonAnimator.SetBool("showButton", true);
				}
			}

			buyButtonRoot.SetActive(false);
			skinLocked.SetActive(true);

			// A level requirement takes precedence. Otherwise only the first menu item requirement
			// is used, looked up as a BossItem to name the boss.
			if (item.levelRequirement.HasValue)
			{
				skinRequirementLabel.text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_REACH_LEVEL", new object[]{item.levelRequirement});
			}
			else if (item.menuItemRequirements.Length > 0)
			{
				string bossName = item.menuItemRequirements[0];
				BossItem boss = MonoSingleton<MainMenuItemList>.instance.GetItem(bossName) as BossItem;
				string localizedBossName = Language.GetTranslatedText(boss.boss.name);
				skinRequirementLabel.text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_COMPLETE_BOSS", localizedBossName);
			}
		}
		
		// Re-read after the changes above, so the scroll adjustment runs only when the button ends
		// up showing.
		isButtonShowing = buyButtonAnimator.isInitialized && buyButtonAnimator.GetBool("showButton");

		bikeShopItem.SetBikeSkin(item);

		if (isButtonShowing)
		{
			// Adjust the Buy Button to be inside the scroll view
			BikeShopCustomizeButton button = itemScroll.highlightedButton;

			// Convert the button's world position into the push position's parent space
			float buttonY = buyButtonPushPosition.parent.InverseTransformPoint(button.transform.position).y;
			float pos = buyButtonPushPosition.localPosition.y;
			// Scrolls only when the push position lies above the button. For example, pos 100 and
			// buttonY 40 raise the spring target to the current scroll y plus 60. The bounds
			// spring is switched off so it does not pull the view back.
			if (pos > buttonY)
			{
				buyButtonSpring.target = new Vector3(0, scrollView.transform.localPosition.y + (pos - buttonY), 0);
				buyButtonSpring.enabled = true;
				restrictScrollBoundsSpring.enabled = false;
			}
		}
	}

	void Update()
	{
		if (!isInitialized)
			return;

		// Cancel out of button placement if we're transitioning to a different menu.
		if (MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			// Both springs stop during a menu transition so that neither moves the view
			// mid-transition.
			buyButtonSpring.enabled = false;
			restrictScrollBoundsSpring.enabled = false;
			return;
		}

		if (scrollView.isDragging)
		{
			// A user drag cancels the buy-button push.
			buyButtonSpring.enabled = false;
		}
		
		// Make sure we are not still on a leftover restrictBounds spring from Buy Button
		if (buyButtonSpring.enabled)
		{
			// Keeps the bounds spring off for as long as the buy-button spring is moving the view.
			restrictScrollBoundsSpring.enabled = false;
		}
	}
}
