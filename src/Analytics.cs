using System.Collections.Generic;
using Prime31;
using UnityEngine;
using UnityEngine.Purchasing;
using System;
using System.Linq;
using VirtualItems;
using Debug = UnityEngine.Debug;

public sealed class Analytics : MonoSingleton<Analytics>
{
    public PushNotificationListener pushNotificationListener;

	public static class Settings
	{
		public static class Flurry
		{
			public static bool enabled { get { return true; } }
			public static readonly string apiKey =
				"YOUR_FLURRY_API_KEY";
			public static readonly bool enableLogging =
#if UNITY_EDITOR
                false;
#else
				false;
#endif
		}

		public static class Swrve
		{
			public const int gameId = 0;
			public const string apiKey = "YOUR_SWRVE_API_KEY";

			public static bool enabled { get { return true; } }
		}
	}

	public string swrveCountryCode
	{
		get
		{
			if (!Settings.Swrve.enabled)
				return string.Empty;

			var country = string.Empty;

			var deviceInfo = SwrveComponent.Instance.SDK.GetDeviceInfo();
			deviceInfo.TryGetValue("swrve.sim_operator.iso_country_code", out country);
			if (!string.IsNullOrEmpty(country))
				return country.ToLower();

			deviceInfo.TryGetValue("swrve.device_region", out country);
			if (!string.IsNullOrEmpty(country))
				return country.ToLower();

			return string.Empty;
		}
	}

	private string cachedGameMode = string.Empty;
	private int cachedRocketEvents;
	private int cachedTimeUpdates;

	public int framesSincePause { get; private set; }

	private void Track(string eventName, Dictionary<string, string> properties = null)
	{
		TrackFlurry(eventName, properties);
	}

	public void TrackFlurry(string eventName, Dictionary<string, string> properties = null)
	{
		if (Settings.Flurry.enabled)
		{
			if (properties == null)
				FlurryAnalytics.logEvent(eventName);
			else
				FlurryAnalytics.logEvent(eventName, properties);

		}
	}

    protected override void Init()
    {
        DontDestroyOnLoad(gameObject);
        framesSincePause = 0;

        if (Settings.Flurry.enabled)
        {
            FlurryAnalytics.startSession(Settings.Flurry.apiKey, Settings.Flurry.enableLogging);
            FlurryAnalytics.setUserID(UUID.deviceId);
        }

        if (Settings.Swrve.enabled)
        {
            Debug.Log("Initialize Swrve");

            // Start by disabling loging Swrve
            SwrveLog.Level = SwrveLog.LogLevel.Disabled;

            var swrvePrefab = Resources.Load<GameObject>("SwrvePrefab");
            var instance = Instantiate(swrvePrefab);
            instance.name = swrvePrefab.name;
            DontDestroyOnLoad(instance);

            var swrveComponent = SwrveComponent.Instance;
            swrveComponent.Init(Settings.Swrve.gameId, Settings.Swrve.apiKey);

            var messageListener = new SwrveMessageListener();
            swrveComponent.SDK.GlobalMessageListener = messageListener;
            swrveComponent.SDK.GlobalCustomButtonListener = new SwrveMessageButtonListener(messageListener);

            SwrveUserUpdate(new Dictionary<string, string>
            {
                {"version", Game.version},
                {"version_number", Game.versionNumber.ToString()}
            });

            Debug.Log("Swrve initialized");
        }
        else
        {
            Debug.Log("Swrve is disabled");
        }
    }

    private void Update()
    {
        if (framesSincePause < int.MaxValue)
            framesSincePause++;
		
		if (pushNotificationListener != null)
		{			
		}
    }

    private void OnApplicationPause(bool willPause)
    {
        framesSincePause = 0;
    }

    public void SendSwrveEvents()
    {
        if (! Settings.Swrve.enabled)
            return;

        SwrveComponent.Instance.SDK.SendQueuedEvents();
    }

    public void SwrveUserUpdate(Dictionary<string, string> attributes)
    {
        if (!Settings.Swrve.enabled)
            return;

        SwrveComponent.Instance.SDK.UserUpdate(attributes);
    }

    public void SwrveUserUpdate(string name, DateTime date)
    {
        if (!Settings.Swrve.enabled)
            return;

        SwrveComponent.Instance.SDK.UserUpdate(name, date);
    }

    public void UpdateAllSwrveUserProperties()
    {
        if (!Settings.Swrve.enabled)
            return;

        var profile = PublicProfile.GetMe();
        var privateProfile = PrivateProfile.instance;
        var wallet = Wallet.instance;
        var vil = VirtualItemList.instance;

        var updates = new Dictionary<string, string>();

        updates.Add("level", profile.level.ToString());
        updates.Add("completed_career_tracks", GameProgress.instance.progress.CountCompletedRequiredTracks().ToString());
        var currentTrackItem = MainMenuItemList.instance.GetCurrentCareerItem();
        int currentTrackAttempts = 0;
        if (currentTrackItem != null)
        {
            if (currentTrackItem is DivisionItem)
            {
                Division division = ((DivisionItem)currentTrackItem).division;
                TrackDescriptor trackDescriptor = division.currentTrack;
                currentTrackAttempts = division.GetTrackProgress(trackDescriptor).careerAttempts;
            }
            else if (currentTrackItem is BossItem)
            {
                BossItem bossItem = (BossItem)currentTrackItem;
                currentTrackAttempts = bossItem.progress.restarts;
            }
        }
        updates.Add("current_career_track_attempts", currentTrackAttempts.ToString());
        updates.Add("best_bike_number", vil.bestOwnedBike.number.ToString());
        updates.Add("unused_bike_upgrade_slots", vil.currentBike.unusedUpgradeSlotsCount.ToString());
        updates.Add("total_minutes_played", ((int)privateProfile.totalPlayTime.TotalMinutes).ToString()); 
        updates.Add("total_minutes_career", ((int)privateProfile.totalTimeSpentInCareer.TotalMinutes).ToString()); 
        updates.Add("total_minutes_jam", ((int)privateProfile.totalTimeSpentInJam.TotalMinutes).ToString());
        updates.Add("total_minutes_premiumtracks", ((int)privateProfile.totalTimeSpentInPremiumTracks.TotalMinutes).ToString());
        updates.Add("total_minutes_quickplay", ((int)privateProfile.totalTimeSpentInQuickplay.TotalMinutes).ToString());
        updates.Add("total_minutes_timeattack", ((int)privateProfile.totalTimeSpentInTimeAttack.TotalMinutes).ToString()); 
        updates.Add("total_played_jam_weeks", privateProfile.numPlayedJamRounds.ToString()); 
        updates.Add("jam_division", profile.division.ToString()); 
        updates.Add("has_tested_premium", wallet.GetNumberOfSubscriptionPeriods("premium") > 0 ? true.ToString() : false.ToString()); 
        updates.Add("has_premium_now", Premium.hasPremium.ToString()); 
        updates.Add("current_rockets", vil.rockets.amount.ToString()); 
        updates.Add("current_cash", wallet.GetBalance(Currency.Cash).ToString()); 
        updates.Add("lifetime_earned_cash", (wallet.GetBoughtCurrency(Currency.Cash) + wallet.GetEarnedCurrency(Currency.Cash)).ToString());
        updates.Add("total_spent_cash", wallet.GetSpentCurrency(Currency.Cash).ToString()); 
        updates.Add("current_gold", wallet.GetBalance(Currency.Gold).ToString()); 
        updates.Add("lifetime_earned_gold", (wallet.GetBoughtCurrency(Currency.Gold) + wallet.GetEarnedCurrency(Currency.Gold)).ToString()); 
        updates.Add("total_spent_gold", wallet.GetSpentCurrency(Currency.Gold).ToString());
        updates.Add("total_rockets_used", TurboVariables.instance.GetPersistentVariable("total_rockets_used", 0).ToString()); 

        updates.Add("friends_followed", profile.following.ToString());
        updates.Add("followers", profile.followers.ToString());

        bool isLoggedIn = TurboNet.instance.IsAuthenticated();
        updates.Add("is_logged_in", isLoggedIn.ToString());
        updates.Add("user_name", isLoggedIn ? PublicProfile.GetMe().name : "not_logged_in_player");

        SwrveUserUpdate(updates);
    }

    public void TrackCurrencyGivenSwrve(long cashAmount, long goldAmount)
    {
        if (!Settings.Swrve.enabled)
            return;

        UpdateAllSwrveUserProperties();

        if (goldAmount > 0)
            SwrveComponent.Instance.SDK.CurrencyGiven(Currency.Gold.ToString("F").ToLower(), goldAmount);

        if (cashAmount > 0)
            SwrveComponent.Instance.SDK.CurrencyGiven(Currency.Cash.ToString("F").ToLower(), cashAmount);
    }

    public void TrackVirtualPurchaseSwrve(VirtualItem item, Money price)
    {
        if (!Settings.Swrve.enabled)
            return;

        UpdateAllSwrveUserProperties();

        var totalGoldAmount = (int)price.goldAmount;

        if (!(item is VirtualItems.VirtualCashPackItem))
		{
			if (price.cashAmount > 0)
            {
                // The cash amount needs to include the amount of gold used from recently received gold packages
                // and how much gold is used for this purchase to calculate how much cash that was spent.
                // These are stored as variables for proper reporting for revenue analytics.
                // But for the analytics to make sense in SWRVE, the recent gold amount has to be deducted from the cash amount spent.

                totalGoldAmount += GamePrefs.recentlyExchangedGoldToCash;

                // Reset these for this exchange event so it doesn't increase on subsequent purchases/analytics events!
                GamePrefs.didRecentlyPurchaseGold = false;
				GamePrefs.recentlyExchangedGoldToCash = 0;
                GamePrefs.Save();
            }
			
            if (totalGoldAmount > 0)
				SwrveComponent.Instance.SDK.Purchase(item.id, Currency.Gold.ToString("F").ToLower(), totalGoldAmount);

			if (price.cashAmount > 0)
				SwrveComponent.Instance.SDK.Purchase(item.id, Currency.Cash.ToString("F").ToLower(), (int)price.cashAmount);
        }
    }

    public void TrackPurchaseSwrve(Product product, int cashPurchased, int goldPurchased)
    {
        if (!Settings.Swrve.enabled)
            return;

        UpdateAllSwrveUserProperties();

        var swrveSDK = SwrveComponent.Instance.SDK;
        var iapRewards = new IapRewards();
        if (cashPurchased > 0)
            iapRewards.AddCurrency(Currency.Cash.ToString("F").ToLower(), cashPurchased);
        if (goldPurchased > 0)
            iapRewards.AddCurrency(Currency.Gold.ToString("F").ToLower(), goldPurchased);
        var productId = product.definition.id;
        var price = (double)product.metadata.localizedPrice;
        var currency = product.metadata.isoCurrencyCode;
        swrveSDK.Iap(1, productId, price, currency, iapRewards);
    }

    public void TrackPurchaseUnverifiedSwrve(Product product)
    {
        if (!Settings.Swrve.enabled)
            return;

        var swrveSDK = SwrveComponent.Instance.SDK;
        var productId = product.definition.id;
        swrveSDK.NamedEvent("purchase_unverified", new Dictionary<string, string> {{"product_id", productId} });
    }

    public void TrackSwrveEvent(string eventName)
    {
        if (!Settings.Swrve.enabled)
            return;

        SwrveComponent.Instance.SDK.NamedEvent(eventName);
    }

    public void TrackSwrveEventTrackFinished(string trackEvent, bool won)
    {
        if (!Settings.Swrve.enabled)
            return;

        string eventName = trackEvent + (won ? ".won" : ".lost");

        if (GameSystem.hasInstance && GameSystem.instance.isPlayingCareer && GameSystem.instance.currentTrackDescriptor != null)
        {
            SwrveComponent.Instance.SDK.NamedEvent(eventName, new Dictionary<string, string> { { "track_name", GameSystem.instance.currentTrackDescriptor.filename } });
        }
        else
        {
            SwrveComponent.Instance.SDK.NamedEvent(eventName);
        }
    }

    public void TrackSwrveEventTrackStarted(string trackEvent)
    {
        if (!Settings.Swrve.enabled)
            return;

        if (GameSystem.hasInstance && GameSystem.instance.isPlayingCareer && GameSystem.instance.currentTrackDescriptor != null)
        {
            SwrveComponent.Instance.SDK.NamedEvent(trackEvent, new Dictionary<string, string> { { "track_name", GameSystem.instance.currentTrackDescriptor.filename } });
        }
        else
        {
            SwrveComponent.Instance.SDK.NamedEvent(trackEvent);
        }
    }

    public void SendCareerTrackAttempt(TrackDescriptor track)
    {
        const string eventName = "career.attempts";
        var properties = new Dictionary<string, string>();
        var trackName = track.filename;
        if (Divisions.instance.lastPlayedDivision.isProDivision)
            trackName = "pro_" + trackName;

        properties["track"] = trackName;

        Track(eventName, properties);
    }

    public void SendCareerTrackCompleted(TrackDescriptor completedTrack)
    {
        const string eventName = "career.tracks.progress";
        var properties = new Dictionary<string, string>();
        var isProDivision = Divisions.instance.lastPlayedDivision.isProDivision;
        var trackName = completedTrack.filename;
        if (isProDivision)
            trackName = "pro_" + trackName;

        properties["completed"] = trackName;

        Track(eventName, properties);
    }

    public void TrackLevelUp(long level)
    {
        Track("levelUp", new Dictionary<string, string> {{"level", level.ToString()}});
    }

    public void SendStartedSocialNetworkLogin(string socialNetwork)
    {
        const string eventName = "socialLogin.networks";
        var properties = new Dictionary<string, string>();
        properties[socialNetwork] = "started";

        Track(eventName, properties);
    }

    public void SendCompletedSocialNetworkLogin(string socialNetwork)
    {
        const string eventName = "socialLogin.networks";
        var properties = new Dictionary<string, string>();
        properties[socialNetwork] = "completed";

        Track(eventName, properties);
    }

    public void TrackRealMoneyPurchase(string productId, string status)
    {
        const string eventName = "purchases.realMoney.purchase";
        var properties = new Dictionary<string, string>();
        properties[status] = productId;

        Track(eventName, properties);
    }

    public void TrackRealMoneyPurchaseVerification(string productId, string status)
    {
        const string eventName = "purchases.realMoney.verify";
        var properties = new Dictionary<string, string>();
        properties[status] = productId;

        Track(eventName, properties);
    }

    public void SendPurchase(VirtualItem item, Money price)
    {
        if (price.goldAmount > 0)
        {
            var eventName = "purchases.gold." + item.id;
            var properties = new Dictionary<string, string>();
            properties["goldPrice"] = item.price.goldAmount.ToString();
            bool isProDivision;
            var currentTrack = Divisions.instance.GetCurrentCareerTrack(out isProDivision);
            if (currentTrack == null)
                properties["currentCareerTrack"] = "all tracks completed";

            else
            {
                var trackName = currentTrack.filename;
                if (isProDivision)
                    trackName = "pro_" + trackName;

                properties["currentCareerTrack"] = trackName;
            }

            Track(eventName, properties);
        }
        else if (item.price.cashAmount > 0)
        {
            var properties = new Dictionary<string, string>();
            properties["item"] = item.id;

            Track("purchases.cash", properties);
        }
    }

    public void SendCompletedRegularCareer()
    {
        const string eventName = "career.regularCompleted";
        var properties = new Dictionary<string, string>();
        var profile = PrivateProfile.instance;
        properties["timeSpentInCareer"] = GetDiscretizedTimeString(profile.totalTimeSpentInCareer);
        properties["timeSpentInApp"] = GetDiscretizedTimeString(profile.totalPlayTime);

        Track(eventName, properties);
    }

    public void SendCompletedProCareer()
    {
        const string eventName = "career.proCompleted";
        var properties = new Dictionary<string, string>();
        var profile = PrivateProfile.instance;
        properties["timeSpentInCareer"] = GetDiscretizedTimeString(profile.totalTimeSpentInCareer);
        properties["timeSpentInApp"] = GetDiscretizedTimeString(profile.totalPlayTime);

        Track(eventName, properties);
    }

    public void SendCompletedJamRound(long playedJamRounds, long roundNumber)
    {
        const string eventName = "jam.roundCompleted";
        var properties = new Dictionary<string, string>();
        properties["jamRoundsPlayed"] = playedJamRounds.ToString();
        properties["roundNumber"] = roundNumber.ToString();

        Track(eventName, properties);
    }

    public void SendShareVideo(TrackDescriptor track, string status)
    {
        const string eventName = "sharedVideo";
        var properties = new Dictionary<string, string>();

        if (track != null)
        {
            var trackName = track.filename;
            var isProDivision = Divisions.instance.lastPlayedDivision.isProDivision;
            if (isProDivision)
                trackName = "pro_" + trackName;

            properties[status] = trackName;
        }

        Track(eventName, properties);
    }

    public void SendShareTimeAttackScore(TrackDescriptor track)
    {
        const string eventName = "sharedTimeAttackScore";
        var properties = new Dictionary<string, string>();

        if (track != null)
        {
            var trackName = track.filename;
            var isProDivision = Divisions.instance.lastPlayedDivision.isProDivision;
            if (isProDivision)
                trackName = "pro_" + trackName;

            properties["track"] = trackName;
        }

        Track(eventName, properties);
    }

    public void SendAdEvent(string adType, string property, string value)
    {
        var eventName = "advertisements." + adType;
        var properties = new Dictionary<string, string>();

        properties[property] = value;

        Track(eventName, properties);
    }

    public void TrackCurrencyFlow(Currency currency, bool wasEarned, long before, long after)
    {
        const long minimumCareerValue = 5000;
        const long maximumJamValue = 10000000;

        if (after < minimumCareerValue || before > maximumJamValue)
            return;

        const string eventName = "wallet";
        var properties = new Dictionary<string, string>();

        var key = (currency == Currency.Gold ? "gold" : "cash");
        key += (wasEarned ? "_earned" : "_spent");

		var value = string.Empty;
        if (JustPassedThreshold(before, after, 5000))
            value = ">5k";
        else if (JustPassedThreshold(before, after, 20000))
            value = ">20k";
        else if (JustPassedThreshold(before, after, 50000))
            value = ">50k";
        else if (JustPassedThreshold(before, after, 100000))
			value = ">100k";
        else if (JustPassedThreshold(before, after, 250000))
			value = ">250k";
        else if (JustPassedThreshold(before, after, 500000))
			value = ">500k";
        else if (JustPassedThreshold(before, after, 1000000))
			value = ">1M";
        else if (JustPassedThreshold(before, after, 2500000))
			value = ">2.5M";
        else if (JustPassedThreshold(before, after, 5000000))
			value = ">5M";
        else if (JustPassedThreshold(before, after, 10000000))
            value = ">10M";
        else
            return;

        properties[key] = value;

        Track(eventName, properties);
    }

    public void SendObtainedBetterBike(string bikeId)
    {
        var eventName = "purchasedBike";
        var properties = new Dictionary<string, string>();

        properties["bikeId"] = bikeId;

        Track(eventName, properties);
    }


    public void SendCachedEvents(TrackDescriptor track)
    {
        SendCachedCareerRockets(track);
        SendCachedFiveMinuteUpdates();
    }

    private void SendCachedFiveMinuteUpdates()
    {
        var eventName = "played5Minutes";

        if (cachedTimeUpdates == 0)
            return;

        while (cachedTimeUpdates > 0)
        {
            cachedTimeUpdates--;
            var properties = new Dictionary<string, string>();
            properties["gameMode"] = cachedGameMode;
            Track(eventName, properties);
        }

        cachedGameMode = string.Empty;
    }

    private void SendCachedCareerRockets(TrackDescriptor track)
    {
        var eventName = "career.rockets";

        if (cachedRocketEvents == 0)
            return;

        var trackName = track.filename;
        var isProDivision = Divisions.instance.lastPlayedDivision.isProDivision;
        if (isProDivision)
            trackName = "pro_" + trackName;

        while (cachedRocketEvents > 0)
        {
            cachedRocketEvents--;
            var properties = new Dictionary<string, string>();
            properties["track"] = trackName;
            Track(eventName, properties);
        }
    }

    public void CacheFiveMinuteUpdate(string gameMode)
    {
        if (string.IsNullOrEmpty(cachedGameMode))
            cachedGameMode = gameMode;

        cachedTimeUpdates++;
    }

    public void CacheCareerUsedRocket()
    {
        cachedRocketEvents++;
    }

    private string GetDiscretizedTimeString(TimeSpan timeSpan)
    {
        var totalUsageMinutes = timeSpan.TotalMinutes;
        var totalUsageHours = timeSpan.TotalHours;
        var totalUsageDays = timeSpan.TotalDays;

        if (timeSpan.Ticks == 0)
            return "Not played";
        if (totalUsageMinutes < 5)
            return "< 5m";
        if (totalUsageMinutes <= 30)
            return "5m - 30m";
        if (totalUsageHours <= 1)
            return "30m - 1h";
        if (totalUsageHours <= 8)
            return "1h - 8h";
        if (totalUsageDays <= 1)
            return "8h - 1d";
        if (totalUsageDays <= 3)
            return "1d - 3d";
        if (totalUsageDays <= 7)
            return "3d - 1w";

        return "1w +";
    }

    private bool JustPassedThreshold(long before, long after, long threshold)
    {
        return before < threshold && after > threshold;
    }
}
