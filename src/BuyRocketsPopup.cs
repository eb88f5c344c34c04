using UnityEngine;
using VirtualItems;

/// <summary>
/// Offers the rocket pack for currency: from the top bar's rocket counter, from a Swrve message,
/// or after a race in which the last rocket was used (then with the "refill" title). The titles
/// can be replaced by the A/B settings. A bought pack flies its rockets into the top bar.
/// </summary>
public class BuyRocketsPopup : Popup
{
	const float closeDelay = 0.75f;

	[SerializeField]
	private TurboLabel titleLabel;
	[SerializeField]
	private TurboLabel descriptionLabel;
	[SerializeField]
	private TurboLabel rocketCountLabel;
	[SerializeField]
	private TurboLabel packTitleLabel;
	[SerializeField]
	private MenuButton buyButton;
	[SerializeField]
	private TurboLabel buyLabel;
	[SerializeField]
	private MenuButton closeButton;
	[SerializeField]
	private Transform rocketsGraphic;
	[SerializeField]
	private ParticleSystem purchaseParticles;

	private VirtualRocketPackItem rocketPack;
	private bool isBuying;

	public void Init()
	{
		VirtualItemList vil = MonoSingleton<VirtualItemList>.instance;
		rocketPack = vil.miniShopRocketPack;
		rocketPack.UpdateABTestPrice();

		if (string.IsNullOrEmpty(buyButton.functionName))
		{
			buyButton.functionName = "Buy";
		}
		if (string.IsNullOrEmpty(closeButton.functionName))
		{
			closeButton.functionName = "Close";
		}

		// Out of rockets: the refill wording. An A/B title may be a text key or plain text.
		bool isRefill = vil.rockets.amount == 0;
		string abTitle = isRefill ? GameABTests.rocketPopupRefillTitle : GameABTests.rocketPopupTitle;
		if (string.IsNullOrEmpty(abTitle))
		{
			abTitle = isRefill ? "POPUP_BUYROCKETS_REFILL_TITLE" : "POPUP_BUYROCKETS_TITLE";
		}
		titleLabel.text = Language.GetTranslatedText(abTitle);
		descriptionLabel.text = Language.GetTranslatedText("POPUP_BUYROCKETS_DESCRIPTION");
		packTitleLabel.text = Language.GetTranslatedText("MENU_MINISHOP_ROCKETS_TITLE", rocketPack.rocketsInPackage);
		buyLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", rocketPack.turboLabelPriceTag);
		UpdateRocketCount();
	}

	void UpdateRocketCount()
	{
		int amount = MonoSingleton<VirtualItemList>.instance.rockets.amount;
		rocketCountLabel.text = Language.GetTranslatedText("POPUP_BUYROCKETS_ROCKETCOUNT", amount);
	}

	public override void OnEnter()
	{
		base.OnEnter();
		MonoSingleton<Analytics>.instance.TrackSwrveEvent("popup.buy_rockets.enter");
	}

	void OnClickBuy()
	{
		if (isBuying || rocketPack == null)
		{
			return;
		}

		if (!rocketPack.Purchase(true))
		{
			TopBar.instance.ShowCantAffordItem(rocketPack);
			return;
		}

		isBuying = true;
		MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();
		if (purchaseParticles != null)
		{
			purchaseParticles.Play();
		}
		UpdateRocketCount();

		if (MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.hud != null)
		{
			MonoSingleton<GameSystem>.instance.hud.UpdateRocketCount();
		}

		if (TopBar.hasInstance)
		{
			TopBar topBar = TopBar.instance;
			topBar.topBarCurrency.ShowBalance(Currency.Gold, MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold));
			topBar.topBarCurrency.rocketRewardAnimation.Animate(
				TopBarCurrencyAnimation.CurrencyType.Rocket,
				rocketPack.rocketsInPackage,
				rocketsGraphic.position,
				() => topBar.RefreshMoney(true));
		}

		Invoke("Close", closeDelay);
	}

	void OnClickClose()
	{
		if (!isBuying)
		{
			Close();
		}
	}

	public override void OnClickBack()
	{
		OnClickClose();
	}

	void Close()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		if (popupSystem.Peek() == this)
		{
			popupSystem.Pop();
		}
	}
}
