using UnityEngine;

/// <summary>
/// One gold pack in the Get Gold popup: its gold, its store price, the extra gold per dollar it
/// gives over the smallest pack, and the buy button.
/// </summary>
public class GoldPopupPack : ClickTarget
{
	[SerializeField]
	private TurboLabel goldLabel;

	[SerializeField]
	private TurboLabel priceLabel;

	[SerializeField]
	private GameObject bonusRoot;

	[SerializeField]
	private TurboLabel bonusLabel;

	[SerializeField]
	private MenuButton buyButton;

	private RealMoneyItems.GoldPack goldPack;

	private bool purchaseEnabled = true;

	public void Init(RealMoneyItems.GoldPack goldPack, RealMoneyItems.GoldPack basePack)
	{
		this.goldPack = goldPack;
		if (buyButton != null && string.IsNullOrEmpty(buyButton.functionName))
		{
			buyButton.functionName = "Buy";
		}
		goldLabel.text = Money.GetGoldString(goldPack.goldAmount);
		priceLabel.text = MonoSingleton<Purchases>.instance.isInitialized ? goldPack.localizedPriceString : string.Empty;

		// Example: 400 gold for $7.99 against 40 for $0.99 is 24% more gold per dollar.
		double baseRate = basePack.goldAmount / basePack.priceInUSD;
		int bonusPercent = Mathf.RoundToInt((float)(100.0 * (goldPack.goldAmount / goldPack.priceInUSD) / baseRate)) - 100;
		bonusRoot.SetActive(bonusPercent > 0);
		bonusLabel.text = Language.GetTranslatedText("POPUP_GETGOLD_BONUS", bonusPercent);
	}

	private void OnClickBuy(MenuButton.ClickEvent evnt)
	{
		if (!purchaseEnabled || goldPack == null)
		{
			return;
		}

		purchaseEnabled = false;
		MonoSingleton<Purchases>.instance.InitiatePurchase(
			goldPack,
			OnPurchaseSuccess,
			OnPurchaseFailed,
			() => {
				purchaseEnabled = true;
			}
		);
	}

	private void OnPurchaseSuccess()
	{
		purchaseEnabled = true;
		MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
		if (TopBar.hasInstance)
		{
			TopBar.instance.RefreshMoney(false);
		}
	}

	private void OnPurchaseFailed(string errorMessage)
	{
		purchaseEnabled = true;
		Alert.ShowError(Language.GetTranslatedText("PURCHASES_ERROR_TITLE"), errorMessage, Alert.Type.Ok);
	}
}
