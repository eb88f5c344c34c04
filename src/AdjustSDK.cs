/*
 * Sends attribution events to Adjust. Fixed-token events fire through the nested Event struct, and
 * login events carry a partner parameter. Real-money purchases go through receipt parsing and
 * Adjust's Android purchase verification. Every send goes through the private TrackEvent wrapper.
 * A purchase either gets a verification callback that reports the outcome to Adjust, Analytics and
 * Wallet, or, when no verify request is made, a single unverified revenue event.
 */
using com.adjust.sdk;
using com.adjust.sdk.purchase;
using UnityEngine;
using UnityEngine.Purchasing;

public static class AdjustSDK
{
	/// <summary>
	/// Pairs a token with a Track call, so each static Event field below is a ready-to-fire event
	/// with no parameters.
	/// </summary>
	public struct Event
	{
		public string token;

		public Event(string token)
		{
			this.token = token;
		}

		public void Track()
		{
			TrackEvent(new AdjustEvent(token));
		}
	}

	/// <summary>
	/// Tokens for events that need extra data, such as partner parameters or revenue, so methods
	/// build them instead of exposing them as Event values.
	/// </summary>
	private const string loggedIn = "gseucq";
	private const string loggedInFacebook = "5m5mip";
	private const string purchase = "4un7xo";
	private const string purchaseUnverified = "2fph5u";
	private const string purchasedGold = "fxubk3";
	private const string purchasedStarterPack = "abzjqg";
	private const string purchasedSubscription = "ybwt1c";

	public static readonly Event level2 = new Event("3rzfhx");
	public static readonly Event level3 = new Event("thwczl");
	public static readonly Event level4 = new Event("gelqvw");
	public static readonly Event level5 = new Event("uolik0");
	public static readonly Event createdNewAccount = new Event("opp05f");
	public static readonly Event otherGameUser = new Event("blqvrd");
	public static readonly Event playedJam =  new Event("wc1fo0");
	public static readonly Event completedBoss1 = new Event("kbda67");
	public static readonly Event completedBoss2 = new Event("r5abnd");
	public static readonly Event completedBoss3 = new Event("wno8mz");
	public static readonly Event completedBoss4 = new Event("vtshg7");
	public static readonly Event completedTutorial = new Event("10dz4s");
	public static readonly Event watchedAd = new Event("hy4hwn");
	public static readonly Event clickedAd = new Event("h5v7vq");
	public static readonly Event watchedRewardedVideo = new Event("w4gzqz");
	public static readonly Event buyGoldBike = new Event("m6nd7j");
	public static readonly Event buyGoldBikeUpgrade = new Event("dkshal");
	public static readonly Event buyGoldRockets = new Event("egjqpi");
	public static readonly Event buyGoldSkin = new Event("nmow1l");
	public static readonly Event shareRecordedVideo = new Event("kcsngf");
	public static readonly Event shareHighscore = new Event("atfxvn");
	public static readonly Event completedHalfTutorial = new Event("hn1cc6");
	public static readonly Event completedHalfDivision1 = new Event("6jaie6");
	public static readonly Event completedHalfDivision2 = new Event("hghcsm");
	public static readonly Event completedHalfDivision3 = new Event("re7u2m");
	public static readonly Event completedHalfDivision4 = new Event("dpmskl");

	public static void TrackLoggedIn(string userId)
	{
		var e = new AdjustEvent(loggedIn);
		e.addPartnerParameter("user_id", userId);
		TrackEvent(e);
	}

	public static void TrackLoggedInFacebook(string facebookId)
	{
		var e = new AdjustEvent(loggedInFacebook);
		e.addPartnerParameter("facebook_id", facebookId);
		TrackEvent(e);
	}

	private static void TrackEvent(AdjustEvent evnt)
	{
		Adjust.trackEvent(evnt);
	}

	/// <summary>
	/// This method only starts verification, and the callback does the reporting later.
	/// wasResponseHandled stays false unless the verify request was issued; in that case the method
	/// sends the unverified fallback at the end.
	/// </summary>
	public static void TrackPurchase(Product product)
	{
		var wasResponseHandled = false;

		if (product.hasReceipt)
		{
			System.Action<ADJPVerificationInfo> verifiedCallback = info =>
			{
				var evt = purchase;
				var wasVerified = false;
				// A null state skips the switch, so the generic purchase event is still sent, but
				// wasVerified stays false and Swrve gets the unverified report.
				if (info.VerificationState != null)
				{
					switch (info.VerificationState)
					{
						case ADJPVerificationState.ADJPVerificationStatePassed:
							MonoSingleton<Analytics>.instance.TrackRealMoneyPurchaseVerification(product.definition.id, "passed");
							MonoSingleton<Wallet>.instance.IncreaseVerifiedPurchases();
							evt = purchase;
							wasVerified = true;
							break;
						case ADJPVerificationState.ADJPVerificationStateUnknown:
							MonoSingleton<Analytics>.instance.TrackRealMoneyPurchaseVerification(product.definition.id, "unknown");
							evt = purchaseUnverified;
							break;
						// Failed and NotVerified results stop here, so no Adjust revenue event and
						// no Swrve purchase are sent.
						case ADJPVerificationState.ADJPVerificationStateFailed:
							MonoSingleton<Analytics>.instance.TrackRealMoneyPurchaseVerification(product.definition.id, "failed");
							return;
						case ADJPVerificationState.ADJPVerificationStateNotVerified:
							MonoSingleton<Analytics>.instance.TrackRealMoneyPurchaseVerification(product.definition.id, "notVerified");
							return;
					}
				}
				var adjEvent = new AdjustEvent(evt);
				// Revenue is the store's localized price converted from decimal, paired with its
				// ISO currency code.
				adjEvent.revenue = (double)product.metadata.localizedPrice;
				adjEvent.currency = product.metadata.isoCurrencyCode;
				TrackEvent(adjEvent);

				var productId = product.definition.id;
				string itemEvent = null;
				var realMoneyItem = RealMoneyItems.RealMoneyItem.FromProductId(productId);
				// An unmapped product id ends here, after the revenue event, with no item event
				// and no Swrve report.
				if (realMoneyItem == null)
				{
					Debug.LogError("Unknown real money item " + productId);
					return;
				}

				// Starter packs set both amounts, gold packs set only gold, and subscriptions
				// report zero for both. For example, a passed starter pack sends purchase, then
				// the starter pack event, then a Swrve purchase with its cash and gold.
				var goldAmount = 0;
				var cashAmount = 0;
				if (realMoneyItem is RealMoneyItems.StarterPack)
				{
					var starterPack = (RealMoneyItems.StarterPack)realMoneyItem;
					goldAmount = starterPack.goldAmount;
					cashAmount = starterPack.cashAmount;
					itemEvent = purchasedStarterPack;
				}
				else if (realMoneyItem is RealMoneyItems.PremiumItem)
				{
					itemEvent = purchasedSubscription;
				}
				else if (realMoneyItem is RealMoneyItems.GoldPack)
				{
					var starterPack = (RealMoneyItems.GoldPack)realMoneyItem;
					goldAmount = starterPack.goldAmount;
					itemEvent = purchasedGold;
				}

				if (itemEvent != null)
				{
					adjEvent = new AdjustEvent(itemEvent);
					adjEvent.revenue = (double)product.metadata.localizedPrice;
					adjEvent.currency = product.metadata.isoCurrencyCode;
					TrackEvent(adjEvent);
				}

				if (wasVerified)
				{
					MonoSingleton<Analytics>.instance.TrackPurchaseSwrve(product, cashAmount, goldAmount);
				}
				else
				{
					MonoSingleton<Analytics>.instance.TrackPurchaseUnverifiedSwrve(product);
				}
			};

			try
			{
				// The receipt nests JSON inside string fields: Payload holds a string whose json
				// field holds another string carrying purchaseToken. A missing key or a non-string
				// value throws and lands in the catch.
				var dic = JSON.DeserializeString(product.receipt);
				var payload = (string)dic["Payload"];

				var payDic = JSON.DeserializeString(payload);
				var json = (string)payDic["json"];

				var jsonDic = JSON.DeserializeString(json);
				var purchaseToken = (string)jsonDic["purchaseToken"];

				// wasResponseHandled is set only after this call returns, so an exception thrown
				// here also leads to the unverified fallback.
				AdjustPurchase.VerifyPurchaseAndroid(product.definition.storeSpecificId, purchaseToken, string.Empty, verifiedCallback, "AdjustPurchase");
				wasResponseHandled = true;
			}
			catch (System.Exception ex)
			{
				Debug.LogException(ex);
			}
		}
		else
		{
			MonoSingleton<Analytics>.instance.TrackRealMoneyPurchaseVerification(product.definition.id, "noReceipt");
			Debug.LogWarning("Product has no receipt.");
		}

		// With no verify request, because there was no receipt or a parse error, one
		// purchaseUnverified revenue event is sent at once, since no callback will run.
		if (!wasResponseHandled)
		{
			TrackEvent(
				new AdjustEvent(purchaseUnverified)
				{
					revenue = (double)product.metadata.localizedPrice,
					currency = product.metadata.isoCurrencyCode
				});
		}
	}
}
