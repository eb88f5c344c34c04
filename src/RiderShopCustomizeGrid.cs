/*
 * Builds and refreshes the grid of skin buttons for one rider and tracks which button is
 * highlighted. Populate must run first, since it fills childList, which UpdateItems and GetButton
 * iterate. SelectButton only sets flags, and buttons show the change on their next UpdateState.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(UIPanel))]
public class RiderShopCustomizeGrid : MonoBehaviour {
	[SerializeField] GameObject itemTemplate;
	[SerializeField] UIGrid grid;

	[System.NonSerialized] public RiderShopCustomizeButton highlightedButton;

	List<Transform> childList;

	public void Populate(VirtualItems.VirtualRiderItem rider) {
		if (rider.customizables.Count > 1) { // 1 always default, so default doesn't count
			var atlas = RiderShopCustomizeButton.LoadAtlas(rider);

			for (int i = 0; i < rider.customizables.Count; i++) {
				var item = rider.customizables[i];
				// Hidden gift items appear only once they are owned.
				if (item.isHiddenGiftItem && !item.isOwned) {
					continue;
				}
				var obj = Instantiate(itemTemplate);
				var button = obj.GetComponent<RiderShopCustomizeButton>();
				button.Init(item, atlas);
				GameObjectTools.AddChild(grid.transform, obj.transform);
				obj.SetActive(true);
			}
		}

		grid.Reposition();
		grid.ConstrainWithinPanel();
		childList = grid.GetChildList();
		// The template is deactivated only after all cloning, and each clone was switched on
		// individually.
		itemTemplate.gameObject.SetActive(false);
	}

	public void UpdateItems(VirtualItems.VirtualRiderItem rider) {
		RiderShopCustomizeButton equippedRiderSkinButton = null;

		var equippedRiderSkin = PublicProfile.GetMe().GetEquippedRiderSkin(rider);

		foreach (var child in childList) {
			var button = child.GetComponent<RiderShopCustomizeButton>();
			var item = button.item;
			button.UpdateState();
			if (item == equippedRiderSkin) {
				equippedRiderSkinButton = button;
			}
		}

		// The equipped skin is auto-selected only while nothing is highlighted, so an earlier
		// selection survives refreshes. The second UpdateState draws the new highlight.
		if (highlightedButton == null && equippedRiderSkinButton != null) {
			SelectButton(equippedRiderSkinButton);
			equippedRiderSkinButton.UpdateState();
		}
	}

	/// <summary>
	/// Searches by item reference and returns null when no button matches.
	/// </summary>
	public RiderShopCustomizeButton GetButton(VirtualItems.VirtualRiderCustomizeItem item) {
		foreach (var child in childList) {
			var button = child.GetComponent<RiderShopCustomizeButton>();
			if (button.item == item) {
				return button;
			}
		}
		return null;
	}

	public void SelectButton(RiderShopCustomizeButton button) {
		if (highlightedButton != null) {
			highlightedButton.isHighlighted = false;
		}
		if (button != null) {
			highlightedButton = button;
			highlightedButton.isHighlighted = true;
		}
	}
}
