/*
 * Keeps the player's ledger of currencies, items and subscription periods, and persists it to an
 * encrypted file. Balances are never stored; GetBalance derives them as bought plus earned minus
 * spent. Real-money purchases pass through AddRealMoneyPurchase into newPurchases. GetDataToUpload
 * moves them into a batch for the server, UploadComplete clears that batch and runs
 * per-transaction completion actions, and Merge folds server totals back in. Update drives
 * subscription checks at most once per 300 seconds. A check runs an optional iOS receipt refresh,
 * then a server receipt validation, then FinishValidateSubscriptionReceipt, and
 * isValidatingSubscriptions keeps these runs from overlapping.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Drasania.Net;
using Drasania.Net.OM;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;
using System.Linq;

/// <summary>
/// A single instance holds the whole ledger. Init keeps it across scene loads and calls Load, so
/// realMoneyGoods and virtualGoods are only non-null after Init has run.
/// </summary>
public class Wallet : MonoSingleton<Wallet>
{
    /// <summary>
    /// Newest entry first and capped at maxVirtualLogRecords by LogVirtualTransaction. It is saved,
    /// uploaded and replaced by Merge as a plain list of strings.
    /// </summary>
    public LinkedList<string> virtualPurchaseLog = new LinkedList<string>();
    /// <summary>
    /// Set from the validation response only on iPhone, and set to Renewing by BuySubscription.
    /// PollRefreshSubscriptionStatus treats every value except Cancelled as auto-renewing. It is
    /// persisted as a long.
    /// </summary>
    public SubscriptionStatus premiumSubscriptionStatus = SubscriptionStatus.Unknown;

    /// <summary>
    /// Transaction ids whose purchase batch the server acknowledged (via UploadComplete), kept
    /// until CompleteTransaction drops them. Persisted by Save.
    /// </summary>
    private HashSet<string> savedTransactions = new HashSet<string>();
    /// <summary>
    /// Transaction ids recorded by BuyProduct before the purchase is applied.
    /// MarkTransactionAsSaved or CompleteTransaction removes them. Persisted by Save.
    /// </summary>
    private HashSet<string> pendingTransactions = new HashSet<string>();
    /// <summary>
    /// Raised by Save(upload: true) and written to the file, so an upload request survives a
    /// restart.
    /// </summary>
    public bool needsUpload;
    /// <summary>
    /// Set when reading an existing wallet file throws; the wallet then continues with freshly
    /// created, empty goods.
    /// </summary>
    public bool didLoadFail;
    /// <summary>
    /// Cache behind walletPath. The setter can replace it, and assigning null makes the next get
    /// rebuild the default path.
    /// </summary>
    private static string m_walletPath;

    /// <summary>
    /// The batch of purchases currently handed to the server. A null purchases list means no batch
    /// is waiting for acknowledgment. sendCount grows by one per new batch, and installId is
    /// generated once in Load and then kept in the saved file.
    /// </summary>
    private class RealMoneyPurchasesToSend
    {
        public List<RealMoneyPurchase> purchases;
        public LinkedList<string> realMoneyLog;
        public long sendCount = 0;
        public string installId;
    }

    /// <summary>
    /// Real-money state, serialized as a whole under "realMoneyGoods", including the in-flight
    /// batch. boughtCurrencies holds totals, and newPurchases holds purchases not yet moved into a
    /// batch.
    /// </summary>
    private class RealMoneyGoods
    {
        public Dictionary<Currency, long> boughtCurrencies = new Dictionary<Currency, long>();
        public List<RealMoneyPurchase> newPurchases = new List<RealMoneyPurchase>();
        public LinkedList<string> newRealMoneyLog = new LinkedList<string>();

        public RealMoneyPurchasesToSend purchasesToSend = new RealMoneyPurchasesToSend();

        /// <summary>
        /// Every Currency key gets an entry, so GetBalance and AddRealMoneyPurchase can index
        /// boughtCurrencies without a lookup failing.
        /// </summary>
        public RealMoneyGoods()
        {
            AddMissingCurrencies();
        }

        /// <summary>
        /// Adds a zero entry for each enum value that has none and leaves existing totals
        /// untouched. Load calls it again because a mapped-in dictionary may lack keys.
        /// </summary>
        public void AddMissingCurrencies()
        {
            foreach (Currency c in Enum.GetValues(typeof(Currency)))
                if (!boughtCurrencies.ContainsKey(c))
                    boughtCurrencies.Add(c, 0);
        }

        /// <summary>
        /// Takes the server's totals as the base, then adds back local purchases the server cannot
        /// have counted yet: those in newPurchases and those in the batch awaiting acknowledgment.
        /// Example: the server says Gold 500 and one unsent local purchase gave +100 Gold, so the
        /// result is Gold 600.
        /// </summary>
        public void MergeBoughtCurrencies(Dictionary<Currency, long> boughtCurrencies)
        {
            // The caller's dictionary becomes the field itself, and the loops below add to it in
            // place.
            this.boughtCurrencies = boughtCurrencies;
            AddMissingCurrencies();

            for (int i = 0; i < newPurchases.Count; i++)
            {
                var purchase = newPurchases[i];
                foreach (var entry in purchase.currencies)
                {
                    boughtCurrencies[entry.Key] += entry.Value;
                }
            }

            // purchases is null when no batch is awaiting acknowledgment, so there is nothing
            // extra to add.
            if (purchasesToSend.purchases != null)
            {
                for (int i = 0; i < purchasesToSend.purchases.Count; i++)
                {
                    var purchase = purchasesToSend.purchases[i];
                    foreach (var entry in purchase.currencies)
                    {
                        boughtCurrencies[entry.Key] += entry.Value;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Virtual state and purchase counters. It is uploaded as a JSON string and can be replaced
    /// wholesale by Merge, so any field added here travels with it.
    /// </summary>
    public class VirtualGoods
    {
        public int totalRealMoneyPurchases = 0;
        public int totalVerifiedRealMoneyPurchases = 0;
        public double totalUSDSpent = 0;
        public Dictionary<string, Item> ownedItems = new Dictionary<string, Item>();
        public Dictionary<string, Subscription> subscriptions = new Dictionary<string, Subscription>();
        public Dictionary<Currency, long> earnedCurrencies = new Dictionary<Currency, long>();
        public Dictionary<Currency, long> spentCurrencies = new Dictionary<Currency, long>();

        public VirtualGoods()
        {
            AddMissingCurrencies();
        }

        /// <summary>
        /// Both earned and spent get zero entries, so GetBalance, Spend and GiveCurrencies can use
        /// the indexer directly.
        /// </summary>
        public void AddMissingCurrencies()
        {
            foreach (Currency c in Enum.GetValues(typeof(Currency)))
            {
                if (!earnedCurrencies.ContainsKey(c))
                    earnedCurrencies.Add(c, 0);
                if (!spentCurrencies.ContainsKey(c))
                    spentCurrencies.Add(c, 0);
            }
        }
    }

    /// <summary>
    /// One real-money transaction. currencies is empty for subscriptions, and date defaults to the
    /// UTC time the record is created.
    /// </summary>
    public class RealMoneyPurchase
    {
        public Dictionary<Currency, long> currencies;
        public string productId;
        public string transactionId;
        public string realMoney;
        public double priceInUSD = 0;
        public DateTime date = DateTime.UtcNow;

        /// <summary>
        /// Produces the log line: the date, then ", +amount Currency" for each entry, then the
        /// product id, the localized price string and the transaction id. Example shape:
        /// "&lt;date&gt;, +500 Gold, &lt;productId&gt;, &lt;price&gt;, &lt;transactionId&gt;".
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder();
            s.Append(date);
            foreach (var entry in currencies)
            {
                s.Append(", +");
                s.Append(entry.Value);
                s.Append(" ");
                s.Append(entry.Key);
            }
            s.Append(", ");
            s.Append(productId);
            s.Append(", ");
            s.Append(realMoney);
            s.Append(", ");
            s.Append(transactionId);
            return s.ToString();
        }
    }

    public class Item
    {
        /// <summary>
        /// Not stored with the item, because ownedItems is keyed by name. UpdateItemNames copies
        /// each key back into this field after a load or a merge.
        /// </summary>
        [Ignore] public string name;
        public int amount;
        public DateTime purchaseDate;

        /// <summary>
        /// Starts with a count of one. purchaseDate is filled only by AddItems when the name is
        /// acquired for the first time.
        /// </summary>
        public Item(string name)
        {
            this.name = name;
            this.amount = 1;
        }

        public Item()
        {
        }
    }

    /// <summary>
    /// AddSubscription keeps periods sorted by end, earliest first.
    /// </summary>
    public class Subscription
    {
        public List<SubscriptionPeriod> periods = new List<SubscriptionPeriod>();
    }

    public class SubscriptionPeriod
    {
        /// <summary>
        /// An end of DateTime.MinValue is treated by IsSubscribed as an open period that counts
        /// from start.
        /// </summary>
        public DateTime start;
        public DateTime end;
    }

    /// <summary>
    /// Saved as its numeric value and cast back in Load, so reordering members changes what stored
    /// files mean.
    /// </summary>
    public enum SubscriptionStatus
    {
        Unknown = 0,
        Renewing,
        Cancelled
    }

    /// <summary>
    /// Both are assigned in Load, with empty defaults when nothing could be read.
    /// </summary>
    private RealMoneyGoods realMoneyGoods;
    private VirtualGoods virtualGoods;

    /// <summary>
    /// LogRealMoneyPurchase trims the oldest entries until the list is below this count before
    /// adding, so it holds at most this many.
    /// </summary>
    private const int maxRealMoneyLogRecords = 999;
    /// <summary>
    /// Limit for virtualPurchaseLog, enforced the same way by LogVirtualTransaction.
    /// </summary>
    private const int maxVirtualLogRecords = 80;

    /// <summary>
    /// Marks a change that was made in memory but not saved; Save clears it.
    /// </summary>
    public bool isDirty;
    /// <summary>
    /// Starts true and defaults to true when the saved file lacks it, so the first poll with a
    /// premium subscription triggers a validation.
    /// </summary>
    public bool hasNonValidatedSubscriptionPeriod = true;
    /// <summary>
    /// Not saved. It starts at MinValue, so the first iOS check sees a very large time since the
    /// last refresh. The refresh callback, BuyProduct and RestoreProduct update it.
    /// </summary>
    public DateTime lastAppReceiptRefresh = DateTime.MinValue;

    /// <summary>
    /// Keyed by store transaction id. BuyProduct fills it, UploadComplete invokes it and
    /// CompleteTransaction removes it. It lives only in memory.
    /// </summary>
    private Dictionary<string, Action> transactionCompletedActions = new Dictionary<string, Action>();

    /// <summary>
    /// True when any bought currency total is positive, the starter pack item is owned, premium is
    /// active, or at least two premium periods are stored.
    /// </summary>
    public bool boughtAnything
    {
        get
        {
            foreach (Currency c in Enum.GetValues(typeof(Currency)))
                if (realMoneyGoods.boughtCurrencies[c] > 0)
                    return true;

            if (OwnsItem("discount-starter-pack"))
            {
                return true;
            }

            if (Premium.hasPremium)
                return true;

            // A single stored premium period does not count here; two or more do.
            if (virtualGoods.subscriptions.TryGetValue("premium", out Subscription subscription))
                if (subscription.periods.Count >= 2)
                    return true;

            return false;
        }
    }

    /// <summary>
    /// Checks the wallet item first. Once the store is initialized it also checks for a receipt on
    /// either of two product ids. Before initialization, only the wallet item counts.
    /// </summary>
    public bool isStarterPackOwned
    {
        get
        {
            if (OwnsItem("discount-starter-pack"))
            {
                return true;
            }

            if (MonoSingleton<Purchases>.instance.isInitialized)
            {
                var product = MonoSingleton<Purchases>.instance.GetProduct("com.drasania.bmx2.discount_starter_pack");
                if (product.hasReceipt)
                {
                    return true;
                }

                var altProduct = MonoSingleton<Purchases>.instance.GetProduct("com.drasania.bmx2.discount_starter_pack.alt");
                if (altProduct.hasReceipt)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Built lazily under the documents path. When the raw-user-files debug flag is on, the ".ms"
    /// text is replaced with ".json".
    /// </summary>
    public static string walletPath
    {
        get
        {
            if (m_walletPath == null)
            {
                m_walletPath = Path.Combine(Paths.DocumentsPath, "wallet.ms");
                if (DebugSettings.instance.useRawUserFiles)
                    m_walletPath = m_walletPath.Replace(".ms", ".json");
            }
            return m_walletPath;
        }
        set { m_walletPath = value; }
    }

    /// <summary>
    /// Returns the live list. GetDataToUpload swaps in a new list, so a reference a caller keeps
    /// stops seeing later entries.
    /// </summary>
    public LinkedList<string> newRealMoneyLog
    {
        get
        {
            return realMoneyGoods.newRealMoneyLog;
        }
    }

    /// <summary>
    /// Running total added by AddRealMoneyPurchase, using the USD price chosen in BuyCurrencies or
    /// passed to BuySubscription.
    /// </summary>
    public double totalSpent
    {
        get { return virtualGoods.totalUSDSpent; }
    }

    public int realMoneyPurchases
    {
        get { return virtualGoods.totalRealMoneyPurchases; }
    }

    public int verifiedRealMoneyPurchases
    {
        get { return virtualGoods.totalVerifiedRealMoneyPurchases; }
    }

    /// <summary>
    /// Reads balances through GetBalance, so it can also trigger the negative-balance correction
    /// and a save.
    /// </summary>
    public bool hasCurrency
    {
        get { return (GetBalance(Currency.Gold) > 0 || GetBalance(Currency.Cash) > 0); }
    }

    public bool hasRockets
    {
        get { return GetItemAmount("rocket") > 0; }
    }

    /// <summary>
    /// Loading happens here, so members that touch realMoneyGoods or virtualGoods must not run
    /// before Init.
    /// </summary>
    protected override void Init()
    {
        base.Init();
        DontDestroyOnLoad(gameObject);
        Load();
    }

    /// <summary>
    /// Derived on every call. Example: bought 100, earned 50, spent 30 gives 120.
    /// </summary>
    public long GetBalance(Currency currency)
    {
        long bought = realMoneyGoods.boughtCurrencies[currency];
        long earned = virtualGoods.earnedCurrencies[currency];
        long spent = virtualGoods.spentCurrencies[currency];
        long result = bought + earned - spent;
        // Example: bought 100, earned 20, spent 150 gives -30. Spent becomes 120, the excess of 30
        // is written to the log, the wallet is saved with an upload, and the method returns 0.
        if (result < 0)
        {
            // Negative balance - this shouldn't ever happen! Currently thinking that merge conflict
            // is the likely reason, so fix by setting spent equal to bought + earned
            long newSpentAmount = bought + earned;
            virtualGoods.spentCurrencies[currency] = newSpentAmount;
            long addedSpentAmount = spent - newSpentAmount;
            // Money takes the cash amount first and the gold amount second here, so only the
            // corrected currency carries a value.
            Money fakeMoney = new Money(
                currency == Currency.Cash ? addedSpentAmount : 0,
                currency == Currency.Gold ? addedSpentAmount : 0
            );
            LogAcquiredCurrencies("Correction of negative balance", fakeMoney);
            Save(upload: true);
            result = bought + earned - newSpentAmount;
        }

        return result;
    }

    public long GetBoughtCurrency(Currency currency)
    {
        return realMoneyGoods.boughtCurrencies[currency];
    }

    public long GetEarnedCurrency(Currency currency)
    {
        return virtualGoods.earnedCurrencies[currency];
    }

    public long GetSpentCurrency(Currency currency)
    {
        return virtualGoods.spentCurrencies[currency];
    }

    public bool CanAffordItem(VirtualItems.VirtualItem item)
    {
        // A null item is unaffordable. Both currencies are compared even when a price is zero, and
        // each balance read may apply the negative-balance correction.
        return item != null && GetBalance(Currency.Cash) >= item.price.cashAmount && GetBalance(Currency.Gold) >= item.price.goldAmount;
    }

    /// <summary>
    /// Returns 0 for a name never acquired. A negative count is repaired by granting its absolute
    /// value: for example, -2 plus a grant of 2 gives 0. The recursive call then finds a
    /// non-negative amount and returns it.
    /// </summary>
    public int GetItemAmount(string name)
    {
        virtualGoods.ownedItems.TryGetValue(name, out Item item);
        if (item == null)
            return 0;
        if (item.amount < 0)
        {
            // Negative amount shouldn't happen - give item instead as a fix!
            GiveItem("Correction of negative item amount", name, -item.amount, saveNow: true);
            return GetItemAmount(name);
        }
        return item.amount;
    }

    /// <summary>
    /// Takes one unit, and only when at least one is owned. The change is flagged through isDirty
    /// and is not saved here.
    /// </summary>
    public bool ConsumeItem(string name)
    {
        if (GetItemAmount(name) > 0)
        {
            virtualGoods.ownedItems[name].amount--;
            isDirty = true;
            return true;
        }

        return false;
    }

    public bool OwnsItem(string name)
    {
        return GetItemAmount(name) > 0;
    }

    /// <summary>
    /// Uses server time when available. A period with a known end stays active until one day after
    /// that end. A period whose end is MinValue stays active for seven days after its start.
    /// Example: a period ending at 12:00 still counts at 11:00 the next day.
    /// </summary>
    public bool IsSubscribed(string subscriptionId)
    {
        DateTime currentTime = TimeUtil.serverTimeIfAvailable;

        const double subscriptionCausalityTimeSeconds = 7 * 24 * 60 * 60;
        const double subscriptionEndExtraSeconds = 24 * 60 * 60;

        if (virtualGoods.subscriptions.TryGetValue(subscriptionId, out Subscription subscription))
        {
            for (int i = 0; i < subscription.periods.Count; i++)
            {
                var period = subscription.periods[i];
                // Computed for every period but only used when end is set; adding a day to
                // MinValue is still valid.
                DateTime end = period.end.AddSeconds(subscriptionEndExtraSeconds);
                if (period.end != DateTime.MinValue)
                {
                    if (currentTime <= end)
                        return true;
                }
                else
                {
                    DateTime start = period.start.AddSeconds(subscriptionCausalityTimeSeconds);
                    if (currentTime <= start)
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True for any stored entry under the id, even if every period has expired.
    /// </summary>
    public bool HasBoughtSubscription(string subscriptionId)
    {
        return virtualGoods.subscriptions.ContainsKey(subscriptionId);
    }

    /// <summary>
    /// Calls back once per period in stored order, earliest end first.
    /// </summary>
    public void ForEachSubscriptionPeriod(string subscriptionId, Action<DateTime, DateTime> callback)
    {
        if (!virtualGoods.subscriptions.TryGetValue(subscriptionId, out Subscription subscription))
            return;

        for (int i = 0; i < subscription.periods.Count; i++)
        {
            var period = subscription.periods[i];
            callback(period.start, period.end);
        }
    }

    /// <summary>
    /// Returns the latest end among the periods. It returns MinValue when there is no entry or no
    /// periods, and periods with a MinValue end never raise it.
    /// </summary>
    public DateTime GetSubscriptionExpirationDate(string subscriptionId)
    {
        if (!virtualGoods.subscriptions.TryGetValue(subscriptionId, out Subscription subscription))
            return DateTime.MinValue;

        var expirationTime = DateTime.MinValue;
        for (int i = 0; i < subscription.periods.Count; i++)
        {
            var period = subscription.periods[i];

            if (expirationTime < period.end)
            {
                expirationTime = period.end;
            }
        }

        return expirationTime;
    }

    /// <summary>
    /// Reuses one network client, creating it on first use; PollRefreshSubscriptionStatus polls it.
    /// The premium product's receipt is sent. Each returned record is matched to a stored premium
    /// period by start time, within the tolerance of GetSubscriptionPeriod. Both the success path
    /// and the error path end in FinishValidateSubscriptionReceipt, which clears
    /// isValidatingSubscriptions.
    /// </summary>
    public void BeginValidateSubscriptionReceipt()
    {
        subscriptionClient = subscriptionClient ?? MonoSingleton<TurboNet>.instance.InstantiateClient();
        var onSuccess = new Action<IDictionary<string, object>>(response =>
        {
            if (DebugSettings.instance.logPurchases) Debug.Log("Subscriptions - validation succeeded");

            var premiumTracksManager = PremiumTracksManager.instance;
            bool didUnlockTracks = false;
            bool hasRemainingNonValidatedPeriods = false;
            string errorMessage = null;

            try
            {
                // Any exception while reading the response is handled by the catch below, and the
                // code still goes on to Save and a failed finish.
                var subscriptions = response.GetRequiredValue<List<object>>("subscriptions");
                for (int i = 0; i < subscriptions.Count; i++)
                {
                    // Entries that are not dictionaries are logged and skipped, and later entries
                    // are still processed.
                    var dict = subscriptions[i] as Dictionary<string, object>;
                    if (dict == null)
                    {
                        Debug.LogError("Invalid ValidateStoreReceipt response " + JSON.Serialize(response));
                        continue;
                    }

                    string productId = dict.GetRequiredValue<string>("productId");
                    // The server sends millisecond timestamps, and TimeUtil converts them to
                    // DateTime.
                    long android_startDate = dict.GetRequiredValue<long>("startDate");
                    long android_currentExpirationDate = dict.GetRequiredValue<long>("expirationDate");

                    DateTime startDate = TimeUtil.ServerMillisToDateTime(android_startDate);
                    DateTime expirationDate = TimeUtil.ServerMillisToDateTime(android_currentExpirationDate);

                    // A new start time adds a period and counts a renewal: analytics, the tracking
                    // SDK and the verified-purchase count. A known start only has its end updated,
                    // so receiving the same period again is not counted twice.
                    var existingPeriod = GetSubscriptionPeriod("premium", startDate);
                    if (existingPeriod == null)
                    {
                        AddSubscription("premium", startDate, expirationDate);
                        OnSubscriptionRenewed();

                        if (DebugSettings.instance.logPurchases)
                            Debug.LogFormat("Subscriptions - Received new subscription period from server: {0} - {1}", startDate, expirationDate);
                    }
                    else
                    {
                        existingPeriod.end = expirationDate;

                        if (DebugSettings.instance.logPurchases)
                            Debug.LogFormat("Subscriptions - Received updated subscription period from server: {0} - {1}", startDate, expirationDate);
                    }

                    // Asked once per record. Any true result makes the tracks manager save after
                    // the loop.
                    if (premiumTracksManager.UnlockWeeksFromPremiumSubscription())
                    {
                        didUnlockTracks = true;
                    }
                }

                // On iPhone only. With time remaining the status becomes Renewing. If the
                // subscription expired more than subscriptionRenewalTimeoutSeconds ago, it becomes
                // Cancelled. If it expired more recently, for example 3 hours ago, the status is
                // left as it was.
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    if (GetRemainingSubscriptionTime("premium") == TimeSpan.Zero)
                    {
                        var currentTime = TimeUtil.serverTimeIfAvailable;
                        DateTime subscriptionExpirationDate = GetSubscriptionExpirationDate("premium");
                        TimeSpan timeSinceExpiration = currentTime - subscriptionExpirationDate;
                        if (timeSinceExpiration > TimeSpan.FromSeconds(subscriptionRenewalTimeoutSeconds))
                        {
                            if (DebugSettings.instance.logPurchases) Debug.LogFormat("Subscriptions - cancelling subscription because no more time left. Now: {0}, expires: {1}, timeSinceExpiration: {2}", currentTime, subscriptionExpirationDate, timeSinceExpiration);
                            premiumSubscriptionStatus = SubscriptionStatus.Cancelled;
                        }
                        else if (DebugSettings.instance.logPurchases) Debug.LogFormat("Subscriptions - {0} since expiring, leaving status at {1}", timeSinceExpiration.ToString(), premiumSubscriptionStatus);
                    }
                    else
                    {
                        if (DebugSettings.instance.logPurchases) Debug.LogFormat("Subscriptions - {0} left, subscription is renewing", GetRemainingSubscriptionTime("premium").ToString());
                        premiumSubscriptionStatus = SubscriptionStatus.Renewing;
                    }
                }

                if (DebugSettings.instance.logPurchases) Debug.Log("Subscriptions - We now have validated all subscription periods");
                // Reached only when the loop and the status step finish without an exception, so a
                // failed parse leaves validation due on the next poll.
                hasNonValidatedSubscriptionPeriod = false;

                // This flag becomes the success argument below and is only set on this
                // exception-free path.
                hasRemainingNonValidatedPeriods = true;
            }
            catch (Exception ex)
            {
                errorMessage = string.IsNullOrEmpty(ex.Message) ? ex.ToString() : ex.Message;
                Debug.LogException(ex);
            }

            // The tracks manager is saved only when a record actually unlocked something.
            if (didUnlockTracks)
            {
                premiumTracksManager.Save(upload: true);
            }

            // The wallet is saved and an upload requested whether parsing succeeded or not,
            // keeping any periods added before an exception.
            Save(upload: true);

            FinishValidateSubscriptionReceipt(success: hasRemainingNonValidatedPeriods, errorMessage);
        });

        if (DebugSettings.instance.logPurchases) Debug.Log("Subscriptions - sending validation request");
        // Sends the premium product's current receipt string. A transport error goes straight to a
        // failed finish, carrying the error text.
        subscriptionClient.ValidateStoreReceipt(RealMoneyItems.premium.product.receipt, onSuccess, error =>
        {
            FinishValidateSubscriptionReceipt(success: false, error);
        });
    }

    /// <summary>
    /// Saves locally without requesting an upload.
    /// </summary>
    public void IncreaseVerifiedPurchases()
    {
        virtualGoods.totalVerifiedRealMoneyPurchases++;
        Save(upload: false);
    }

    /// <summary>
    /// Runs once for each newly seen server period. It reports the premium product as a completed
    /// purchase, then raises the verified count.
    /// </summary>
    private void OnSubscriptionRenewed()
    {
        UnityEngine.Purchasing.Product product = RealMoneyItems.premium.product;
        MonoSingleton<Analytics>.instance.TrackRealMoneyPurchase(product.definition.id, "completed");
        AdjustSDK.TrackPurchase(product);
        IncreaseVerifiedPurchases();
    }

    /// <summary>
    /// Called every frame from Update and returns early while no store singleton exists, in which
    /// case the client is not polled either. Once per checkSubscriptionInterval of real time it
    /// validates if a period is unvalidated, or if the latest period has expired and the status is
    /// not Cancelled. An Unknown status counts as renewing.
    /// </summary>
    public void PollRefreshSubscriptionStatus()
    {
        if (!MonoSingleton<Purchases>.hasInstance)
            return;

        float elapsed = Time.realtimeSinceStartup;
        float sinceLastCheck = elapsed - lastSubscriptionCheck;

        if (sinceLastCheck > checkSubscriptionInterval)
        {
            lastSubscriptionCheck = elapsed;
            if (HasBoughtSubscription("premium"))
            {
                bool hasExpiredSubscriptionPeriod = GetRemainingSubscriptionTime("premium") == TimeSpan.Zero;
                bool isAutoRenewing = premiumSubscriptionStatus != SubscriptionStatus.Cancelled;
                // && binds tighter than ||, so an unvalidated period triggers validation whether
                // or not anything has expired.
                if (hasNonValidatedSubscriptionPeriod || hasExpiredSubscriptionPeriod && isAutoRenewing)
                {
                    if (DebugSettings.instance.logPurchases) Debug.LogFormat("Subscriptions - hasNonValidatedSubscriptionPeriod: {0}, hasExpiredSubscriptionPeriod: {1}, isAutoRenewing: {2}, isValidatingSubscriptions: {3}", hasNonValidatedSubscriptionPeriod, hasExpiredSubscriptionPeriod, isAutoRenewing, isValidatingSubscriptions);
                    ValidateSubscriptionReceipt("premium");
                }
            }
        }

        // Once created, the client is polled on every call, not only when the interval check
        // passes.
        if (subscriptionClient != null)
        {
            subscriptionClient.Poll();
        }
    }

    /// <summary>
    /// Starting at zero means the first check happens once the app has run longer than
    /// checkSubscriptionInterval.
    /// </summary>
    private float lastSubscriptionCheck = 0f;
    private Drasania.Net.Client subscriptionClient;
    /// <summary>
    /// Set by ValidateSubscriptionReceipt and cleared only in FinishValidateSubscriptionReceipt;
    /// while it is true, new validation requests are ignored.
    /// </summary>
    private bool isValidatingSubscriptions = false;
    /// <summary>
    /// FinishValidateSubscriptionReceipt takes and clears both callbacks, so each one is invoked at
    /// most once per validation.
    /// </summary>
    private Action onSubscriptionValidationRefresh;
    private const float checkSubscriptionInterval = 300f;
    /// <summary>
    /// One day in seconds: the grace after expiry before the iOS status is set to Cancelled.
    /// </summary>
    private const float subscriptionRenewalTimeoutSeconds = 3600f * 24;
    private Action<string> onSubscriptionValidationFailure;

    /// <summary>
    /// Off iPhone it validates directly. On iPhone it first refreshes the app receipt when the
    /// receipt is empty, or when the last refresh predates the latest expiration. In either case at
    /// least five minutes must have passed since the last refresh.
    /// </summary>
    private void ValidateSubscriptionReceipt(string productId)
    {
        if (isValidatingSubscriptions)
            return;

        isValidatingSubscriptions = true;

        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // Check if we need to refresh app receipt on iOS or subscription might be too old 
            var subscriptionExpirationDate = GetSubscriptionExpirationDate("premium");
            var now = TimeUtil.serverTimeIfAvailable;
            var timeSinceLastAppReceiptRefresh = now - lastAppReceiptRefresh;
            string receipt = RealMoneyItems.premium.product.receipt;
            // Example: with lastAppReceiptRefresh still MinValue and any stored expiration, both
            // conditions hold, so a refresh is requested.
            bool shouldRefreshSubscriptionReceipt = ((string.IsNullOrEmpty(receipt) || lastAppReceiptRefresh < subscriptionExpirationDate) && timeSinceLastAppReceiptRefresh >= TimeSpan.FromMinutes(5));
            if (shouldRefreshSubscriptionReceipt)
            {
                if (MonoSingleton<GameSystem>.hasInstance)
                {
                    // We can't refresh app receipt when player is in a race
                    return;
                }
                if (DebugSettings.instance.logPurchases) Debug.LogFormat("Subscriptions - should refresh app receipt, now: {0}, lastAppReceiptRefresh: {1}, timeSinceLastAppReceiptRefresh: {2}", now, lastAppReceiptRefresh, timeSinceLastAppReceiptRefresh);
                var appleEx = MonoSingleton<Purchases>.instance.extensions.GetExtension<IAppleExtensions>();
                // On success the refresh time is stamped and validation proceeds. On failure the
                // run finishes as failed.
                appleEx.RefreshAppReceipt((appReceipt) => OnValidateSubscriptionIosAppReceiptRefreshed(appReceipt), OnValidateSubscriptionIosAppReceiptRefreshFailed);
            }
            else
            {
                if (DebugSettings.instance.logPurchases) Debug.Log("Subscriptions - no need to update app receipt");
                BeginValidateSubscriptionReceipt();
            }
        }
        else
        {
            BeginValidateSubscriptionReceipt();
        }
    }

    private void OnValidateSubscriptionIosAppReceiptRefreshed(string appReceipt)
    {
        // Stamped before validating, so checks within the next five minutes skip another refresh.
        lastAppReceiptRefresh = TimeUtil.serverTimeIfAvailable;
        BeginValidateSubscriptionReceipt();
    }

    private void OnValidateSubscriptionIosAppReceiptRefreshFailed()
    {
        FinishValidateSubscriptionReceipt(success: false, "Failed to download iOS app receipt.");
    }

    /// <summary>
    /// The flag and both callbacks are cleared before either callback runs. A callback that starts
    /// a new validation is therefore not blocked, and any callbacks it registers are not wiped.
    /// </summary>
    private void FinishValidateSubscriptionReceipt(bool success, string errorMessage)
    {
        isValidatingSubscriptions = false;
        var refreshCallback = onSubscriptionValidationRefresh;
        var failureCallback = onSubscriptionValidationFailure;
        onSubscriptionValidationRefresh = null;
        onSubscriptionValidationFailure = null;

        if (success)
        {
            if (DebugSettings.instance.logPurchases) Debug.Log("Subscriptions - validation finished successfully");
            refreshCallback?.Invoke();
        }
        else
        {
            if (DebugSettings.instance.logPurchases) Debug.Log("Subscriptions - validation failed, error: " + errorMessage);
            failureCallback?.Invoke(errorMessage);
        }
    }

    /// <summary>
    /// Clamped at zero. With no periods the expiration is MinValue, so the difference is negative
    /// and zero is returned.
    /// </summary>
    public TimeSpan GetRemainingSubscriptionTime(string subscriptionId)
    {
        var now = TimeUtil.serverTimeIfAvailable;
        DateTime expirationDate = GetSubscriptionExpirationDate(subscriptionId);
        var timeSpan = expirationDate - now;

        if (timeSpan.Ticks <= 0)
            return TimeSpan.Zero;
        return timeSpan;
    }

    /// <summary>
    /// Needs an accurate server time and does nothing without one. It removes periods that ended
    /// more than 30 days ago, but the loop condition always keeps at least one period per
    /// subscription. Because periods are sorted by end, the oldest go first. Example: three periods
    /// that ended 90, 60 and 10 days ago lose the first two. It saves with an upload only if
    /// something was removed.
    /// </summary>
    public void ClearStaleSubscriptions()
    {
        var now = TimeUtil.serverTimeAccurate;
        if (!now.HasValue)
            return;

        const int HISTORICAL_DAYS = 30;
        var olderThanDate = new TimeSpan(HISTORICAL_DAYS, 0, 0, 0);
        bool changed = false;

        foreach (var subscription in virtualGoods.subscriptions.Values)
        {
            for (int i = 0; i < subscription.periods.Count && subscription.periods.Count > 1; i++)
            {
                var period = subscription.periods[i];
                if (now.HasValue && now.Value > period.end + olderThanDate)
                {
                    // Clear older than 30days subscriptions to avoid stacking of history subscription periods
                    subscription.periods.RemoveAt(i);
                    // Steps back so the element that shifted into slot i is checked next.
                    i--;
                    changed = true;
                }
            }
        }

        if (changed)
            Save(upload: true);
    }

    /// <summary>
    /// Takes the store's localized price as the USD value when the store currency is USD. Otherwise
    /// it uses the item's configured priceInUSD; for example, a price in euros falls back to
    /// rma.priceInUSD.
    /// </summary>
    public void BuyCurrencies(Product product, RealMoneyItems.RealMoneyItem rma, Money currencies)
    {
        double priceInUSD = product.metadata.isoCurrencyCode == "USD"
            ? (double)product.metadata.localizedPrice : rma.priceInUSD;

        BuyCurrencies(product.definition.id, product.transactionID, priceInUSD, product.metadata.localizedPriceString, currencies);
    }

    /// <summary>
    /// The record keeps only non-zero currencies, and AddRealMoneyPurchase credits, logs and saves
    /// it.
    /// </summary>
    private void BuyCurrencies(string productId, string transactionId, double priceInUSD, string realMoney, Money amount)
    {
        Dictionary<Currency, long> cost = MakeCurrencyDictionary(amount);
        var transaction = new RealMoneyPurchase
        {
            currencies = cost,
            productId = productId,
            transactionId = transactionId,
            realMoney = realMoney,
            priceInUSD = priceInUSD
        };
        AddRealMoneyPurchase(transaction);
    }

    /// <summary>
    /// Product ids with no matching item are ignored. Unlike BuyProduct, it performs no duplicate
    /// check, records no pending transaction and registers no completion action.
    /// </summary>
    public void RestoreProduct(Product product)
    {
        RealMoneyItems.RealMoneyItem item = RealMoneyItems.RealMoneyItem.FromProductId(product.definition.id);
        if (item != null)
        {
            if (DebugSettings.instance.logPurchases) Debug.LogFormat("Restoring product with productId: {0}, itemId: {1}", product.definition.id, item.itemId);
            item.ApplyPurchase(product, true);
            lastAppReceiptRefresh = TimeUtil.serverTimeIfAvailable;
        }
    }

    public void BuyProduct(Product product)
    {
        // Only newPurchases is searched. A transaction already moved into purchasesToSend does not
        // match here.
        var hasReceiptAlready = realMoneyGoods.newPurchases.Any(item => item.transactionId == product.transactionID);
        if (hasReceiptAlready)
        {
            Debug.LogWarningFormat("Tried to buy duplicate product, id: {0}, transactionId: {1}", product.definition.id, product.transactionID);
            return;            
        }
        else
        {
            // The id is recorded as pending before ApplyPurchase runs.
            AddPendingTransaction(product);
        }

        RealMoneyItems.RealMoneyItem item = RealMoneyItems.RealMoneyItem.FromProductId(product.definition.id);
        if (item != null)
        {
            if (DebugSettings.instance.logPurchases) Debug.LogFormat("Buying product with productId: {0}, itemId: {1}", product.definition.id, item.itemId);
            item.ApplyPurchase(product, false);
            lastAppReceiptRefresh = TimeUtil.serverTimeIfAvailable;
        }

        // Registered even when no item matches the product id. UploadComplete runs it once the
        // server acknowledges the batch, and a later purchase with the same id replaces it.
        transactionCompletedActions[product.transactionID] = () =>
        {
            MonoSingleton<Purchases>.instance.OnPurchaseSaved(product);
        };
    }
    
    private void AddPendingTransaction(Product product)
    {
        pendingTransactions.Add(product.transactionID);
    }

    private void RemovePendingTransaction(string transactionId)
    {
        pendingTransactions.Remove(transactionId);
    }

    public bool IsTransactionPending(string transactionId)
    {
        return pendingTransactions.Contains(transactionId);
    }

    /// <summary>
    /// Moves the id from pending to saved.
    /// </summary>
    public void MarkTransactionAsSaved(string transactionId)
    {
        pendingTransactions.Remove(transactionId);
        savedTransactions.Add(transactionId);
    }

    public bool IsTransactionSaved(string transactionId)
    {
        return savedTransactions.Contains(transactionId);
    }

    /// <summary>
    /// Forgets the id in both sets and drops its completion action.
    /// </summary>
    public void CompleteTransaction(string transactionId)
    {
        savedTransactions.Remove(transactionId);
        pendingTransactions.Remove(transactionId);
        transactionCompletedActions.Remove(transactionId);
    }

    /// <summary>
    /// Returns false without any change when the cost cannot be paid. Otherwise it spends the cost,
    /// adds one unit per name, logs both sides, then saves with an upload or only marks the wallet
    /// dirty.
    /// </summary>
    public bool BuyItems(Money cost, bool saveNow, params string[] itemNames)
    {
        Dictionary<Currency, long> currencies = MakeCurrencyDictionary(cost);

        if (CanAfford(currencies))
            Spend(currencies);
        else
            return false;

        DateTime date = DateTime.UtcNow;
        Item[] items = MakeItems(itemNames);
        AddItems(date, items);

        LogItemsAcquired(date, currencies, items, null);

        if (saveNow)
            Save(upload: true);
        else
            isDirty = true;

        return true;
    }

    /// <summary>
    /// Only positive amounts are checked against the balance, so negative entries always pass.
    /// Example: a Gold balance of 50 against a cost of 80 returns false.
    /// </summary>
    private bool CanAfford(Dictionary<Currency, long> currencies)
    {
        foreach (var entry in currencies)
        {
            if (GetBalance(entry.Key) < entry.Value && entry.Value > 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Adds each amount to the spent total and reports the old and new totals to analytics; the
    /// return value is always true.
    /// </summary>
    private bool Spend(Dictionary<Currency, long> currencies)
    {
        foreach (var entry in currencies)
        {
            var prev = virtualGoods.spentCurrencies[entry.Key];
            virtualGoods.spentCurrencies[entry.Key] += entry.Value;

            Analytics.instance.TrackCurrencyFlow(entry.Key, false, prev, virtualGoods.spentCurrencies[entry.Key]);
        }
        return true;
    }

    /// <summary>
    /// Stores the period under "premium" whatever the product id. It records a real-money purchase
    /// with no currencies, which saves and uploads inside AddRealMoneyPurchase. The validation flag
    /// and Renewing status are set after that save, so with saveNow false they stay in memory until
    /// the next Save.
    /// </summary>
    public void BuySubscription(Product product, double priceInUSD, DateTime start, DateTime end, bool saveNow)
    {
        string productId = product.definition.id;

        AddSubscription("premium", start, end);
        LogSubscriptionAcquired(start, end, "premium", null);

        var purchase = new RealMoneyPurchase
        {
            currencies = new Dictionary<Currency, long>(),
            productId = productId,
            transactionId = product.transactionID,
            realMoney = product.metadata.localizedPriceString,
            priceInUSD = priceInUSD
        };
        AddRealMoneyPurchase(purchase);

        if (DebugSettings.instance.logPurchases) Debug.Log("Subscriptions - invalidating periods because BuySubscription was called");
        hasNonValidatedSubscriptionPeriod = true;

        // Assume subscription is renewing until validated otherwise
        premiumSubscriptionStatus = SubscriptionStatus.Renewing;

        if (saveNow)
            Save(upload: true);
    }

    /// <summary>
    /// Creates the entry on first use, then appends the period and re-sorts by end, earliest first.
    /// No duplicate check is made, so the same period added twice is stored twice, and periods with
    /// a MinValue end sort to the front.
    /// </summary>
    public void AddSubscription(string subscriptionId, DateTime start, DateTime end)
    {
        Subscription subscription = null;
        virtualGoods.subscriptions.TryGetValue(subscriptionId, out subscription);
        if (subscription == null)
        {
            subscription = new Subscription();
            virtualGoods.subscriptions[subscriptionId] = subscription;
        }

        SubscriptionPeriod period = new SubscriptionPeriod();
        period.start = start;
        period.end = end;
        subscription.periods.Add(period);

        // ClearStaleSubscriptions relies on this order to drop the oldest periods first.
        subscription.periods.Sort((a, b) =>
        {
            if (a.end > b.end)
                return 1;
            else if (a.end < b.end)
                return -1;
            return 0;
        });
    }

    /// <summary>
    /// Matches the first period whose start is within 30 minutes of startTime.
    /// </summary>
    public SubscriptionPeriod GetSubscriptionPeriod(string subscriptionId, DateTime startTime)
    {
        if (virtualGoods.subscriptions.TryGetValue(subscriptionId, out Subscription subscription))
        {
            for (int i = 0; i < subscription.periods.Count; i++)
            {
                var period = subscription.periods[i];
                // The tolerance applies in both directions. Example: a start 29 minutes away
                // matches, one 31 minutes away does not.
                if (Math.Abs((startTime - period.start).TotalMinutes) <= 30)
                    return period;
            }
        }
        return null;
    }

    public int GetNumberOfSubscriptionPeriods(string subscriptionId)
    {
        int result = 0;
        if (virtualGoods.subscriptions.TryGetValue(subscriptionId, out Subscription subscription))
            result = subscription.periods.Count;
        return result;
    }

    /// <summary>
    /// The new period starts at the later of the server time and the latest existing end, so gifted
    /// time stacks after current time. Example: with the server at day 0, an existing end at day 10
    /// and 30 days given, the new period runs from day 10 to day 40.
    /// </summary>
    public bool GiveSubscription(string subscriptionId, int days, string giftCode = null)
    {
        Subscription subscription = null;
        virtualGoods.subscriptions.TryGetValue(subscriptionId, out subscription);

        var subscriptionStartDate = TimeUtil.serverTimeAccurate;
        if (subscription == null)
        {
            subscription = new Subscription();
            virtualGoods.subscriptions[subscriptionId] = subscription;
        }
        if (subscription.periods.Count > 0)
        {
            foreach (var period in subscription.periods)
            {
                // Without server time, the first period's end seeds the start, and later periods
                // replace it only if they end later.
                if (!subscriptionStartDate.HasValue || period.end > subscriptionStartDate.Value)
                    subscriptionStartDate = period.end;
            }
        }

        // Fails only when there is neither server time nor any existing period to start from.
        if (!subscriptionStartDate.HasValue)
            return false;

        var subscriptionEndDate = subscriptionStartDate.Value.AddDays(days);
        return GiveSubscription(subscriptionId, subscriptionStartDate.Value, subscriptionEndDate, giftCode);
    }

    /// <summary>
    /// Adds and logs the period, then saves with an upload; the result is always true.
    /// </summary>
    public bool GiveSubscription(string subscriptionId, DateTime start, DateTime end, string giftCode = null)
    {
        AddSubscription(subscriptionId, start, end);
        LogSubscriptionAcquired(start, end, subscriptionId, giftCode);
        Save(upload: true);
        return true;
    }

    /// <summary>
    /// Amounts may be negative. Every negative amount is checked against its balance before
    /// anything changes, so a failure leaves the wallet untouched. Example: cash -50 with a balance
    /// of 30 returns false. Gold +100 with cash -20 and a cash balance of 30 raises earned Gold by
    /// 100 and spent Cash by 20.
    /// </summary>
    public bool GiveCurrencies(string reason, Money money, bool saveNow = true)
    {
        // With both amounts zero, nothing is logged or saved.
        if (money.goldAmount == 0 && money.cashAmount == 0)
            return false;

        Dictionary<Currency, long> currencies = MakeCurrencyDictionary(money);
        foreach (var entry in currencies)
        {
            if (entry.Value > 0)
                continue;
            if (GetBalance(entry.Key) < -entry.Value)
                return false;
        }

        foreach (var entry in currencies)
        {
            if (entry.Value > 0)
            {
                var prev = virtualGoods.earnedCurrencies[entry.Key];
                virtualGoods.earnedCurrencies[entry.Key] += entry.Value;

                Analytics.instance.TrackCurrencyFlow(entry.Key, true, prev, virtualGoods.earnedCurrencies[entry.Key]);
            }
            else
            {
                var prev = virtualGoods.spentCurrencies[entry.Key];
                virtualGoods.spentCurrencies[entry.Key] += -entry.Value;

                Analytics.instance.TrackCurrencyFlow(entry.Key, false, prev, virtualGoods.spentCurrencies[entry.Key]);
            }
        }

        LogAcquiredCurrencies(reason, money);
        if (saveNow)
            Save(upload: true);
        else
            isDirty = true;

        return true;
    }

    public void GiveItems(string reason, bool saveNow, params string[] itemNames)
    {
        DateTime date = DateTime.UtcNow;
        Item[] items = MakeItems(itemNames);
        AddItems(date, items);

        LogItemsAcquired(date, null, items, reason);

        if (saveNow)
            Save(upload: true);
        else
            isDirty = true;
    }

    public void GiveItem(string reason, string itemName, int amount = 1, bool saveNow = true, bool equipItem = false)
    {
        // Zero or negative amounts are ignored.
        if (amount < 1)
            return;

        DateTime date = DateTime.UtcNow;
        Item[] items = new Item[] { new Item(itemName) { amount = amount } };
        AddItems(date, items);

        LogItemsAcquired(date, null, items, reason);

        // Gear given with equipItem is put on at once.
        if (equipItem)
        {
            // Only rider and bike customization items are equipped; any other kind is only added.
            VirtualItems.VirtualItem given = MonoSingleton<VirtualItemList>.instance.GetItem(itemName);
            if (given is VirtualItems.VirtualRiderCustomizeItem)
                ((VirtualItems.VirtualRiderCustomizeItem)given).Equip();
            else if (given is VirtualItems.VirtualBikeCustomizeItem)
                ((VirtualItems.VirtualBikeCustomizeItem)given).Equip();
        }

        if (saveNow)
            Save(upload: true);
        else
            isDirty = true;
    }

    /// <summary>
    /// Zero amounts are left out, so callers iterate only the currencies involved, and zero money
    /// gives an empty dictionary.
    /// </summary>
    private Dictionary<Currency, long> MakeCurrencyDictionary(Money cost)
    {
        Dictionary<Currency, long> dictionary = new Dictionary<Currency, long>();
        if (cost.goldAmount != 0)
            dictionary.Add(Currency.Gold, cost.goldAmount);
        if (cost.cashAmount != 0)
            dictionary.Add(Currency.Cash, cost.cashAmount);
        return dictionary;
    }

    /// <summary>
    /// One Item per name, each with a count of one. Repeated names are merged later by AddItems:
    /// {"rocket", "rocket"} gives +2.
    /// </summary>
    private Item[] MakeItems(string[] itemNames)
    {
        Item[] array = new Item[itemNames.Length];
        for (int i = 0; i < itemNames.Length; i++)
            array[i] = new Item(itemNames[i]);
        return array;
    }

    /// <summary>
    /// On the first acquisition the passed Item object itself is stored and stamped with the date.
    /// Later acquisitions only add to the count and keep the first purchaseDate. Example: owning 3
    /// rockets and adding 2 gives 5 with the original date.
    /// </summary>
    private void AddItems(DateTime date, Item[] items)
    {
        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i];

            Item ownedItem = null;
            virtualGoods.ownedItems.TryGetValue(item.name, out ownedItem);
            if (ownedItem == null)
            {
                item.purchaseDate = date;
                virtualGoods.ownedItems[item.name] = item;
            }
            else
            {
                ownedItem.amount += item.amount;
            }
        }
    }

    /// <summary>
    /// Credits the bought currencies and queues the purchase for the next upload batch. It also
    /// updates the purchase counters, the USD total and the profile's last purchase date (profile
    /// saved without upload), logs the purchase, and saves the wallet with an upload.
    /// </summary>
    private void AddRealMoneyPurchase(RealMoneyPurchase purchase)
    {
        foreach (var entry in purchase.currencies)
        {
            realMoneyGoods.boughtCurrencies[entry.Key] += entry.Value;
        }

        realMoneyGoods.newPurchases.Add(purchase);
        virtualGoods.totalRealMoneyPurchases++;
        virtualGoods.totalUSDSpent += purchase.priceInUSD;
        MonoSingleton<PrivateProfile>.instance.lastPurchaseDate = TimeUtil.serverLocalTimeIfAvailable;
        MonoSingleton<PrivateProfile>.instance.Save(false);

        LogRealMoneyPurchase(purchase.ToString());

        Save(upload: true);
    }

    private void LogRealMoneyPurchase(string purchase)
    {
        // Newest entries go to the front, and the oldest are trimmed from the back.
        while (realMoneyGoods.newRealMoneyLog.Count >= maxRealMoneyLogRecords)
            realMoneyGoods.newRealMoneyLog.RemoveLast();
        realMoneyGoods.newRealMoneyLog.AddFirst(purchase);
    }

    /// <summary>
    /// Positive amounts are prefixed with "+", and negative ones print their own minus sign.
    /// Example: "&lt;date&gt;, +100 Gold, -20 Cash, &lt;reason&gt;". An empty reason is left out.
    /// </summary>
    private void LogAcquiredCurrencies(string reason, Money money)
    {
        if (money.goldAmount == 0 && money.cashAmount == 0)
            return;

        Dictionary<Currency, long> currencies = MakeCurrencyDictionary(money);

        StringBuilder sb = new StringBuilder();
        sb.Append(DateTime.UtcNow);

        foreach (var entry in currencies)
        {
            if (entry.Value > 0)
                sb.Append(", +");
            else
                sb.Append(", ");
            sb.Append(entry.Value);
            sb.Append(" ");
            sb.Append(entry.Key);
        }

        if (!string.IsNullOrEmpty(reason))
        {
            sb.Append(", ");
            sb.Append(reason);
        }

        LogVirtualTransaction(sb.ToString());
    }

    /// <summary>
    /// Format: the date, then "-amount Currency" for each cost entry, then "+count name" for each
    /// item, then the reason. Unlike LogAcquiredCurrencies, an empty but non-null reason still
    /// appends ", ".
    /// </summary>
    private void LogItemsAcquired(DateTime date, Dictionary<Currency, long> cost, Item[] items, string reason)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(date);

        if (cost != null)
        {
            foreach (var entry in cost)
            {
                sb.Append(", -");
                sb.Append(entry.Value);
                sb.Append(" ");
                sb.Append(entry.Key);
            }
        }

        for (int i = 0; i < items.Length; i++)
        {
            sb.Append(", +");
            sb.Append(items[i].amount);
            sb.Append(" ");
            sb.Append(items[i].name);
        }

        if (reason != null)
        {
            sb.Append(", ");
            sb.Append(reason);
        }

        LogVirtualTransaction(sb.ToString());
    }

    /// <summary>
    /// Format: "&lt;start&gt;, &lt;id&gt;, ends &lt;end&gt;", followed by ", &lt;reason&gt;" when a
    /// reason is given.
    /// </summary>
    private void LogSubscriptionAcquired(DateTime start, DateTime end, string subscriptionId, string reason)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(start);
        sb.Append(", ");
        sb.Append(subscriptionId);
        sb.Append(", ends ");
        sb.Append(end);

        if (reason != null)
        {
            sb.Append(", ");
            sb.Append(reason);
        }

        LogVirtualTransaction(sb.ToString());
    }

    private void LogVirtualTransaction(string transaction)
    {
        // Same trimming as the real-money log, using the smaller limit.
        while (virtualPurchaseLog.Count >= maxVirtualLogRecords)
            virtualPurchaseLog.RemoveLast();
        virtualPurchaseLog.AddFirst(transaction);
    }

    public void Save(bool upload = true)
    {
        // The synchronizer is nudged only when it exists. needsUpload is still written to the
        // file, so the request outlasts its absence.
        if (upload)
        {
            needsUpload = true;
            if (MonoSingleton<Synchronizer>.hasInstance)
                MonoSingleton<Synchronizer>.instance.SynchronizeSoon();
        }

        var save = new Dictionary<string, object>();
        // The whole realMoneyGoods object is mapped, including purchasesToSend, so an
        // unacknowledged batch survives a restart.
        var rmGoods = ObjectMapper.MapToDictionary(realMoneyGoods);
        var vGoods = ObjectMapper.MapToDictionary(virtualGoods);

        save["realMoneyGoods"] = rmGoods;
        save["virtualGoods"] = vGoods;
        save["virtualPurchaseLog"] = new List<string>(virtualPurchaseLog);
        // The key names here must match the ones Load reads.
        save["pendingTransactions"] = new List<string>(pendingTransactions);
        save["savedTransactions"] = new List<string>(savedTransactions);
        save["needsUpload"] = needsUpload;
        save["hasNonValidatedSubscriptionPeriod"] = hasNonValidatedSubscriptionPeriod;
        save["premiumSubscriptionStatus"] = (long)premiumSubscriptionStatus;
        ZipUtil.SaveJSONEncrypted(save, walletPath);

        // Cleared only after the file write has run, so an exception during saving leaves the
        // dirty flag set.
        isDirty = false;
    }

    /// <summary>
    /// When the file exists but reading throws, the error is logged, didLoadFail is set and the
    /// defaults below apply. A file containing the "balances" key is skipped completely, which also
    /// leaves an empty wallet.
    /// </summary>
    private void Load()
    {
        if (ZipUtil.FileExists(walletPath))
        {
            try
            {
                var rawData = ZipUtil.LoadJSONEncrypted(walletPath);

                // "balances" is an old field - ignore anything using that
                if (!rawData.ContainsKey("balances"))
                {
                    var rm = rawData.GetRequiredValue<Dictionary<string, object>>("realMoneyGoods");
                    var v = rawData.GetRequiredValue<Dictionary<string, object>>("virtualGoods");
                    // All three of these keys are required, so a file lacking any of them ends in
                    // the catch.
                    var logs = rawData.GetRequiredValue<List<object>>("virtualPurchaseLog");
                    realMoneyGoods = ObjectMapper.MapFromDictionary<RealMoneyGoods>(rm);
                    virtualGoods = ObjectMapper.MapFromDictionary<VirtualGoods>(v);

                    realMoneyGoods.AddMissingCurrencies();
                    virtualGoods.AddMissingCurrencies();
                    SetVirtualPurchaseLog(logs);
                    UpdateItemNames();

                    if (rawData.ContainsKey("pendingTransactions"))
                    {
                        var list = rawData.GetRequiredValue<List<object>>("pendingTransactions");
                        pendingTransactions.Clear();
                        foreach (var item in list)
                        {
                            // An entry that is not a string is added as null.
                            pendingTransactions.Add(item as string);
                        }
                    }

                    if (rawData.ContainsKey("savedTransactions"))
                    {
                        var list = rawData.GetRequiredValue<List<object>>("savedTransactions");
                        savedTransactions.Clear();
                        foreach (var item in list)
                        {
                            savedTransactions.Add(item as string);
                        }
                    }

                    if (rawData.ContainsKey("premiumSubscriptionStatus"))
                    {
                        premiumSubscriptionStatus = (SubscriptionStatus)rawData.GetRequiredValue<long>("premiumSubscriptionStatus");
                    }

                    // Missing keys default to no pending upload and to an unvalidated
                    // subscription, the second of which triggers a validation on the next poll.
                    needsUpload = rawData.GetValue<bool>("needsUpload", false);
                    hasNonValidatedSubscriptionPeriod = rawData.GetValue("hasNonValidatedSubscriptionPeriod", true);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                didLoadFail = true;
            }
        }

        // These cover a missing file, a skipped file and a failed read, so later members can
        // assume both objects exist.
        if (realMoneyGoods == null)
            realMoneyGoods = new RealMoneyGoods();
        if (virtualGoods == null)
            virtualGoods = new VirtualGoods();

        // Generated only while none is stored, then kept inside realMoneyGoods on the next Save.
        if (realMoneyGoods.purchasesToSend.installId == null)
            realMoneyGoods.purchasesToSend.installId = UUID.Generate();
    }

    /// <summary>
    /// The server's copy of the wallet. virtualGoods arrives as a JSON string, matching how
    /// GetDataToUpload sends it. The private constructor leaves FromDictionary as the only way to
    /// create one.
    /// </summary>
    public class WalletData
    {
        public Dictionary<Currency, long> boughtCurrencies;
        public VirtualGoods virtualGoods;
        public List<object> virtualPurchaseLog;

        private WalletData()
        {

        }

        /// <summary>
        /// Fields absent from the dictionary stay null, and Merge skips those.
        /// </summary>
        public static WalletData FromDictionary(Dictionary<string, object> dict)
        {
            var walletData = new WalletData();

            var boughtCurrencies = dict.GetValue<Dictionary<string, object>>("boughtCurrencies", null);
            var virtualGoods = dict.GetValue<string>("virtualGoods", null);
            walletData.virtualPurchaseLog = dict.GetValue<List<object>>("virtualPurchaseLog", null);

            if (boughtCurrencies != null)
                walletData.boughtCurrencies = ObjectMapper.MapFromDictionary<Dictionary<Currency, long>>(boughtCurrencies);
            if (!string.IsNullOrEmpty(virtualGoods))
            {
                walletData.virtualGoods = ObjectMapper.MapFromJSON<VirtualGoods>(virtualGoods);
                walletData.virtualGoods.AddMissingCurrencies();
            }

            return walletData;
        }
    }

    /// <summary>
    /// Starts a new batch only when none is in flight and there are new purchases. In that case the
    /// purchase list and its log move into purchasesToSend, fresh empty ones take their place,
    /// sendCount goes up and the wallet is saved. While a batch is in flight, the same batch is
    /// sent again each time with sendCount unchanged.
    /// </summary>
    public Dictionary<string, object> GetDataToUpload()
    {
        var purchasesToSend = realMoneyGoods.purchasesToSend;
        if (purchasesToSend.purchases == null && realMoneyGoods.newPurchases.Count > 0)
        {
            purchasesToSend.purchases = realMoneyGoods.newPurchases;
            purchasesToSend.realMoneyLog = realMoneyGoods.newRealMoneyLog;
            realMoneyGoods.newPurchases = new List<RealMoneyPurchase>();
            realMoneyGoods.newRealMoneyLog = new LinkedList<string>();
            purchasesToSend.sendCount++;
            Save(upload: true);
        }

        var dict = new Dictionary<string, object>();
        var newRealMoneyPurchases = ObjectMapper.MapToDictionary(purchasesToSend);
        dict["newRealMoneyPurchases"] = newRealMoneyPurchases;
        string virtualGoods = ObjectMapper.MapToJSON(this.virtualGoods);
        dict["virtualGoods"] = virtualGoods;
        dict["virtualPurchaseLog"] = new List<string>(virtualPurchaseLog);
        return dict;
    }

    /// <summary>
    /// Called after the server accepts an upload. For each purchase with a transaction id, it runs
    /// the completion action and marks the id saved, then clears the batch so the next
    /// GetDataToUpload can start another. It returns false when there was no batch.
    /// </summary>
    public bool UploadComplete()
    {
        var purchasesToSend = realMoneyGoods.purchasesToSend;
        if (purchasesToSend.purchases != null)
        {
            for (int i = 0; i < purchasesToSend.purchases.Count; i++)
            {
                var purchase = purchasesToSend.purchases[i];
                if (purchase.transactionId != null)
                {
                    if (transactionCompletedActions.ContainsKey(purchase.transactionId))
                    {
                        transactionCompletedActions[purchase.transactionId].Invoke();
                    }

                    MarkTransactionAsSaved(purchase.transactionId);
                    RemovePendingTransaction(purchase.transactionId);
                }
            }

            purchasesToSend.purchases = null;
            purchasesToSend.realMoneyLog = null;
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Bought totals are merged whenever the server sends them. Virtual goods and the log are
    /// replaced only when keepLocalData is false, and a null server value keeps the local one.
    /// Exceptions are logged and swallowed, so any changes applied before the failure remain.
    /// </summary>
    public void Merge(WalletData newData, bool keepLocalData)
    {
        try
        {
            if (newData.boughtCurrencies != null)
                realMoneyGoods.MergeBoughtCurrencies(newData.boughtCurrencies);

            if (!keepLocalData)
            {
                virtualGoods = newData.virtualGoods ?? virtualGoods;
                if (newData.virtualPurchaseLog != null)
                    SetVirtualPurchaseLog(newData.virtualPurchaseLog);
            }

            this.UpdateItemNames();

            if (MonoSingleton<VirtualItemList>.hasInstance)
                MonoSingleton<VirtualItemList>.instance.UpdateAllItems();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Keeps the incoming order and does not trim to maxVirtualLogRecords.
    /// </summary>
    private void SetVirtualPurchaseLog(List<object> newList)
    {
        virtualPurchaseLog.Clear();
        for (int i = 0; i < newList.Count; i++)
        {
            string str = newList[i] as string;
            virtualPurchaseLog.AddLast(str);
        }
    }

    /// <summary>
    /// Needed after any mapping, because the Item name field is not stored.
    /// </summary>
    private void UpdateItemNames()
    {
        foreach (var entry in virtualGoods.ownedItems)
            entry.Value.name = entry.Key;
    }

    /// <summary>
    /// Resets bought totals to zero while keeping the same dictionary. The virtual goods and log
    /// are replaced. newPurchases, the in-flight batch and both transaction sets are left alone,
    /// and nothing is saved here.
    /// </summary>
    public void Wipe()
    {
        realMoneyGoods.boughtCurrencies.Clear();
        realMoneyGoods.AddMissingCurrencies();

        virtualPurchaseLog = new LinkedList<string>();
        virtualGoods = new VirtualGoods();
    }

    /// <summary>
    /// Runs every frame, and PollRefreshSubscriptionStatus limits its own work to the check
    /// interval.
    /// </summary>
    void Update()
    {
        PollRefreshSubscriptionStatus();
    }
}
