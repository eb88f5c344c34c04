using UnityEngine;
using VirtualItems;

/// <summary>
/// After a race: shows the bike a boss race just unlocked, reminds the player of a next bike they
/// can now afford, or, once a bike's pro version is unlocked, offers it fully upgraded. The bike
/// can be bought here; continue goes on to the mini shop or leaves the race.
/// </summary>
public class NewBikeMenu : FollowUpMenu
{
	[SerializeField]
	private BikeShopItem bikeCard;
	[SerializeField]
	private MenuButton buyButton;
	[SerializeField]
	private TurboLabel buyLabel;
	[SerializeField]
	private ParticleSystem purchaseParticles;

	private VirtualBikeItem offer;

	/// <summary>
	/// The pro version of an owned bike was unlocked: the fully upgraded bike is offered.
	/// </summary>
	public void InitFullUpgradeAnimation(VirtualBikeItem bike)
	{
		VirtualBikeItem offer = bike.hasPremiumVersion && !bike.isFullyUpgraded ? bike.premiumBike : null;
		Init("FullUpgrade", bike, offer,
			Language.GetTranslatedText("MENU_NEWBIKE_FULLUPGRADE_TITLE"),
			Language.GetTranslatedText("MENU_NEWBIKE_FULLUPGRADE_MESSAGE", bike.displayName));
	}

	public void InitUnlockAnimation(VirtualBikeItem bike)
	{
		Init("Unlock", bike, bike,
			Language.GetTranslatedText("MENU_NEWBIKE_UNLOCK_TITLE"),
			Language.GetTranslatedText("MENU_NEWBIKE_UNLOCK_MESSAGE", bike.displayName));
	}

	public void InitReminderAnimation(VirtualBikeItem bike)
	{
		Init("Reminder", bike, bike,
			Language.GetTranslatedText("MENU_NEWBIKE_REMINDER_TITLE"),
			Language.GetTranslatedText("MENU_NEWBIKE_REMINDER_MESSAGE", bike.displayName));
	}

	void Init(string animation, VirtualBikeItem bike, VirtualBikeItem offer, string title, string message)
	{
		this.offer = offer;

		if (string.IsNullOrEmpty(buyButton.functionName))
		{
			buyButton.functionName = "Buy";
		}

		MonoSingleton<VirtualItemList>.instance.UpdateABTestPrices();
		bikeCard.Init(bike, true, false);
		UpdateBuyButton();

		Show(animation, title, message);
	}

	void UpdateBuyButton()
	{
		bool canBuy = offer != null && offer.canPurchase;
		buyButton.gameObject.SetActive(canBuy);
		if (canBuy)
		{
			buyLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", offer.turboLabelPriceTag);
		}
	}

	public override void OnEnter()
	{
		base.OnEnter();
		MonoSingleton<GameSoundManager>.instance.PlayNewBikeCheers();
	}

	/// <summary>
	/// A bought bike (or its fully upgraded version) is equipped and put on the race bike for a
	/// retry.
	/// </summary>
	void OnClickBuy()
	{
		if (offer == null || MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			return;
		}

		if (!offer.Purchase(true))
		{
			TopBar.instance.ShowCantAffordItem(offer);
			return;
		}

		VirtualBikeItem regularBike = offer.regularBike;
		regularBike.Equip();

		bikeCard.UpdateBike();
		bikeCard.PlayBuyParticles();
		if (purchaseParticles != null)
		{
			purchaseParticles.Play();
		}
		UpdateBuyButton();
		MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();

		if (MonoSingleton<GameSystem>.hasInstance)
		{
			PlayerBike playerBike = MonoSingleton<GameSystem>.instance.playerBike;
			if (playerBike != null)
			{
				playerBike.bikeNode.ReloadSkins();
			}
		}
	}
}
