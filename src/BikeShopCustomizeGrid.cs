/*
 * Builds and tracks the skin tiles for one bike. Populate clones the template once per
 * customizable with one shared atlas, lays out the grid, caches its children and hides the
 * template. It must run before UpdateItems, which walks that cached list. UpdateItems clears the
 * highlight, refreshes each tile and re-highlights the equipped tile, and OnSelectButton keeps
 * exactly one tile highlighted.
 */
using System.Collections.Generic;
using UnityEngine;
using VirtualItems;

[RequireComponent(typeof(UIPanel))]
public class BikeShopCustomizeGrid : MonoBehaviour
{
	[SerializeField] GameObject itemTemplate;
	[SerializeField] UIGrid grid;

	private List<Transform> childList;

	[System.NonSerialized]
	public BikeShopCustomizeButton highlightedButton;

	public void Populate(VirtualBikeItem bike)
	{
		UIAtlas atlas = BikeShopCustomizeButton.LoadAtlas(bike);
		for(int i = 0; i < bike.customizables.Count; i++)
		{
			GameObject obj = Instantiate(itemTemplate);
			BikeShopCustomizeButton button = obj.GetComponent<BikeShopCustomizeButton>();
			VirtualBikeCustomizeItem item = bike.customizables[i];
			button.Init(bike, item, atlas);
			grid.transform.AddChild(obj.transform);
			obj.SetActive(true);
		} 
		grid.Reposition();
		grid.ConstrainWithinPanel();
		childList = grid.GetChildList ();
		itemTemplate.gameObject.SetActive (false);
	}

	public void UpdateItems ()
	{
		BikeShopCustomizeButton equippedButton = null;
		if (highlightedButton != null)
		{
			highlightedButton.isHighlighted = false;
		}

		highlightedButton = null;
		foreach (Transform child in childList)
		{
			BikeShopCustomizeButton button = child.GetComponent<BikeShopCustomizeButton>();
			button.UpdateState();

			VirtualBikeCustomizeItem item = button.item;
			// If several tiles qualify, the last one in child order becomes the highlighted tile.
			if (item.isUnlocked && item.isOwned && item.isEquipped)
			{
				equippedButton = button;
			}
		}

		if (highlightedButton == null && equippedButton != null)
		{
			OnSelectButton(equippedButton);
		}
	}

	public void OnSelectButton(BikeShopCustomizeButton button)
	{
		if (highlightedButton != null)
		{
			highlightedButton.isHighlighted = false;
		}

		highlightedButton = button;
		highlightedButton.isHighlighted = true;
	}
}
