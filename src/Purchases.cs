/*
 * Wraps Unity IAP for the game: Startup builds the store configuration from the default product
 * catalog and hands this object to UnityPurchasing as its listener, and OnInitialized or
 * OnInitializeFailed later set the state flags. InitiatePurchase stores the caller's callbacks and
 * saves the product id in GamePrefs.currentPurchaseId. ProcessPurchase, OnPurchaseSaved and
 * OnPurchaseFailed compare against that id to tell a player-started purchase from a restored one.
 * ProcessPurchase passes each product to Wallet and then either finishes it or leaves it pending
 * until OnPurchaseSaved confirms it. The receipt helpers read Apple or Google receipt data and
 * need Startup and OnInitialized to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RSG;

using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;



/// <summary>
/// Only one set of callbacks is held at a time, so a second InitiatePurchase before the first
/// finishes replaces the first caller's callbacks.
/// </summary>
public class Purchases : MonoSingleton<Purchases>, IStoreListener
{
    const string debugGroup = "purchases";

    /// <summary>
    /// Kept after Startup because GetReceipts and GetOriginalPurchaseDate read the Apple app
    /// receipt through it.
    /// </summary>
    ConfigurationBuilder builder;
    /// <summary>
    /// Set only in OnInitialized; GetProduct, RestorePurchases and DebugInitiateDeferredPurchase
    /// use it without a null check.
    /// </summary>
    IStoreController controller;
    public IExtensionProvider extensions;

    /// <summary>
    /// Invoked only for the product whose id still matches GamePrefs.currentPurchaseId, so restored
    /// products never trigger them.
    /// </summary>
    Action onPurchaseComplete;
    Action<string> onPurchaseFailed;
    Action onPurchaseCancelled;

    /// <summary>
    /// isDoneInitializing becomes true after either store callback, and isInitialized is true only
    /// on success; after OnInitializeFailed both flags are true, so isInitialized is false.
    /// </summary>
    public bool isDoneInitializing { get; private set; }
    public bool hasFailedToInitialize { get; private set; }
    public bool isInitialized { get { return isDoneInitializing && !hasFailedToInitialize; } }

    protected override void Init()
    {
        // Keeps the registered store listener alive across scene loads, since store callbacks can
        // arrive at any later time.
        DontDestroyOnLoad(gameObject);
    }

    public void Startup()
    {
        builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        // Passed by ref, so the helper may replace the builder that UnityPurchasing.Initialize
        // then receives.
        IAPConfigurationHelper.PopulateConfigurationBuilder(ref builder, ProductCatalog.LoadDefaultCatalog());
        UnityPurchasing.Initialize(this, builder);
    }

    public void InitiatePurchase(RealMoneyItems.RealMoneyItem item, Action onPurchaseComplete, Action<string> onPurchaseFailed, Action onPurchaseCancelled = null)
    {

        InitiatePurchase(item.productId, onPurchaseComplete, onPurchaseFailed, onPurchaseCancelled);
    }

    public void InitiatePurchase(string productId, Action onPurchaseComplete, Action<string> onPurchaseFailed, Action onPurchaseCancelled = null)
    {

        // Before initialization the failure callback runs at once with the generic error, so
        // onPurchaseFailed must not be null here.
        if(!isInitialized)
        {
            onPurchaseFailed(Language.GetTranslatedText("PURCHASES_ERROR_UNKNOWN"));
            return;
        }

        this.onPurchaseComplete = onPurchaseComplete;
        this.onPurchaseFailed = onPurchaseFailed;
        this.onPurchaseCancelled = onPurchaseCancelled;

        // Saved before the store is called so that ProcessPurchase, OnPurchaseSaved and
        // OnPurchaseFailed can match the product id against it.
        GamePrefs.currentPurchaseId = productId;
        GamePrefs.Save();

        // Track that a purchase was started
        Analytics.instance.TrackRealMoneyPurchase(productId, "started");

        // The debug path never calls the store or shows the waiting popup; it only runs the
        // deferred-purchase logging.
        if(DebugSettings.instance.testDeferredPurchases)
        {
            DebugSettings.instance.OnPurchaseDeferred(productId);
            OnPurchaseDeferred(GetProduct(productId));
        }
        else
        {
            // The popup stays up until OnPurchaseSaved or OnPurchaseFailed hides it for the
            // matching product.
            ActivityPopup.Show(Language.GetTranslatedText("PURCHASES_WAITINGFORSTORE"));
            controller.InitiatePurchase(productId);
        }

    }

    public Product GetProduct(string productId)
    {

        // Needs OnInitialized to have set controller.
        return controller.products.WithID(productId);
    }

    /// <summary>
    /// ProcessPurchase calls this directly when not authenticated. In that case ProcessPurchase
    /// already returns Complete, which is why the store is confirmed here only when authenticated.
    /// </summary>
    public void OnPurchaseSaved(Product product)
    {
        if(DebugSettings.instance.logPurchases)
        {
            Debug.LogFormat("transactionID: {0} - OnPurchaseSaved", product.transactionID);
        }

        if(TurboNet.instance.IsAuthenticated())
        {
            if(DebugSettings.instance.logPurchases)
            {
                Debug.LogFormat("transactionID: {0}, Authenticated. Confirm pending purchase.", product.transactionID);
            }
            controller.ConfirmPendingPurchase(product);
        }

        // Runs for every product, whether or not it was the player's current purchase.
        Wallet.instance.CompleteTransaction(product.transactionID);

        // Succeed if this product was in the pending group (trying to purchase)
        if(GamePrefs.currentPurchaseId == product.definition.id)
        {
            GamePrefs.currentPurchaseId = null;
            GamePrefs.Save();
            
            // For the premium product, the completed purchase is tracked only when Wallet reports
            // two or more subscription periods. A count of 0 or 1 skips both tracking calls; a
            // count of 2 tracks.
            var isPremium = product.definition.id.Equals(RealMoneyItems.premium.productId);
			if(isPremium)
			{
				int numPeriods = Wallet.instance.GetNumberOfSubscriptionPeriods("premium");
				bool isFirstSubscriptionPeriod = numPeriods < 2;
				
				if(!isFirstSubscriptionPeriod)
				{
					AdjustSDK.TrackPurchase(product);
					Analytics.instance.TrackRealMoneyPurchase(product.definition.id, "completed");
				}
			}
			else
			{
				AdjustSDK.TrackPurchase(product);
				Analytics.instance.TrackRealMoneyPurchase(product.definition.id, "completed");
			}

            if(ActivityPopup.IsActive())
            {
                ActivityPopup.Hide();
            }
            
            if(onPurchaseComplete != null)
            {
                onPurchaseComplete();
            }
        }

    }

	/// <summary>
	/// Returns an empty array when the receipt is empty, on platforms other than iOS and Android,
	/// when the Apple app receipt is null, or when Google parsing throws. On iOS the whole app
	/// receipt is parsed and filtered by product id, so several entries can come back; Android
	/// yields exactly one.
	/// </summary>
	public IEnumerable<IPurchaseReceipt> GetReceipts(Product product)
	{
		if(!string.IsNullOrEmpty(product.receipt))
		{
			if(Application.platform == RuntimePlatform.IPhonePlayer)
			{
                var base64receipt = builder.Configure<IAppleConfiguration>().appReceipt;
                if(base64receipt != null)
                {
                    var receiptBytes = System.Convert.FromBase64String(base64receipt);
                    var parser = new UnityEngine.Purchasing.Security.AppleReceiptParser();
                    var receipt = parser.Parse(receiptBytes);
                    var receipts = receipt.inAppPurchaseReceipts.Where(appleProduct => appleProduct.productID.Equals(product.definition.id));
                    return receipts.Cast<IPurchaseReceipt>();
                }
			}
			else if(Application.platform == RuntimePlatform.Android)
			{
				try
				{
					var googleData = new GooglePurchaseData(product.receipt);
					var json = googleData.json;
					
					// purchaseTime is parsed as milliseconds and purchaseState as an int cast to
					// the enum. Parse errors, including those from a receipt that
					// GooglePurchaseData could not read, land in the catch below.
					var purchaseTime = TimeUtil.ServerMillisToDateTime(long.Parse(json.purchaseTime));
					var purchaseState = (GooglePurchaseState)int.Parse(json.purchaseState);
					
					return new IPurchaseReceipt[]{new GooglePlayReceipt(json.productId, product.transactionID, json.packageName, json.purchaseToken, purchaseTime, purchaseState)};
				}
				catch(Exception exc)
				{
					Debug.LogException(exc);
				}
			}
		}
		
		return new IPurchaseReceipt[0];
	}

	/// <summary>
	/// Starts from the current server time and returns it unchanged when no matching receipt entry
	/// is found or any step throws.
	/// </summary>
	public DateTime GetOriginalPurchaseDate(Product product)
	{
		var orginalPurchaseDate = TimeUtil.serverTimeIfAvailable;
		try
		{
			if(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				var parser = new UnityEngine.Purchasing.Security.AppleReceiptParser();
				var base64receipt = builder.Configure<IAppleConfiguration>().appReceipt;
				// Base64 text never contains a double quote, so a receipt containing one is not
				// decoded and the default date stands. A null receipt throws here and is caught
				// below.
				bool isNotSandboxed = !base64receipt.Contains("\"");
				if(isNotSandboxed)
				{
					var receiptBytes = System.Convert.FromBase64String(base64receipt);
					var receipt = parser.Parse(receiptBytes);
					// The first in-app entry with this product id wins.
					foreach(var appleProduct in receipt.inAppPurchaseReceipts)
					{
						if(appleProduct.productID.Equals(product.definition.id))
						{
							orginalPurchaseDate = appleProduct.originalPurchaseDate;
							break;
						}
					}
				}
			}
			else if(Application.platform == RuntimePlatform.Android)
			{
				var googleData = new GooglePurchaseData(product.receipt);
				var purchaseTime = TimeUtil.ServerMillisToDateTime(long.Parse(googleData.json.purchaseTime));
				orginalPurchaseDate = purchaseTime;
			}
		}
		catch(Exception exc)
		{
			Debug.LogException(exc);
		}
		
		return orginalPurchaseDate;
	}
	
    /// <summary>
    /// On iOS the store restores transactions and reports the result asynchronously; success also
    /// stamps Wallet.lastAppReceiptRefresh. Elsewhere, every product with a receipt is passed to
    /// Wallet.RestoreProduct locally, and the background message shows at once.
    /// </summary>
    public void RestorePurchases()
    {
        if(!isInitialized)
        {
            Alert.Show(Language.GetTranslatedText("PURCHASES_RESTORE_PURCHASES_FAILURE"));
            return;
        }

        // If on iOS
        if(Application.platform == RuntimePlatform.IPhonePlayer)
        {
            ActivityPopup.Show(Language.GetTranslatedText("PURCHASES_RESTORING_PURCHASES"));

            if(extensions != null && extensions.GetExtension<IAppleExtensions>() != null)
            {
                extensions.GetExtension<IAppleExtensions>().RestoreTransactions((result) => {

                        ActivityPopup.Hide();
                        
                        if(result)
                        {
                            Wallet.instance.lastAppReceiptRefresh = TimeUtil.serverTimeIfAvailable;
                            Alert.Show(Language.GetTranslatedText("PURCHASES_RESTORE_PURCHASES_SUCCESS"));
                        }
                        else
                        {
                            Alert.Show(Language.GetTranslatedText("PURCHASES_RESTORE_PURCHASES_FAILURE"));
                        }
                    });
            }
            else
            {
                Alert.Show(Language.GetTranslatedText("PURCHASES_RESTORE_PURCHASES_FAILURE"));
            }
        }
        else
        {
            // Check every product to see if it has a receipt
            foreach(var product in controller.products.all)
            {

                if(product.hasReceipt)
                {
                    Debug.LogFormat("Found receipt for {0}, restoring ...", product.definition.id);

                    Wallet.instance.RestoreProduct(product);
                }
            }
            
            Alert.Show(Language.GetTranslatedText("PURCHASES_RESTORE_PURCHASES_BACKGROUND"));
        }
    }
    
#region Listeners
    /// <summary>
    /// Clearing hasFailedToInitialize lets a later successful initialization override an earlier
    /// failure.
    /// </summary>
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        this.controller = controller;
        this.extensions = extensions;
        isDoneInitializing = true;
        hasFailedToInitialize = false;
        var appleExtensions = extensions.GetExtension<IAppleExtensions>();
        if(appleExtensions != null)
        {
            // Deferred notifications are hooked up only where the Apple extension is present.
            appleExtensions.RegisterPurchaseDeferredListener(OnPurchaseDeferred);
        }
    }
    
    /// <summary>
    /// Only logs, so a waiting popup shown by InitiatePurchase stays up, and no callback runs until
    /// the store reports again.
    /// </summary>
    void OnPurchaseDeferred(Product product)
    {
        // Purchase deferred by external source
        Debug.Log("Deferred purchase: " + product.definition.id);
    }

    /// <summary>
    /// Skips the isInitialized check and does not set currentPurchaseId, so ProcessPurchase treats
    /// the result as a restore unless the ids already match.
    /// </summary>
    public void DebugInitiateDeferredPurchase(string deferredPurchaseProductId)
    {
        controller.InitiatePurchase(deferredPurchaseProductId);
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.LogError(error.ToString());
        isDoneInitializing = true;
        hasFailedToInitialize = true;
    }

    /// <summary>
    /// Transactions that Wallet already has as pending or saved are not bought or restored again.
    /// With authentication, a saved transaction completes immediately; otherwise the method syncs
    /// and returns Pending, and OnPurchaseSaved later confirms it. Without authentication, it calls
    /// OnPurchaseSaved and returns Complete. Example: a new purchase matching currentPurchaseId
    /// while authenticated calls BuyProduct, then SynchronizeNow, and returns Pending unless Wallet
    /// already reports it saved.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        Product product = e.purchasedProduct;

        if(DebugSettings.instance.logPurchases)
        {
            Debug.Log("ProcessPurchase: " + product.definition.id + " transactionID: " + product.transactionID);
        }

        bool restorePurchases = false;
		bool productProcessed = Wallet.instance.IsTransactionPending(product.transactionID) || Wallet.instance.IsTransactionSaved(product.transactionID);
		if(!productProcessed)
		{
			if(GamePrefs.currentPurchaseId == product.definition.id)
			{
				// Actual purchase
				Wallet.instance.BuyProduct(product);
				restorePurchases = true;
			}
			else
			{
				// Restoring purchases
				Wallet.instance.RestoreProduct(product);
			}
		}

        if(TurboNet.instance.IsAuthenticated())
        {
            if(Wallet.instance.IsTransactionSaved(product.transactionID))
            {
                Wallet.instance.CompleteTransaction(product.transactionID);
                return PurchaseProcessingResult.Complete;
            }
            // True only when this call bought the player's current product; restored products get
            // the slower SynchronizeSoon.
            if(restorePurchases)
            {
                Synchronizer.instance.SynchronizeNow();
            }
            else
            {
                Synchronizer.instance.SynchronizeSoon();
            }
        }
        else
        {
            if(DebugSettings.instance.logPurchases)
            {
                Debug.LogFormat("transactionId: {0} - Not authenticated, call OnPurchaseSaved and mark as completed", product.transactionID);
            }
            // If we aren't authenticated, then markthe product as complete right away to save it.
            OnPurchaseSaved(e.purchasedProduct);
            return PurchaseProcessingResult.Complete;
        }

        return PurchaseProcessingResult.Pending;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        string errorMsg = string.Empty;

        switch(reason)
        {
            case PurchaseFailureReason.PurchasingUnavailable:
                errorMsg = Language.GetTranslatedText("PURCHASES_ERROR_UNAVAILABLE");
                break;
            case PurchaseFailureReason.ProductUnavailable:
                // ProductUnavailable leaves errorMsg empty, so the failure callback receives an
                // empty string.
                break;
            case PurchaseFailureReason.SignatureInvalid:
                errorMsg = Language.GetTranslatedText("PURCHASES_ERROR_VALIDATION");
                break;
            case PurchaseFailureReason.UserCancelled:
                errorMsg = Language.GetTranslatedText("PURCHASES_ERROR_CANCELLED");
                break;
            case PurchaseFailureReason.PaymentDeclined:
                errorMsg = Language.GetTranslatedText("PURCHASES_ERROR_DECLINED");
                break;
            case PurchaseFailureReason.ExistingPurchasePending:
                errorMsg = Language.GetTranslatedText("PURCHASES_ERROR_EXISTING_PENDING");
                break;
            case PurchaseFailureReason.DuplicateTransaction:
                errorMsg = Language.GetTranslatedText("PURCHASES_ERROR_DUPLICATE");
                break;
            case PurchaseFailureReason.Unknown:
            default:
                errorMsg = Language.GetTranslatedText("PURCHASES_ERROR_UNKNOWN");
                break;
        }

        // Always log purchase failures.
        Debug.LogWarningFormat("Error while purchasing {0}: {1}", product.definition.id, errorMsg);

        // Only process purchase failures if it was started by the player (amd not a restore).
        if(GamePrefs.currentPurchaseId == product.definition.id)
        {
            GamePrefs.currentPurchaseId = null;
            GamePrefs.Save();
           
			// Cancellation is tracked separately from all other failure reasons.
			string status = reason == PurchaseFailureReason.UserCancelled ? "cancelled" : "failed";
			
            Analytics.instance.TrackRealMoneyPurchase(product.definition.id, status);

            // Close any activity popup that is active
            if(ActivityPopup.IsActive())
            {
                ActivityPopup.Hide();
            }

            // Cancellation goes only to onPurchaseCancelled, which defaults to null, and never to
            // onPurchaseFailed.
            if(reason == PurchaseFailureReason.UserCancelled)
            {
                if(onPurchaseCancelled != null)
                {
                    onPurchaseCancelled();
                }
            }
            else if(onPurchaseFailed != null)
            {
                onPurchaseFailed(errorMsg);            
            }
        }
    }
#endregion

	/// <summary>
	/// The receipt is nested JSON: an outer object whose Payload string holds JSON with json and
	/// signature, and json itself holds the purchase fields. That is why three FromJson passes are
	/// made. On failure the strings are emptied and json keeps default fields, so callers' later
	/// parsing throws.
	/// </summary>
	internal class GooglePurchaseData
	{
		[Serializable]
		public struct GooglePurchaseJson {
			/// <summary>
			/// All kept as strings; callers parse purchaseTime and purchaseState themselves.
			/// </summary>
			public string autoRenewing;
			public string orderId;
			public string packageName;
			public string productId;
			public string purchaseTime;
			public string purchaseState;
			public string developerPayload;
			public string purchaseToken;
		}

		[Serializable]
		struct GooglePurchasePayload {
			public string json;
			public string signature;
		}
		
		[Serializable]
		struct GooglePurchaseReceipt {
			public string Payload;
		}

		public string inAppPurchaseData;
		public string inAppDataSignature;
		public GooglePurchaseJson json;

		/// <summary>
		/// Leaves every field at its default.
		/// </summary>
		public GooglePurchaseData() { }

		public GooglePurchaseData(string receipt)
		{
			try
			{
				var googlePurchaseReceipt = JsonUtility.FromJson<GooglePurchaseReceipt>(receipt);
				var googlePurchasePayload = JsonUtility.FromJson<GooglePurchasePayload>(googlePurchaseReceipt.Payload);
				var googleJson = JsonUtility.FromJson<GooglePurchaseJson>(googlePurchasePayload.json);
				
				inAppPurchaseData = googlePurchasePayload.json;
				inAppDataSignature = googlePurchasePayload.signature;
				json = googleJson;
			}
			catch
			{
				Debug.LogError("Could not parse receipt: " + receipt);
				inAppPurchaseData = string.Empty;
				inAppDataSignature = string.Empty;
			}
		}
	}
}
