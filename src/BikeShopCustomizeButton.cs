/*
 * One selectable skin tile in a bike's customization grid. Init binds the tile to a skin item,
 * names the object after the item id, sets the select button's arguments to the bike id and the
 * item id, and takes its sprite from a per-bike atlas loaded by LoadAtlas. UpdateState refreshes
 * the item's unlock state, then sets the price icon, highlight, level requirement, lock overlay
 * and darkened tint. Setting isHighlighted re-runs UpdateState only when the value actually
 * changes.
 */
using UnityEngine;
using VirtualItems;

public class BikeShopCustomizeButton : MonoBehaviour
{
	public static readonly Color lockedColor = new Color(0.3f, 0.3f, 0.3f, 1);

	[SerializeField] MenuButton selectButton;
	[SerializeField] TurboLabel priceLabel;
	[SerializeField] UISprite highlightedSprite;
	[SerializeField] UISprite skinSprite;
	[SerializeField] GameObject lockedRoot;
	[SerializeField] TurboLabel levelRequirementLabel;
	[SerializeField] ParticleSystem purchaseParticles;

	private bool m_isHighlighted = false;

	public bool isHighlighted
	{
		get { return m_isHighlighted; }
		set
		{
			if (value != m_isHighlighted)
			{
				m_isHighlighted = value;
				UpdateState();
			}
		}
	}

	public VirtualBikeCustomizeItem item { get; private set; }

	public static UIAtlas LoadAtlas (VirtualBikeItem bike)
	{
		// The atlas path is built from the bike id, so bike id "b1" loads "Atlases/b1Atlas".
		UIAtlas atlas = GameResources.Load<UIAtlas>("Atlases/" + bike.id + "Atlas");
		atlas.SetTextureQuality();
		return atlas;
	}

	public void Init (VirtualBikeItem bike, VirtualBikeCustomizeItem item, UIAtlas atlas)
	{
		this.item = item;
		name = item.id;
		if(selectButton != null)
		{
			selectButton.arguments = new System.Collections.Generic.List<string>() {bike.id, item.id};
		}
		skinSprite.atlas = atlas;
		skinSprite.spriteName = item.id;
	}

	public void UpdateState ()
	{
		item.UpdateUnlockedState ();
		// A price icon appears only for unowned, unlocked skins that are not the bike's default.
		// The icon is the video sprite for ad rewards, otherwise gold when the gold amount is
		// above zero, otherwise cash.
		bool showPrice = !item.isOwned && item.isUnlocked && item != item.bike.defaultCustomizable;
		if(showPrice)
		{
			if(item.isAdVideoReward)
			{
				priceLabel.fontSizeMax = 380;
				priceLabel.text = "<sprite name=video>";
			}
			else if(item.price.goldAmount > 0)
			{
				priceLabel.text = "<sprite name=gold>";
			}
			else
			{
				priceLabel.text = "<sprite name=cash>";
			}
		}
		priceLabel.gameObject.SetActive(showPrice);
		highlightedSprite.gameObject.SetActive(isHighlighted);
		// The label is left empty when the item has no level requirement.
		levelRequirementLabel.text = item.levelRequirement.HasValue ? Language.GetTranslatedText("POPUP_LEVELUP_LEVEL", item.levelRequirement.Value) : string.Empty;
		lockedRoot.gameObject.SetActive(!item.isUnlocked);
		skinSprite.color = item.isBlackedOut ? lockedColor : Color.white;
	}

	public void PlayPurchaseParticles ()
	{
		if(purchaseParticles != null)
		{
			purchaseParticles.Play ();
		}
	}
}
