/*
 * Draws one skin tile in the rider customize shop. Init binds the tile to an item and to the
 * rider's atlas, and UpdateState redraws the price, highlight, level text, lock and tint from the
 * item. PlayPurchaseParticles plays its particles when they are assigned. The grid clones these
 * tiles from a template and calls UpdateState after changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RiderShopCustomizeButton : MonoBehaviour {
	[SerializeField] MenuButton selectButton;
	[SerializeField] TurboLabel priceLabel;
	[SerializeField] UISprite highlightedSprite;
	[SerializeField] UISprite skinSprite;
	[SerializeField] GameObject lockedRoot;
	[SerializeField] TurboLabel levelRequirementLabel;
	[SerializeField] ParticleSystem purchaseParticles;

	[NonSerialized] public bool isHighlighted;

	public VirtualItems.VirtualRiderCustomizeItem item { get; private set; }

	public static UIAtlas LoadAtlas(VirtualItems.VirtualRiderItem rider) {
		var atlas = GameResources.Load<UIAtlas>("Atlases/" + rider.id + "Atlas");
		atlas.SetTextureQuality();
		return atlas;
	}

	public void Init(VirtualItems.VirtualRiderCustomizeItem item, UIAtlas atlas) {
		this.item = item;

		name = item.id;
		if (selectButton != null) {
			// The button's arguments carry the rider id first, then the item id.
			selectButton.arguments = new List<string> {item.rider.id, item.id};
		}

		skinSprite.atlas = atlas;
		skinSprite.spriteName = item.id;
	}

	public void UpdateState() {
		item.UpdateUnlockedState();

		// The price shows only for an unlocked, unowned item that is not the rider's default. Its
		// icon is video for ad rewards, gold when a gold price is set, and cash otherwise.
		bool showPrice = !item.isOwned && item.isUnlocked && item != item.rider.defaultCustomizable;
		if (showPrice) {
			if (item.isAdVideoReward) {
				priceLabel.fontSizeMax = 380;
				priceLabel.text = "<sprite name=video>";
			} else if (item.price.goldAmount > 0) {
				priceLabel.text = "<sprite name=gold>";
			} else {
				priceLabel.text = "<sprite name=cash>";
			}
		}
		priceLabel.gameObject.SetActive(showPrice);
		highlightedSprite.gameObject.SetActive(isHighlighted);

		// Items without a level requirement get an empty label rather than a hidden one.
		levelRequirementLabel.text = item.levelRequirement.HasValue
			? Language.GetTranslatedText("POPUP_LEVELUP_LEVEL", item.levelRequirement.Value)
			: string.Empty;

		bool isUnlocked = item.isUnlocked;
		lockedRoot.gameObject.SetActive(!isUnlocked);
		skinSprite.color = item.isBlackedOut ? BikeShopCustomizeButton.lockedColor : Color.white;
	}

	public void PlayPurchaseParticles() {
		if (purchaseParticles != null) {
			purchaseParticles.Play();
		}
	}
}
