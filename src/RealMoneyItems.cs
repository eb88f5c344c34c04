/*
 * Static catalogue of the items bought with real money: a premium subscription, five gold packs, a
 * regular and a December starter pack, and special offer packs registered at runtime. Each pack's
 * values come from GameABTests, with the hard-coded arguments used as defaults. The packs are
 * built lazily, and calling an Update method rebuilds the whole group. FromProductId maps a store
 * product id, including each ".alt" variant, back to its item. ApplyPurchase on that item then
 * grants the rewards through the Wallet, and restored purchases skip currency grants.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;
using UnityEngine;

public class RealMoneyItems
{
	public static PremiumItem premium = new PremiumItem()
	{
		itemId = "premium",
		productId = "com.drasania.bmx2.premium",
		priceInUSD = 1.99
	};

	#region Gold packs

	private static GoldPack m_smallGoldPack;
	private static GoldPack m_smallMediumGoldPack;
	private static GoldPack m_mediumGoldPack;
	private static GoldPack m_mediumLargeGoldPack;
	private static GoldPack m_largeGoldPack;

	/// <summary>
	/// Rebuilds all five packs at once, so any getter that finds a null field fills every field.
	/// Calling this again replaces the instances with freshly read values.
	/// </summary>
	public static void UpdateGoldPackABTest()
	{
		// The named arguments set defaults only; the GoldPack constructor reads the actual product
		// id, amount and enabled flag from the "gold_prices" resource.
		RealMoneyItems.m_smallGoldPack			= new GoldPack(itemId: "gold-pack-small",		defaultProductId: "com.drasania.bmx2.gold.small",			defaultGoldAmount: 40,		defaultEnabled: true,	priceInUSD: 0.99, abTestName: "small");
		RealMoneyItems.m_smallMediumGoldPack	= new GoldPack(itemId: "gold-pack-smallmedium",	defaultProductId: "com.drasania.bmx2.gold.smallmedium",	defaultGoldAmount: 11240,	defaultEnabled: false,	priceInUSD: 4.99, abTestName: "smallmedium");
		RealMoneyItems.m_mediumGoldPack			= new GoldPack(itemId: "gold-pack-medium",		defaultProductId: "com.drasania.bmx2.gold.medium",		defaultGoldAmount: 400,		defaultEnabled: true,	priceInUSD: 7.99, abTestName: "medium");
		RealMoneyItems.m_mediumLargeGoldPack	= new GoldPack(itemId: "gold-pack-mediumlarge",	defaultProductId: "com.drasania.bmx2.gold.mediumlarge",	defaultGoldAmount: 1200,	defaultEnabled: false,	priceInUSD: 19.99, abTestName: "mediumlarge");
		RealMoneyItems.m_largeGoldPack			= new GoldPack(itemId: "gold-pack-large",		defaultProductId: "com.drasania.bmx2.gold.large",			defaultGoldAmount: 4000,	defaultEnabled: true,	priceInUSD: 59.99, abTestName: "large");
	}

	public static GoldPack smallGoldPack
	{
		get
		{
			if (RealMoneyItems.m_smallGoldPack == null)
			{
				UpdateGoldPackABTest();
			}
			return RealMoneyItems.m_smallGoldPack;
		}
	}

	public static GoldPack smallMediumGoldPack
	{
		get
		{
			if (RealMoneyItems.m_smallMediumGoldPack == null)
			{
				UpdateGoldPackABTest();
			}
			return RealMoneyItems.m_smallMediumGoldPack;
		}
	}

	public static GoldPack mediumGoldPack
	{
		get
		{
			if (RealMoneyItems.m_mediumGoldPack == null)
			{
				UpdateGoldPackABTest();
			}
			return RealMoneyItems.m_mediumGoldPack;
		}
	}

	public static GoldPack mediumLargeGoldPack
	{
		get
		{
			if (RealMoneyItems.m_mediumLargeGoldPack == null)
			{
				UpdateGoldPackABTest();
			}
			return RealMoneyItems.m_mediumLargeGoldPack;
		}
	}

	public static GoldPack largeGoldPack
	{
		get
		{
			if (RealMoneyItems.m_largeGoldPack == null)
			{
				UpdateGoldPackABTest();
			}
			return RealMoneyItems.m_largeGoldPack;
		}
	}

	#endregion

	#region Starter pack

	private static StarterPack m_starterPackRegular;
	private static StarterPack m_starterPackChristmas;

	/// <summary>
	/// Both starter packs share the same item and product ids and differ only in the default rider
	/// gear. A "gear_id" resource value, when present, overrides that default for both.
	/// </summary>
	public static void UpdateStarterPackABTest()
	{
		RealMoneyItems.m_starterPackRegular = new StarterPack(itemId: "discount-starter-pack",
										 defaultProductId: "com.drasania.bmx2.discount_starter_pack",
										 defaultGoldAmount: 100,
										 defaultCashAmount: 2000,
										 defaultPremiumWeeks: 2,
										 defaultSavePercent: 75,
										 defaultRiderGearId: "Rider1_Skin32",
										 priceInUSD: 1.99);

		RealMoneyItems.m_starterPackChristmas = new StarterPack(itemId: "discount-starter-pack",
										 defaultProductId: "com.drasania.bmx2.discount_starter_pack",
										 defaultGoldAmount: 100,
										 defaultCashAmount: 2000,
										 defaultPremiumWeeks: 2,
										 defaultSavePercent: 75,
										 defaultRiderGearId: "Rider1_Santa",
										 priceInUSD: 1.99);
	}

	public static StarterPack starterPackRegular
	{
		get
		{
			if (RealMoneyItems.m_starterPackRegular == null)
			{
				UpdateStarterPackABTest();
			}
			return RealMoneyItems.m_starterPackRegular;
		}
	}

	public static StarterPack starterPackChristmas
	{
		get
		{
			if (RealMoneyItems.m_starterPackChristmas == null)
			{
				UpdateStarterPackABTest();
			}
			return RealMoneyItems.m_starterPackChristmas;
		}
	}

	/// <summary>
	/// The December pack is chosen for any time whose month is 12; every other month gets the
	/// regular pack.
	/// </summary>
	public static StarterPack GetCurrentStarterPack(DateTime now)
	{
		if (now.Month == 12)
		{
			return starterPackChristmas;
		}
		return starterPackRegular;
	}

	#endregion

	#region Special offer pack

	/// <summary>
	/// Keyed by product id. Creating a pack with an id already present replaces the earlier pack.
	/// </summary>
	private static Dictionary<string, SpecialOfferPack> m_specialOfferPacks = new Dictionary<string, SpecialOfferPack>();

	public static SpecialOfferPack CreateSpecialOfferPack(string productId, string itemId)
	{
		SpecialOfferPack pack = new SpecialOfferPack()
		{
			productId = productId,
			itemId = itemId
		};

		m_specialOfferPacks[productId] = pack;
		return pack;
	}

	#endregion

	public abstract class RealMoneyItem
	{
		public string productId;
		public string itemId;
		public double priceInUSD;

		/// <summary>
		/// Looked up through the Purchases singleton on every access rather than cached.
		/// </summary>
		public Product product
		{
			get
			{
				return MonoSingleton<Purchases>.instance.GetProduct(this.productId);
			}
		}

		public string localizedPriceString
		{
			get
			{
				return this.product.metadata.localizedPriceString;
			}
		}

		/// <summary>
		/// isRestoredPurchase marks a purchase being replayed from the store. Implementations use
		/// it to avoid granting consumables twice.
		/// </summary>
		public abstract void ApplyPurchase(Product product, bool isRestoredPurchase = false);

		/// <summary>
		/// Returns the real money that is associated with a product id, or null if the product id is not associated with any real money item.
		/// </summary>
		public static RealMoneyItem FromProductId(string productId)
		{
			// Each product id and its ".alt" twin resolve to the same item. Fixed ids are checked
			// before the special offer dictionary.
			switch (productId)
			{
				case "com.drasania.bmx2.gold.small":
				case "com.drasania.bmx2.gold.small.alt":
					return RealMoneyItems.smallGoldPack;
				case "com.drasania.bmx2.gold.smallmedium":
				case "com.drasania.bmx2.gold.smallmedium.alt":
					return RealMoneyItems.smallMediumGoldPack;
				case "com.drasania.bmx2.gold.medium":
				case "com.drasania.bmx2.gold.medium.alt":
					return RealMoneyItems.mediumGoldPack;
				case "com.drasania.bmx2.gold.mediumlarge":
				case "com.drasania.bmx2.gold.mediumlarge.alt":
					return RealMoneyItems.mediumLargeGoldPack;
				case "com.drasania.bmx2.gold.large":
				case "com.drasania.bmx2.gold.large.alt":
					return RealMoneyItems.largeGoldPack;
				case "com.drasania.bmx2.discount_starter_pack":
				case "com.drasania.bmx2.discount_starter_pack.alt":
					// The starter pack depends on the month, so the accurate server time is
					// preferred. The less strict server time is used only when no accurate value
					// exists.
					DateTime? time = TimeUtil.serverLocalTimeAccurate;
					if (time.HasValue)
					{
						return RealMoneyItems.GetCurrentStarterPack(time.Value);
					}
					return RealMoneyItems.GetCurrentStarterPack(TimeUtil.serverLocalTimeIfAvailable);
				case "com.drasania.bmx2.premium":
					return RealMoneyItems.premium;
			}

			if (m_specialOfferPacks.ContainsKey(productId))
			{
				return m_specialOfferPacks[productId];
			}

			// Unknown product ids return null instead of throwing, so callers must check the
			// result.
			return null;
		}
	}

#region Specific items

	public class StarterPack : RealMoneyItem
	{
		public int goldAmount;
		public int cashAmount;
		public int premiumWeeks;
		public int savePercent;

		public string riderGearId;

		public StarterPack(string itemId, string defaultProductId, int defaultGoldAmount, int defaultCashAmount, int defaultPremiumWeeks, int defaultSavePercent, string defaultRiderGearId, double priceInUSD)
		{
			this.itemId = itemId;
			this.priceInUSD = priceInUSD;

			// All starter pack fields are read from the "starter_pack" resource group, falling
			// back to the constructor arguments.
			string prefix = "starter_pack";
			this.productId		= GameABTests.GetResource(prefix, "product_id",		defaultProductId);
			this.goldAmount		= GameABTests.GetResource(prefix, "gold",			defaultGoldAmount);
			this.cashAmount		= GameABTests.GetResource(prefix, "cash",			defaultCashAmount);
			this.premiumWeeks	= GameABTests.GetResource(prefix, "premium_weeks",	defaultPremiumWeeks);
			this.savePercent	= GameABTests.GetResource(prefix, "save_percent",	defaultSavePercent);
			this.riderGearId	= GameABTests.GetResource(prefix, "gear_id",		defaultRiderGearId);
		}

		public override void ApplyPurchase(Product product, bool isRestoredPurchase = false)
		{
			var wallet = Wallet.instance;

			// The ownership check runs before anything else, so restored purchases of an owned
			// pack also grant nothing.
			if (wallet.OwnsItem(this.itemId))
			{
				// Don't reward player again if the player already owns the item
				return;
			}

			// The pack adopts the id that was actually bought. Unless it carries the December
			// gear, the gear is then picked by that id: the base id gives Rider1_Skin32 and the
			// ".alt" id gives Rider1_Turbo.
			if (productId != product.definition.id)
			{
				this.productId = product.definition.id;
				if (riderGearId != "Rider1_Santa")
				{
					if (this.productId == "com.drasania.bmx2.discount_starter_pack")
					{
						riderGearId = "Rider1_Skin32";
					}
					else if (productId == "com.drasania.bmx2.discount_starter_pack.alt")
					{
						riderGearId = "Rider1_Turbo";
					}
				}
			}

			wallet.GiveItem("Purchased starter pack", this.itemId, 1);

			// Gear is granted with equipItem even on restore, so it reappears as equipped after a
			// reinstall.
			wallet.GiveItem("Purchased " + this.itemId, this.riderGearId, 1, equipItem: true);
			DateTime purchaseDate = MonoSingleton<Purchases>.instance.GetOriginalPurchaseDate(product);
			// The premium period starts at the original purchase date, not the current time. With
			// the default of 2 weeks it ends 14 days later.
			wallet.GiveSubscription("premium",
				purchaseDate,
				purchaseDate.AddDays(7 * this.premiumWeeks));

			var item = MonoSingleton<MainMenuItemList>.instance.GetItem("starter-pack");
			item.Complete();

			// Currencies and the explicit equip happen only for fresh purchases, which keeps a
			// restore from paying out cash and gold again. Money takes cash first, so the defaults
			// grant 2000 cash and 100 gold.
			if (!isRestoredPurchase)
			{
				var equippable = MonoSingleton<VirtualItemList>.instance.GetItem(riderGearId) as VirtualItems.VirtualRiderCustomizeItem;
				equippable.Equip();

				wallet.BuyCurrencies(
					product: product,
					rma: this,
					currencies: new Money(cashAmount, goldAmount)
				);
			}
		}
	}

	public class GoldPack : RealMoneyItem
	{
		public GoldPack(string itemId, string defaultProductId, int defaultGoldAmount, bool defaultEnabled, double priceInUSD, string abTestName)
		{
			this.itemId			= itemId;
			this.priceInUSD		= priceInUSD;

			// Resource keys take the form "<abTestName>_product_id", "_amount" and "_enabled". For
			// example, the "medium" pack reads "medium_amount".
			string productIdPrefix = abTestName + "_";

			string productIdField	= productIdPrefix + "product_id";
			string amountField		= productIdPrefix + "amount";
			string enabledField		= productIdPrefix + "enabled";

			this.productId		= GameABTests.GetResource("gold_prices", productIdField,	defaultProductId);
			this.goldAmount		= GameABTests.GetResource("gold_prices", amountField,	defaultGoldAmount);
			this.isEnabled		= GameABTests.GetResource("gold_prices", enabledField,	defaultEnabled);
		}

		public int goldAmount { get; private set; }
		public bool isEnabled { get; private set; }

		public override void ApplyPurchase(Product product, bool isRestoredPurchase = false)
		{
			// Gold is consumable, so a restored purchase grants nothing.
			if (!isRestoredPurchase)
			{
				Wallet wallet = MonoSingleton<Wallet>.instance;
				wallet.BuyCurrencies(
					product: product,
					rma: this,
					currencies: new Money(0, goldAmount)
				);
				// The flag is saved together with the wallet right away, so the grant and the
				// marker are persisted immediately.
				GamePrefs.didRecentlyPurchaseGold = true;
				GamePrefs.Save();
				wallet.Save(true);
			}
		}
	}

	public class PremiumItem : RealMoneyItem
	{
		public override void ApplyPurchase(Product product, bool isRestoredPurchase = false)
		{
			// The paid amount passed to BuySubscription is always 0 in every branch below.
			double amountPayedUSD = 0;

			Wallet wallet = MonoSingleton<Wallet>.instance;
			string productId = product.definition.id;

			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// Googling the internet, it seems that the pending receipts arrive in no particular order. To support upgrade/downgrades back to back, let's
				// process them in chronological order.
				var iosReceipts = MonoSingleton<Purchases>.instance.GetReceipts(product).OfType<AppleInAppPurchaseReceipt>().OrderBy(r => r.purchaseDate);

				// Tracks whether any receipt changed the wallet, so the wallet is saved once after
				// the loop instead of once per receipt.
				bool needSave = false;

				foreach (var receipt in iosReceipts)
				{
					DateTime receiptPurchaseTime = receipt.purchaseDate;
					DateTime receiptExpireTime = receipt.subscriptionExpirationDate;

					// Existing periods are matched by item id and the receipt's purchase time.
					var period = wallet.GetSubscriptionPeriod(this.itemId, receiptPurchaseTime);
					if (period == null)
					{
						// Server does not know about this subscription
						bool expired = receiptExpireTime.IsBefore(TimeUtil.serverTimeIfAvailable);
						// Restored or already-expired receipts are only recorded with
						// AddSubscription. Only a live, unseen receipt goes through
						// BuySubscription.
						if (isRestoredPurchase || expired)
						{
							wallet.AddSubscription(
								subscriptionId: "premium",
								start: receiptPurchaseTime,
								end: receiptExpireTime);
						}
						else
						{
							wallet.BuySubscription(
								product,
								amountPayedUSD,
								receiptPurchaseTime,
								receiptExpireTime,
								false);
						}

						needSave = true;
					}
					else
					{
						// Server knows about this subscription, but does it have the same expire time?
						if(period.end != receiptExpireTime)
						{
							// The receipt's expiry wins, which covers renewals and shortened
							// periods.
							period.end = receiptExpireTime;
							needSave = true;
						}
					}
				}

				if(needSave)
				{
					wallet.Save(true);
				}
			}
			else if (Application.platform == RuntimePlatform.Android)
			{
				var googleData = new Purchases.GooglePurchaseData(product.receipt);
				// purchaseTime holds milliseconds, which are converted to the period's start.
				DateTime finalTime = TimeUtil.ServerMillisToDateTime(long.Parse(googleData.json.purchaseTime));

				// The comparison is case-sensitive and exact, so any value other than "true" marks
				// the subscription as cancelled.
				bool autoRenewing = string.Compare(googleData.json.autoRenewing, "true") == 0;
				MonoSingleton<Wallet>.instance.premiumSubscriptionStatus = autoRenewing ? Wallet.SubscriptionStatus.Renewing : Wallet.SubscriptionStatus.Cancelled;

				// Simple gold packs don't get any time added to subscription on Android,
				// but this can't be detected easily. For what it's worth, consider any active premium to be 1 month.
				var period = wallet.GetSubscriptionPeriod(this.itemId, finalTime);
				if (period == null)
				{
					// An existing period for that start time is left untouched. Only a missing one
					// is created, lasting one calendar month.
					DateTime end = finalTime.AddMonths(1);

					if (isRestoredPurchase)
					{
						wallet.AddSubscription("premium", finalTime, end);
					}
					else
					{
						wallet.BuySubscription(product, amountPayedUSD, finalTime, end, true);
					}
				}
			}
			else
			{
				// Fallback for platforms other than iOS and Android. The subscription lasts the
				// debug setting in seconds but never less than 60, so a setting of 10 still gives
				// 60 seconds.
				DateTime start = TimeUtil.serverTimeIfAvailable;
				float seconds = Mathf.Max(DebugSettings.instance.editorSubscriptionExpireSeconds, 60);
				DateTime end = start.AddSeconds(seconds);

				MonoSingleton<Wallet>.instance.premiumSubscriptionStatus = Wallet.SubscriptionStatus.Cancelled;
				wallet.BuySubscription(product, amountPayedUSD, start, end, true);
			}
		}
	}

	public class SpecialOfferPack : RealMoneyItem
	{
		public VirtualItems.VirtualSpecialOfferItem.VirtualItemContainer items;

		public override void ApplyPurchase(Product product, bool isRestoredPurchase = false)
		{
			// Special offer contents are consumables, so a restore grants nothing.
			if (isRestoredPurchase)
			{
				return;
			}

			// A pack created without items still completes the purchase, just with no rewards.
			if (this.items != null)
			{
				this.items.GiveItems("Purchased " + this.itemId);
			}
		}
	}

#endregion

}
