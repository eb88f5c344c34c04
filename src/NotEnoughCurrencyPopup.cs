/*
 * Tells the player that a cost cannot be afforded and offers a remedy chosen by comparing the cost
 * with the wallet balances. If gold is short, it offers more gold. If only cash is short, it
 * fetches the cheapest cash packs that cover the gap and offers to exchange gold for them when the
 * wallet's gold can pay, or shows a get-more-cash view otherwise. OnClickBuy either buys those
 * packs and plays a reward animation before closing, or replaces this popup with the get-gold
 * popup, and onCompleteAction is handed on in both cases.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using VirtualItems;

public class NotEnoughCurrencyPopup : Popup
{
	[SerializeField]
	private TurboLabel titleLabel;
	[SerializeField]
	private TurboLabel descriptionLabel;
	[SerializeField]
	private TurboLabel buyButtonLabel;
	[SerializeField]
	private GameObject goldRoot;
	[SerializeField]
	private GameObject cashRoot;
	[SerializeField]
	private GameObject walletRoot;

	/// <summary>
	/// Set only when Init chooses the exchange view; OnClickBuy checks it together with
	/// requiredCashPacks to decide between buying packs and opening the get-gold popup.
	/// </summary>
	private bool makeExchange;
	private List<VirtualCashPackItem> requiredCashPacks;
	private Action onCompleteAction;

	public void Init(Money cost, Action onComplete = null)
	{
		onCompleteAction = onComplete;

		Wallet wallet = MonoSingleton<Wallet>.instance;

		// Gold is checked first, so a cost that is short in both currencies gets the get-gold
		// view.
		if (cost.goldAmount > wallet.GetBalance(Currency.Gold))
		{
			InitGetMoreGold();
		}
		else if (cost.cashAmount > wallet.GetBalance(Currency.Cash))
		{
			// Only the shortfall is covered; for example, a cost of 500 cash with 350 in the
			// wallet asks for packs worth 150.
			long cashNeeded = cost.cashAmount - wallet.GetBalance(Currency.Cash);

			long cashInCandidate = 0;
			long goldRequired = 0;

			requiredCashPacks = MonoSingleton<VirtualItemList>.instance.GetCheapestCashPacksForAmount(cashNeeded);

			// Totals over the chosen packs give the cash they provide and the gold they cost, used
			// for the affordability check and the exchange text.
			foreach (var pack in requiredCashPacks)
			{
				cashInCandidate += pack.cashInPackage;
				goldRequired += pack.price.goldAmount;
			}

			if (goldRequired > wallet.GetBalance(Currency.Gold))
			{
				InitGetMoreCash();
			}
			else
			{
				InitExchange(cashInCandidate, new Money(0, goldRequired));
				makeExchange = true;
			}
		}
		else
		{
			Debug.LogError("Showing NotEnoughCurrencyPopup despite being able to afford item. This should never happen!");
		}
	}

	void InitGetMoreCash()
	{
		titleLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETCASH_TITLE");
		descriptionLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETCASH_DESCRIPTION");
		buyButtonLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETGOLD_BUTTON");

		goldRoot.SetActive(false);
		cashRoot.SetActive(false);
		walletRoot.SetActive(true);
	}

	void InitExchange(long cashToGet, Money price)
	{
		titleLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETCASH_TITLE");
		descriptionLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_EXCHANGECASH_DESCRIPTION", price.turboLabelString, new Money(cashToGet, 0).turboLabelString);
		buyButtonLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_EXCHANGECASH_BUTTON", price.turboLabelString);

		goldRoot.SetActive(false);
		cashRoot.SetActive(true);
		walletRoot.SetActive(false);
	}

	void InitGetMoreGold()
	{
		titleLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETGOLD_TITLE");
		descriptionLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETGOLD_DESCRIPTION");
		buyButtonLabel.text = Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETGOLD_BUTTON");

		goldRoot.SetActive(true);
		cashRoot.SetActive(false);
		walletRoot.SetActive(false);
	}

	void OnClickBuy()
	{
		if (makeExchange && requiredCashPacks != null)
		{
			// Totals are recomputed and gold is rechecked at click time, so the purchase is tested
			// against the balance at that moment rather than the one seen in Init.
			long goldRequired = 0;
			long cashInCandidate = 0;

			foreach (var pack in requiredCashPacks)
			{
				goldRequired += pack.price.goldAmount;
				cashInCandidate += pack.cashInPackage;
			}

			if (goldRequired <= MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold))
			{
				foreach (var pack in requiredCashPacks)
				{
					// Each pack is purchased in turn, and the wallet is saved once after all of
					// them.
					pack.Purchase(false);
				}

				MonoSingleton<Wallet>.instance.Save(true);

				if (TopBar.hasInstance)
				{
					TopBar.instance.topBarCurrency.ShowBalance(Currency.Gold, MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold));
					TopBar.instance.topBarCurrency.cashRewardAnimation.Animate(cashInCandidate, cashRoot.transform.position, () => 
						{ 
							TopBar.instance.RefreshMoney(true);
							MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardComplete();
						}
					);
					// More than 10 cash plays the big reward sound: 10 plays the small one and 11
					// plays the big one.
					if (cashInCandidate > 10)
					{
						MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardBig();
					}
					else
					{
						MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardSmall();
					}
				}

				//Disable the buttons and give the animation some time before closing
				DisableButtons();
				// The one-second delay gives the cash animation time to play; buttons were
				// disabled just before so no further clicks register meanwhile.
				Invoke("ClosePopup", 1f);
			}
			else
			{
				ShowGetGold();
			}
		}
		else
		{
			ShowGetGold();
		}
	}

	void ShowGetGold()
	{
		var getGoldPopup = TopBar.instance.CreateGetGoldPopup();
		getGoldPopup.onComplete = onCompleteAction;
		PopupSystem ps = MonoSingleton<PopupSystem>.instance;
		// The get-gold popup is inserted at index menuStack.Count - 1 before this popup is popped,
		// and it carries onCompleteAction.
		ps.Insert(getGoldPopup, ps.menuStack.Count - 1);
		MonoSingleton<PopupSystem>.instance.Pop(null);
	}

	void ClosePopup()
	{
		// The completion callback runs from the Pop callback instead of directly here.
		MonoSingleton<PopupSystem>.instance.Pop((popup) => 
			{
				if (onCompleteAction != null)
				{
					onCompleteAction();
				}
			}
		);
	}

	void DisableButtons()
	{
		foreach (var button in GetComponentsInChildren<UIButton>())
		{
			button.isEnabled = false;
		}
	}
}
