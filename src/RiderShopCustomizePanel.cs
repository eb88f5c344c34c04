/*
 * Drives the customization panel for one rider: Init binds the rider, fills the item grid and
 * takes the scroll view's two SpringPanel components, one for bounds and one for pushing the view.
 * UpdateCustomizations reads the grid's highlighted item and picks one of three states: owned or
 * free-and-unlocked, unlocked for sale, or locked. It sets the buy button, the lock notice and the
 * animator parameters to match. SelectItem highlights an item, refreshes, and when the buy button
 * is showing springs the scroll view up so the selected button clears the push marker.
 * isButtonShowing carries the animator's "showButton" state between these calls and OnEnable.
 * Update does nothing until Init has set isInitialized.
 */
using UnityEngine;
using TMPro;

public class RiderShopCustomizePanel : MonoBehaviour {

	/// <summary>
	/// Set only by Init; UpdateCustomizations dereferences it, so Init must run before any refresh
	/// or selection.
	/// </summary>
	public VirtualItems.VirtualRiderItem riderItem { get; private set; }

	public GameObject root;
	[SerializeField] UIPanel itemScrollPanel;
	[SerializeField] UIScrollView scrollView;
	[SerializeField] TurboLabel buyCustomizationLabel;
	[SerializeField] Animator buyButtonAnimator;
	[SerializeField] GameObject buyButtonRoot;
	[SerializeField] UIButton buyButton;
	[SerializeField] GameObject skinLocked;
	[SerializeField] TurboLabel skinRequirementLabel;
	[SerializeField] Transform buyButtonPushPosition;
	SpringPanel buyButtonSpring;
	SpringPanel restrictScrollBoundsSpring;
	public RiderShopCustomizeGrid itemScrollGrid;
	/// <summary>
	/// Cached copy of the animator's "showButton" bool; OnEnable uses it to play the show animation
	/// again after the panel is re-enabled.
	/// </summary>
	bool isButtonShowing;

	public bool isInitialized;

	public void Init(VirtualItems.VirtualRiderItem rider) {
		this.riderItem = rider;
		this.root.SetActive(true);

		// Relies on component order: the first SpringPanel keeps the view in bounds and the second
		// pushes it for the buy button. Fewer than two components throws here.
		var springs = scrollView.GetComponents<SpringPanel>();
		restrictScrollBoundsSpring = springs[0];
		buyButtonSpring = springs[1];
		buyButtonSpring.enabled = false;

		this.itemScrollGrid.Populate(rider);
		this.UpdateCustomizations();
		this.scrollView.ResetPosition();
		this.scrollView.RestrictWithinBounds(instant: true);
		this.itemScrollPanel.rebuildOnEnable = false;
		this.isInitialized = true;
	}

	void OnEnable() {
		// buyButtonSpring is null until Init, so before Init there is no push to cancel.
		if (buyButtonSpring != null) {
			buyButtonSpring.enabled = false;
			scrollView.restrictWithinPanel = true;
		}

		if (isButtonShowing) {
			this.buyButtonAnimator.SetBool("showButton", true);
			this.buyButtonAnimator.Play("Show button");
		}
	}

	public void UpdateCustomizations() {
		riderItem.UpdateUnlockedState();

		// Snapshot taken before any branch changes the animator, so the branches below can tell
		// whether the button was already visible.
		isButtonShowing = buyButtonAnimator.isInitialized && buyButtonAnimator.GetBool("showButton");

		this.itemScrollGrid.UpdateItems(riderItem);

		if (itemScrollGrid.highlightedButton == null) {
			buyButtonRoot.SetActive(false);
			skinLocked.SetActive(false);
		} else {
			var highlighted = itemScrollGrid.highlightedButton.item;

			var isOwned = highlighted.isOwned;
			var isUnlocked = highlighted.isUnlocked;
			var isFree = highlighted.price.isFree;

			// A free, unlocked item is treated like an owned one: no buy button and no lock
			// notice. Only an item that is actually owned gets equipped.
			if (isOwned || (isUnlocked && isFree)) {
				if (buyButtonAnimator.isInitialized) {
					buyButtonAnimator.SetBool("showButton", false);
				}

				if (isOwned) {
					highlighted.Equip();
				}

				buyButtonRoot.SetActive(false);
				skinLocked.SetActive(false);
			} else if (highlighted.isUnlocked) {
				if (buyButtonAnimator.isInitialized) {
					if (isButtonShowing) {
						// "Change" plays when the buy button is already active and "Reset" plays
						// when it was hidden, for example after a locked item.
						if (buyButtonRoot.gameObject.activeSelf) {
							buyButtonAnimator.SetTrigger("Change");
						} else {
							buyButtonAnimator.SetTrigger("Reset");
						}
					} else {
						buyButtonAnimator.SetBool("showButton", true);
					}
				}

				// For an ad-reward item the button is enabled only while a rewarded video is
				// available. Otherwise it stays disabled with the no-video text.
				if (highlighted.isAdVideoReward) {
					if (MonoSingleton<AdManager>.instance.hasRewardedVideo) {
						buyButton.isEnabled = true;
						buyCustomizationLabel.text = "<sprite name=video> " + Language.GetTranslatedText("VIRTUALITEM_WATCHVIDEO_PRICETAG");
					} else {
						buyButton.isEnabled = false;
						buyCustomizationLabel.text = Language.GetTranslatedText("MENU_ENDSCREEN_WATCHTRAILER_NOTRAILER");
					}
				} else {
					buyButton.isEnabled = true;
					buyCustomizationLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", highlighted.price.turboLabelString);
				}

				buyButtonRoot.SetActive(true);
				skinLocked.SetActive(false);
			} else {
				// Locked branch: the animator is still driven, but buyButtonRoot is turned off and
				// the lock notice shows instead.
				if (buyButtonAnimator.isInitialized) {
					if (isButtonShowing) {
						buyButtonAnimator.SetTrigger("Reset");
					} else {
						buyButtonAnimator.SetBool("showButton", true);
					}
				}

				buyButtonRoot.SetActive(false);
				skinLocked.SetActive(true);

				// A level requirement takes precedence, and only the first menu item requirement
				// is shown. With neither, the label keeps its earlier text.
				if (highlighted.levelRequirement.HasValue) {
					skinRequirementLabel.text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_REACH_LEVEL", highlighted.levelRequirement);
				} else if (highlighted.menuItemRequirements != null && highlighted.menuItemRequirements.Length > 0) {
					var id = highlighted.menuItemRequirements[0];
					var requirementItem = MonoSingleton<MainMenuItemList>.instance.GetItem(id);

					// For a boss requirement, a completed boss gives the buy-character text and an
					// uncompleted one gives the complete-boss text.
					if (requirementItem is BossItem bossItem) {
						var bossName = Language.GetTranslatedText(bossItem.boss.name);

						if (bossItem.isCompleted) {
							skinRequirementLabel.text = Language.GetTranslatedText("MENU_RIDERSHOP_UNLOCK_CRITERION_BUY_CHARACTER", bossName);
						} else {
							skinRequirementLabel.text = Language.GetTranslatedText("MENU_RIDERSHOP_UNLOCK_CRITERION_COMPLETE_BOSS", bossName);
						}
					} else {
						skinRequirementLabel.text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_COMPLETE_ITEM", requirementItem.title);
					}
				}
			}
		}

		// Refreshed again after the branches so SelectItem and OnEnable see the state this call
		// left behind.
		isButtonShowing = buyButtonAnimator.isInitialized && buyButtonAnimator.GetBool("showButton");
	}

	public void SelectItem(VirtualItems.VirtualRiderCustomizeItem item) {
		var button = this.itemScrollGrid.GetButton(item);
		this.itemScrollGrid.SelectButton(button);
		this.UpdateCustomizations();

		if (isButtonShowing) {
			// Button position in the push marker's parent space, compared with the marker's own
			// local y. Example: marker at 40, button at 10 pushes the scroll up by 30.
			var coord = this.buyButtonPushPosition.parent.InverseTransformPoint(button.transform.position);
			var myY = coord.y;
			var otherY = this.buyButtonPushPosition.localPosition.y;
			// Only pushes up: a button already above the marker leaves the scroll untouched.
			if (otherY > myY) {
				this.buyButtonSpring.target = new Vector3(0f, this.scrollView.transform.localPosition.y + (otherY - myY), 0f);
				this.buyButtonSpring.enabled = true;
				// The bounds spring is turned off so it does not pull the view back against the
				// push.
				this.restrictScrollBoundsSpring.enabled = false;
			}
		}
	}

	void Update() {
		if (!this.isInitialized)
			return;

		// A user drag cancels the push spring and gives control back to the scroll view.
		if (this.scrollView.isDragging)
			this.buyButtonSpring.enabled = false;

		// Keeps the bounds spring off while the push runs; nothing here turns it back on.
		if (this.buyButtonSpring.enabled)
			this.restrictScrollBoundsSpring.enabled = false;
	}
}
