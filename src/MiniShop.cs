/*
 * Runs the between-races mini shop menu, which cycles through a list of offer pages and handles
 * the purchases made from them. On entry, OnEnter either sets up a tutorial with no offer pages or
 * calls InitOffers. InitOffers picks the eligible pages, gives each a weight in
 * CalculatePageWeights, and sorts them so heavier pages come first. UpdateOfferPage shows only the
 * page at activePageIndex, and the next/previous handlers and RemovePage move that index. Bike and
 * rider skin meshes and textures load in the background, and Update polls them each frame and
 * applies them once they finish. The continue, retry and exit handlers then decide whether to
 * restart the track or leave to the main menu.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class MiniShop : Menu
{
    /// <summary>
    /// Pairs the mesh request and the texture request for one bike so that both can be polled as a
    /// single load.
    /// </summary>
    public class AsyncLoad
    {
        private ResourceRequest mesh;
        private ResourceRequest skin;

        internal AsyncLoad(ResourceRequest mesh, ResourceRequest skin)
        {
            this.mesh = mesh;
            this.skin = skin;
        }

        /// <summary>
        /// Reports done only once both requests have finished, so a skin is never applied while one
        /// half is still loading.
        /// </summary>
        public bool isDone => mesh.isDone && skin.isDone;
    }

    [SerializeField]
    private BikeShopItem currentBike;
    [SerializeField]
    private BikeMiniShopItem nextBikePage;
    [SerializeField]
    private BikeMiniShopItem premiumBikePage;
    [SerializeField]
    private BikeShopItem bikeSkinPage;
    [SerializeField]
    private RiderShopItem riderSkinPage;
    [SerializeField]
    private MeshRenderer starterPackRiderMesh;
    [SerializeField]
    private GameObject rocketsPage;
    [SerializeField]
    private GameObject premiumPage;
    [SerializeField]
    private GameObject tutorialPage;
    [SerializeField]
    private GameObject shopPage;
    [SerializeField]
    private GameObject starterPackPage;
    [SerializeField]
    private GameObject fullyUpgradePage;
    [SerializeField]
    private List<MiniShopPage> allPages;

    [SerializeField]
    private GameObject currentBikeLoading;
    [SerializeField]
    private GameObject bikeSkinLoading;

    [SerializeField]
    private Transform rocketsGraphicTransform;
    [SerializeField]
    private TurboLabel rocketsTitleLabel;
    [SerializeField]
    private TurboLabel buyRocketsLabel;
    [SerializeField]
    private TurboLabel continueLabel;
    [SerializeField]
    private TurboLabel buyBikeSkinLabel;
    [SerializeField]
    private TurboLabel buyRiderSkinLabel;
    [SerializeField]
    private TurboLabel starterPackOfferLabel;
    [SerializeField]
    private TurboLabel fullyUpgradeButtonText;

    [SerializeField]
    private UIButton continueButton;
    [SerializeField]
    private UIButton buyRocketsButton;

    [SerializeField]
    private GameObject skipOrRetryButtonRoot;

    [SerializeField]
    private Animator tutorialAnimator;
    [SerializeField]
    private GameObject tutorialUpgradeHighlight;
    [SerializeField]
    private UISprite tutorialUpgradeArrow;

    [SerializeField]
    private GameObject bikeSkinPageShopButton;
    [SerializeField]
    private GameObject bikeSkinPageShopButtonWidescreen;
    [SerializeField]
    private GameObject riderSkinPageShopButton;
    [SerializeField]
    private GameObject riderSkinPageShopButtonWidescreen;
    [SerializeField]
    private Animator shopButtonAnimator;

    [SerializeField]
    private bool isTutorialMode;

    private VirtualItems.VirtualRocketPackItem rocketPack;
    private RealMoneyItems.StarterPack starterPack;

    /// <summary>
    /// Offer pages currently eligible, in display order after sorting by weight; activePageIndex
    /// indexes into this list.
    /// </summary>
    private readonly List<GameObject> activePages = new List<GameObject>();
    /// <summary>
    /// Maps each page's GameObject to its MiniShopPage component. OnEnter fills it from allPages,
    /// and the purchase handlers look pages up in it.
    /// </summary>
    private readonly Dictionary<GameObject, MiniShopPage> miniShopPages = new Dictionary<GameObject, MiniShopPage>();
    /// <summary>
    /// Rebuilt on every InitOffers call. The sort comparer reads from it, so every page in
    /// activePages must have an entry before sorting.
    /// </summary>
    private Dictionary<GameObject, int> pageWeights;
    private int activePageIndex;
    /// <summary>
    /// Set after a bike or skin purchase so that OnClickContinue reloads the player bike's skins
    /// before restarting.
    /// </summary>
    private bool didUpdatePlayerOrBike = false;
    /// <summary>
    /// True while playback mode hides the menu; OnClickBack uses it to leave playback instead of
    /// doing nothing.
    /// </summary>
    private bool isUIHidden = false;
    /// <summary>
    /// Blocks repeat rewarded-video requests while one is pending. It is cleared when a video
    /// request starts and set again by the completion or EnableAdButton callbacks.
    /// </summary>
    private bool isAdButtonEnabled = true;

    /// <summary>
    /// Non-null while a load is in flight. The Load*Async methods start a new load only when their
    /// handle is null, and Update nulls it on completion.
    /// </summary>
    private AsyncLoad currentBikeAsyncLoad;
    private AsyncLoad bikeSkinAsyncLoad;
    private RiderShopItem.AsyncLoad riderSkinAsyncLoad;

    protected override void Start()
    {
        base.Start();
        // Turned off so that popping this menu does not destroy it.
        destroyOnPopOut = false;

        // Activates every page and loading indicator at startup; OnEnter later hides the pages
        // through MiniShopPage.Hide before showing the current one.
        this.nextBikePage.gameObject.SetActive(true);
        this.premiumBikePage.gameObject.SetActive(true);
        this.bikeSkinPage.gameObject.SetActive(true);
        this.riderSkinPage.gameObject.SetActive(true);
        this.rocketsPage.SetActive(true);
        this.starterPackPage.SetActive(true);
        this.currentBikeLoading.SetActive(true);
        this.bikeSkinLoading.SetActive(true);
        this.fullyUpgradePage.SetActive(true);
    }

    /// <summary>
    /// Larger weights sort earlier. Each active page starts at a default of 5, which is what the
    /// premium card and shop page keep. Some pages drop to 0 when they are not relevant to the
    /// result of the race.
    /// </summary>
    private void CalculatePageWeights()
    {
        this.pageWeights = new Dictionary<GameObject, int>();

        VirtualItemList vil = MonoSingleton<VirtualItemList>.instance;

        int starterPackWeight = 30;
        int bikeWeight = 25;
        int premiumBikeWeight = 20;
        int skinWeight = 10;

        // With the default chance of 0.5, about half of the visits drop the starter pack from 30
        // to 7. That places it behind the bike pages (25 or 20) but ahead of the default-5 pages.
        if (Random.value < GameABTests.GetSettingsResource("minishop_starter_pack_first_chance", 0.5f))
        {
            starterPackWeight = 7;
        }

        bool premiumBikeFirst = GameABTests.GetSettingsResource("minishop_premium_bike_first", false);

        // When the premium-first setting is on, the premium bike (25) outranks the next bike (20).
        // Otherwise, once the best owned bike's number is 4 or more, the two tie at 20 and the
        // random tie-break in the sort decides their order.
        if (premiumBikeFirst)
        {
            premiumBikeWeight = 25;
            bikeWeight = 20;
        }
        else if (MonoSingleton<VirtualItemList>.instance.bestOwnedBike.number >= 4)
        {
            bikeWeight = 20;
            premiumBikeWeight = 20;
        }

        // When this roll hits, skins go from 10 to 27, ahead of both bike pages (25 or less). A
        // starter pack left at 30 still outranks them.
        if (Random.value < GameABTests.GetSettingsResource("minishop_skins_before_bikes_chance", 0.5f))
        {
            skinWeight = 27;
        }

        for (int i = 0; i < this.activePages.Count; i++)
        {
            GameObject page = this.activePages[i];
            int weight = 5;

            if (page == starterPackPage.gameObject)
            {
                weight = starterPackWeight;
            }
            else if (page == this.nextBikePage.gameObject)
            {
                bool isOwned = this.nextBikePage.bikeItem.canPurchase;
                weight = bikeWeight;
            }
            else if (page == this.premiumBikePage.gameObject)
            {
                bool isOwned = this.premiumBikePage.bikeItem.canPurchase;

                // The premium bike page gets premiumBikeWeight only when its bike can be
                // purchased; otherwise it keeps the default 5.
                if (isOwned)
                {
                    weight = premiumBikeWeight;
                }
            }
            else if (page == this.bikeSkinPage.gameObject)
            {
                bool isOwned = vil.currentBike.canPurchaseCustomizable;

                if (isOwned)
                {
                    weight = skinWeight;
                }
            }
            else if (page == this.riderSkinPage.gameObject)
            {
                bool isOwned = vil.currentRider.canPurchaseCustomizable;

                if (isOwned)
                {
                    weight = skinWeight;
                }
            }
            else if (page == this.fullyUpgradePage.gameObject)
            {
                // The upgrade offer is weighted like the premium bike only after a lost race.
                // After a win, or with no GameSystem present, it gets 0 and sorts to the end.
                bool playerLost = MonoSingleton<GameSystem>.hasInstance && !MonoSingleton<GameSystem>.instance.didPlayerWin;

                if (playerLost)
                {
                    weight = premiumBikeWeight;
                }
                else
                {
                    weight = 0;
                }
            }
            else if (page == this.rocketsPage.gameObject)
            {
                bool playerLost = MonoSingleton<GameSystem>.hasInstance && !MonoSingleton<GameSystem>.instance.didPlayerWin;
                // Counts as having used rockets only when the stock is now exactly 0 and a rocket
                // was used in this race.
                bool usedRockets = vil.rockets.amount == 0 && MonoSingleton<LogicSystem>.hasInstance && MonoSingleton<LogicSystem>.instance.didUseRocket;

                // Rockets rank at 30 after a loss or when the player has run out of rockets;
                // otherwise they drop to 0.
                if (playerLost || usedRockets)
                {
                    weight = 30;
                }
                else
                {
                    weight = 0;
                }
            }
            this.pageWeights[page] = weight;
        }
    }

    /// <summary>
    /// Hides every known page, not just the active ones, so a page dropped from the new offer list
    /// cannot stay visible.
    /// </summary>
    private void ClearPages()
    {
        foreach (MiniShopPage page in this.allPages)
        {
            page.Hide();
        }
        this.activePages.Clear();
    }

    /// <summary>
    /// The request is ignored while a previous load is still pending; Update applies the skin to
    /// currentBike once both halves finish.
    /// </summary>
    public void LoadCurrentBikeSkinAsync(VirtualItems.VirtualBikeItem bikeItem)
    {
        if (this.currentBikeAsyncLoad == null)
        {
            ResourceRequest mesh = BikeAndRiderSkinner.LoadBikeMeshAsync(bikeItem.id);
            ResourceRequest skin = BikeAndRiderSkinner.LoadBikeTextureAsync(bikeItem.id, bikeItem.skin.id);
            this.currentBikeAsyncLoad = new AsyncLoad(mesh, skin);
        }
    }

    /// <summary>
    /// Same as LoadCurrentBikeSkinAsync, but the result is applied to bikeSkinPage, and it has its
    /// own handle so the two loads don't block each other.
    /// </summary>
    public void LoadBikeSkinAsync(VirtualItems.VirtualBikeItem bikeItem)
    {
        if (this.bikeSkinAsyncLoad == null)
        {
            ResourceRequest mesh = BikeAndRiderSkinner.LoadBikeMeshAsync(bikeItem.id);
            ResourceRequest skin = BikeAndRiderSkinner.LoadBikeTextureAsync(bikeItem.id, bikeItem.skin.id);
            this.bikeSkinAsyncLoad = new AsyncLoad(mesh, skin);
        }
    }

    /// <summary>
    /// Rebuilds activePages from scratch by checking, in turn, next and premium bike, bike skin,
    /// rider skin, rockets, premium card, shop link, starter pack and full upgrade. It then weights
    /// and sorts them. updateBikes is passed through to the bike pages' Init calls.
    /// </summary>
    public void InitOffers(bool updateBikes = true)
    {
        this.ClearPages();
        VirtualItemList vil = MonoSingleton<VirtualItemList>.instance;

        // Runs first, so the prices read below for labels come from the current A/B test settings.
        vil.UpdateABTestPrices();

        // Check if bikes are purchasable
        VirtualItems.VirtualBikeItem nextBike = vil.nextBikePurchase;

        // Ratios above 1.7 pick the widescreen shop buttons: 16:9 (1.78) counts as widescreen,
        // while 16:10 (1.6) and 4:3 (1.33) do not.
        bool widescreen = Platform.screenAspectRatio > 1.7f;

        bool nextBikeValid = nextBike != null;

        if (nextBikeValid)
        {
            this.activePages.Add(this.nextBikePage.gameObject);

            // The next bike page is only re-initialised and reloaded when the next bike has
            // changed; otherwise its stats are refreshed in place to avoid reloading the skin.
            if (this.nextBikePage.bikeItem != nextBike)
            {
                this.nextBikePage.Init(nextBike, updateBikes, true);
                this.nextBikePage.LoadBikeSkinAsync();
            }
            else
            {
                this.nextBikePage.UpdateBike();
            }

            VirtualItems.VirtualPremiumBikeItem premiumBike = nextBike.premiumBike;

            // The premium bike page is only offered when the next bike has a premium version, and
            // it is always re-initialised.
            if (premiumBike != null)
            {
                this.premiumBikePage.Init(premiumBike, updateBikes, true);
                this.premiumBikePage.LoadBikeSkinAsync();
                this.activePages.Add(this.premiumBikePage.gameObject);
            }
        }

        // This reads the bike shown by the currentBike page, which OnEnter initialised from
        // vil.currentBike.
        bool hasNextBikeSkin = this.currentBike.bikeItem.canPurchaseCustomizable;
        VirtualItems.VirtualBikeItem skinBike = vil.currentBike;

        if (hasNextBikeSkin)
        {
            this.activePages.Add(this.bikeSkinPage.gameObject);

            if (this.bikeSkinPage.bikeItem != vil.currentBike)
            {
                this.bikeSkinPage.Init(skinBike, false, true);
                this.LoadBikeSkinAsync(skinBike);
            }
            else
            {
                this.bikeSkinPage.UpdateBike();
            }

            List<VirtualItems.VirtualBikeCustomizeItem> bikeSkins = this.currentBike.bikeItem.purchasableCustomizables;
            // Random.Range with int arguments excludes the upper bound, so i always falls within 0
            // to Count-1. One purchasable skin is chosen at random for each visit.
            int i = Random.Range(0, bikeSkins.Count);
            VirtualItems.VirtualBikeCustomizeItem bikeSkin = bikeSkins[i];
            // The shortcut button to the full bike shop appears only when there is more than one
            // skin to choose from, and only the variant that matches the aspect ratio is shown.
            this.bikeSkinPageShopButton.SetActive(bikeSkins.Count > 1 && !widescreen);
            this.bikeSkinPageShopButtonWidescreen.SetActive(bikeSkins.Count > 1 && widescreen);

            this.bikeSkinPage.SetBikeSkin(bikeSkin);

            // Skins unlocked by a rewarded video show a video tag instead of a price.
            if (bikeSkin.isAdVideoReward)
            {
                this.buyBikeSkinLabel.text = $"<sprite name=video> {Language.GetTranslatedText("VIRTUALITEM_WATCHVIDEO_PRICETAG")}";
            }
            else
            {
                this.buyBikeSkinLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", bikeSkin.price.turboLabelString);
            }
        }

        VirtualItems.VirtualRiderItem riderItem = vil.firstRider;
        bool hasNextSkin = riderItem.canPurchaseCustomizable;

        if (hasNextSkin)
        {
            this.activePages.Add(this.riderSkinPage.gameObject);

            List<VirtualItems.VirtualRiderCustomizeItem> customs = riderItem.purchasableCustomizables;

            // Picks the rider skin the same way as the bike skin: a random index in the range 0 to
            // Count-1.
            int i = UnityEngine.Random.Range(0, customs.Count);
            VirtualItems.VirtualRiderCustomizeItem rs = customs[i];
            this.riderSkinPageShopButton.SetActive(customs.Count > 1 && !widescreen);
            this.riderSkinPageShopButtonWidescreen.SetActive(customs.Count > 1 && widescreen);
            this.riderSkinPage.Init(vil.firstRider, rs);
            // Keeps the handle so that Update can call LoadRiderSkinNow once loading finishes.
            this.riderSkinAsyncLoad = this.riderSkinPage.LoadRiderSkinAsync();

            if (rs.isAdVideoReward)
            {
                this.buyRiderSkinLabel.text = $"<sprite name=video> {Language.GetTranslatedText("VIRTUALITEM_WATCHVIDEO_PRICETAG")}";
            }
            else
            {
                this.buyRiderSkinLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", rs.price.turboLabelString);
            }
        }

        // Without a GameSystem (menu-only context), the mode defaults to Career, so rockets are
        // still offered.
        GameSystem.GameMode gameMode = MonoSingleton<GameSystem>.hasInstance ? MonoSingleton<GameSystem>.instance.gameMode : GameSystem.GameMode.Career;

        bool showRocketsPage = gameMode == GameSystem.GameMode.Career ||
                               gameMode == GameSystem.GameMode.Quickplay ||
                               gameMode == GameSystem.GameMode.ReplayAttack;
        if (showRocketsPage)
        {
            this.activePages.Add(this.rocketsPage);
            rocketPack = vil.miniShopRocketPack;
            this.rocketsTitleLabel.text = Language.GetTranslatedText("MENU_MINISHOP_ROCKETS_TITLE", this.rocketPack.rocketsInPackage);
            this.buyRocketsLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", this.rocketPack.turboLabelPriceTag);
        }

        bool showPremiumCard = Premium.shouldShowMiniShopCard;

        if (showPremiumCard)
        {
            this.activePages.Add(this.premiumPage);
        }

        // The link to the full shop appears whenever there is any skin, or a purchasable next
        // bike, to buy.
        bool showShopPage = hasNextSkin || hasNextBikeSkin || (nextBikeValid && nextBike.canPurchase);

        if (showShopPage)
        {
            this.activePages.Add(this.shopPage);
        }

        DateTime? time = TimeUtil.serverLocalTimeAccurate;
        // Offered only within 24 hours of first install: at 23.5 hours the page qualifies, at 25
        // hours it does not. It also requires the pack not to be owned and a server time to be
        // available, because the pack is chosen using that time.
        bool isFirstDay = MonoSingleton<PrivateProfile>.instance.GetTimeSinceFirstInstall().TotalHours <= 24;
        bool starterpackNotActive = isFirstDay && !MonoSingleton<Wallet>.instance.isStarterPackOwned;

        if (starterpackNotActive && time != null)
        {
            // Refreshes the starter pack test before GetCurrentStarterPack, so the label and rider
            // gear match the current variant.
            RealMoneyItems.UpdateStarterPackABTest();
            this.activePages.Add(this.starterPackPage);
            this.starterPack = RealMoneyItems.GetCurrentStarterPack(time.Value);
            this.starterPackOfferLabel.text = Language.GetTranslatedText("POPUP_STARTERPACK_OFFER_MINISHOP", new object[]
            {
                Money.GetGoldString(this.starterPack.goldAmount),
                Money.GetCashString(this.starterPack.cashAmount),
                this.starterPack.premiumWeeks
            });
            BikeAndRiderSkinner.SetRiderUISkin(this.starterPackRiderMesh, "Rider1", this.starterPack.riderGearId);
        }

        // Offers a full upgrade only for an owned bike that has its pro version unlocked, has a
        // premium version, and is not yet fully upgraded.
        bool showFullyUpgradePage = skinBike.isProBikeUnlocked && skinBike.isOwned && skinBike.hasPremiumVersion && !skinBike.isFullyUpgraded;
        if (showFullyUpgradePage)
        {
            this.activePages.Add(this.fullyUpgradePage);
            this.fullyUpgradeButtonText.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", skinBike.premiumBike.turboLabelPriceTag);
        }


        // Weights must be computed for every page added above before sorting, because the comparer
        // looks up each page in pageWeights.
        CalculatePageWeights();
        this.SortPagesByWeightDescending();
    }

    private void SortPagesByWeightDescending()
    {
        // Sorts in descending order of weight. For example, weights 30, 5 and 25 end up ordered
        // 30, 25, 5. Pages with equal weights are ordered by a coin flip, so ties can come out in
        // a different order on each visit.
        this.activePages.Sort((GameObject x, GameObject y) =>
        {
            if (x == y)
            {
                return 0;
            }
            else
            {
                int xw = this.pageWeights[x];
                int yw = this.pageWeights[y];
                if (xw == yw)
                {
                    return Random.Range(0f, 1f) >= 0.5f ? -1 : 1;
                }
                return yw.CompareTo(xw);
            }
        });
    }

    /// <summary>
    /// With shouldShowTutorial true, this hides continue, skip and retry and disables the jump
    /// upgrade button, leaving the highlighted upgrade as the player's only action. With false, it
    /// only hides the tutorial visuals.
    /// </summary>
    private void ShowTutorial(bool shouldShowTutorial)
    {
        this.tutorialPage.SetActive(shouldShowTutorial);
        this.tutorialUpgradeHighlight.SetActive(shouldShowTutorial);
        this.tutorialUpgradeArrow.gameObject.SetActive(shouldShowTutorial);

        if (shouldShowTutorial)
        {
            this.continueButton.gameObject.SetActive(false);
            this.skipOrRetryButtonRoot.SetActive(false);
            this.currentBike.jump.isEnabled = false;
        }
    }

    public override void OnEnter()
    {
        base.OnEnter();
        VirtualItemList vil = MonoSingleton<VirtualItemList>.instance;
        VirtualItems.VirtualBikeItem item = vil.currentBike;
        this.currentBike.Init(item, true, true);
        this.LoadCurrentBikeSkinAsync(item);

        if (MonoSingleton<GameSystem>.hasInstance)
        {
            // Tutorial mode can only begin during a game session; without a GameSystem the
            // serialized isTutorialMode value is used as is.
            this.isTutorialMode = !MonoSingleton<GameProgress>.instance.progress.tutorial.hasCompletedMiniShopTutorial;

            // A fully upgraded bike has nothing left to upgrade, so the tutorial is marked
            // complete and skipped.
            if (this.isTutorialMode && item.isFullyUpgraded)
            {
                MonoSingleton<GameProgress>.instance.progress.tutorial.hasCompletedMiniShopTutorial = true;
                this.isTutorialMode = false;
            }
        }

        TopBar topBar = TopBar.instance;

        if (this.isTutorialMode)
        {
            // Tops up the balance when Cash is below 50, for example 30 becomes 80. The TopBar
            // display is then refreshed to show the new total.
            if (MonoSingleton<Wallet>.instance.GetBalance(Currency.Cash) < 50)
            {
                var amount = new Money(50, 0);
                MonoSingleton<Wallet>.instance.GiveCurrencies("Not enough money to do the tutorial!", amount);
                TopBar.instance.topBarCurrency.SetWalletCurrency();
            }
            // The tutorial runs with no offer pages, so activePages is empty and UpdateOfferPage
            // below shows nothing.
            ClearPages();
            ShowTutorial(true);
            topBar.HideNavigationButton();
        }
        else
        {
            this.InitOffers();
            ShowTutorial(false);
            topBar.ShowNavigationButton(TopBar.Icon.MainMenu, ExitToMenu);
        }

        topBar.ShowExtraButton(TopBar.Icon.Replay, OnClickShowPlayback);

        // Re-registers every page on each entry so that the purchase handlers can look them up in
        // miniShopPages; all pages start hidden.
        for (int i = 0; i < this.allPages.Count; i++)
        {
            MiniShopPage miniShopPage = this.allPages[i];
            miniShopPage.gameObject.SetActive(true);
            miniShopPage.Hide();
            this.miniShopPages[miniShopPage.gameObject] = miniShopPage;
        }

        // Always opens on the highest-weighted offer.
        this.activePageIndex = 0;
        this.UpdateOfferPage();

        if (!this.isTutorialMode)
        {
            MainMenuItem item2 = MainMenuItemList.activeMainMenuItem;

            // After a win, or with no game running, the button says Continue. After a Quickplay
            // loss, skip and retry replace it. After any other loss, it says Try Again.
            if (!MonoSingleton<GameSystem>.hasInstance || MonoSingleton<GameSystem>.instance.didPlayerWin)
            {
                this.skipOrRetryButtonRoot.SetActive(false);
                this.continueButton.gameObject.SetActive(true);
                this.continueLabel.text = Language.GetTranslatedText("MENU_MINISHOP_CONTINUE_BUTTON");
            }
            else if (item2 is QuickplayItem)
            {
                this.skipOrRetryButtonRoot.SetActive(true);
                this.continueButton.gameObject.SetActive(false);
            }
            else
            {
                this.skipOrRetryButtonRoot.SetActive(false);
                this.continueButton.gameObject.SetActive(true);
                this.continueLabel.text = Language.GetTranslatedText("MENU_MINISHOP_TRY_AGAIN_BUTTON");
            }

            MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.mini_shop.enter");
        }

        MonoSingleton<TurboNet>.instance.useLowResources = false;
    }

    /// <summary>
    /// Polls the three pending loads each frame. When a load is done, it applies the skin and
    /// clears the handle, which also lets the matching Load*Async start a new load.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (this.currentBikeAsyncLoad != null && this.currentBikeAsyncLoad.isDone)
        {
            this.currentBike.LoadSkinNow();
            this.currentBikeAsyncLoad = null;
            this.currentBikeLoading.SetActive(false);
        }

        if (this.bikeSkinAsyncLoad != null && this.bikeSkinAsyncLoad.isDone)
        {
            this.bikeSkinPage.LoadSkinNow();
            this.bikeSkinAsyncLoad = null;
            this.bikeSkinLoading.SetActive(false);
        }

        if (this.riderSkinAsyncLoad != null && this.riderSkinAsyncLoad.isDone)
        {
            this.riderSkinPage.LoadRiderSkinNow();
            this.riderSkinAsyncLoad = null;
        }
    }

    public override void OnExit()
    {
        base.OnExit();
        TopBar.instance.SlideFast(isVisible: false);
    }

    /// <summary>
    /// Ignored while a menu transition is running. Otherwise it leaves only after the replay
    /// recording finishes.
    /// </summary>
    private void ExitToMenu()
    {
        if (!MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            EndScreenTools.WaitForReplayRecording(this, EndScreenTools.ExitToMenu);
        }
    }

    /// <summary>
    /// Hides the skin shop shortcuts first so they don't linger during the transition.
    /// </summary>
    private void OnClickContinue()
    {
        riderSkinPageShopButton.SetActive(false);
        riderSkinPageShopButtonWidescreen.SetActive(false);
        bikeSkinPageShopButton.SetActive(false);
        bikeSkinPageShopButtonWidescreen.SetActive(false);

        // Without a game session, continue simply pops back to the previous menu.
        if (!MonoSingleton<GameSystem>.hasInstance)
        {
            if (!MonoSingleton<MenuSystem>.instance.IsTransitioning())
            {
                MonoSingleton<MenuSystem>.instance.Pop();
            }
            return;
        }

        GameSystem gs = MonoSingleton<GameSystem>.instance;
        MainMenuItem item = MainMenuItemList.activeMainMenuItem;

        // A won race on an already completed item leaves to the menu, except in Quickplay and Jam,
        // which are handled below.
        if (gs.didPlayerWin && item.isCompleted && !gs.isQuickplay && !gs.isJam)
        {
            this.ExitToMenu();
            return;
        }

        // In a division whose current track is completed, continue plays the division item.
        // Otherwise it falls through to restart the track.
        if (item is DivisionItem)
        {
            DivisionItem di = (DivisionItem)item;
            string filename = gs.currentTrackDescriptor.filename;

            if (di.division.IsTrackCompleted(filename))
            {
                di.Play();
                return;
            }
        }
        else if (item is PremiumTracksItem && gs.didPlayerWin)
        {
            this.ExitToMenu();
            return;
        }
        else if (item is QuickplayItem)
        {
            // Quickplay leaves after a win. After a loss it drops the cached replay and starts the
            // level again at the chosen difficulty, without going through the shared restart path.
            if (gs.didPlayerWin)
            {
                this.ExitToMenu();
            }
            else
            {
                QuickplayItem qi = (QuickplayItem)item;
                qi.RemoveCachedReplay();
                qi.StartLevel(qi.desiredDifficulty);
            }
            return;
        }
        else if (gs.isJam)
        {
            if (gs.didPlayerWin)
            {
                this.ExitToMenu();
                return;
            }
        }
        else if (item is TimeAttackItem && gs.didPlayerWin)
        {
            this.ExitToMenu();
            return;
        }

        // A bike or skin bought here is not yet on the in-game bike, so its skins are reloaded
        // before the restart.
        if (this.didUpdatePlayerOrBike)
        {
            gs.playerBike.bikeNode.ReloadSkins();
        }

        EndScreenTools.WaitForReplayRecording(this, EndScreenTools.RestartTrack);
    }

    /// <summary>
    /// Only acts for Quickplay, which is the only mode whose retry button is shown by OnEnter.
    /// </summary>
    private void OnClickRetry()
    {
        MainMenuItem item = MainMenuItemList.activeMainMenuItem;

        if ((item is QuickplayItem))
        {
            EndScreenTools.WaitForReplayRecording(this, EndScreenTools.RestartTrack);
        }
    }

    public void OnClickUpgradeStat(MenuButton.ClickEvent e)
    {
        // The upgrade item id is the second click argument.
        string itemId = e.arguments[1];
        VirtualItems.VirtualItem vi = MonoSingleton<VirtualItemList>.instance.GetItem(itemId);

        if (vi != null)
        {
            if (!vi.Purchase(true))
            {
                TopBar.instance.ShowCantAffordItem(vi);
            }
            else
            {
                // Refreshes every page showing bike stats, because an upgrade changes the values
                // they display.
                this.currentBike.UpdateBike();
                this.nextBikePage.UpdateBike();
                this.premiumBikePage.UpdateBike();
                this.currentBike.OnPurchaseUpgrade(itemId);
                MonoSingleton<GameSoundManager>.instance.PlayUpgradeBike();

                // In tutorial mode, any successful upgrade completes the tutorial.
                if (this.isTutorialMode)
                {
                    this.OnTutorialCompleted();
                }
            }
        }
    }

    public void OnClickNextOffer()
    {
        // Wraps forward: with 3 pages, index 2 goes to 0. This needs at least one active page,
        // because % by zero throws.
        this.activePageIndex = (this.activePageIndex + 1) % this.activePages.Count;
        this.UpdateOfferPage();
    }

    public void OnClickPreviousOffer()
    {
        this.activePageIndex = Drasania.Math.Mod((this.activePageIndex - 1), this.activePages.Count);
        this.UpdateOfferPage();
    }

    /// <summary>
    /// Shows only the page at activePageIndex and hides all the others; the backward button is
    /// offered only when there is more than one page.
    /// </summary>
    private void UpdateOfferPage()
    {
        for (int i = 0; i < this.activePages.Count; i++)
        {
            var page = this.activePages[i].GetComponent<MiniShopPage>();
            if (i == this.activePageIndex)
            {
                bool hasBackwardButton = this.activePages.Count > 1;
                page.Show(hasBackwardButton);
                this.UpdateShopButtons(page);
            }
            else
            {
                page.Hide();
            }
        }
    }

    /// <summary>
    /// Clamps the index so that removing the last page in the list moves to the new last one. For
    /// example, with 3 pages at index 2, removing one gives index 1. If no pages remain, the index
    /// becomes -1 and no page is shown.
    /// </summary>
    private void RemovePage(GameObject page)
    {
        this.activePages.Remove(page);
        this.miniShopPages[page].Hide();
        this.activePageIndex = Math.Min(this.activePageIndex, this.activePages.Count - 1);
        this.UpdateOfferPage();
    }

    /// <summary>
    /// Animator triggers choose which shop shortcut is shown: bike shop on the bike skin page,
    /// rider shop on the rider skin page, and none elsewhere.
    /// </summary>
    private void UpdateShopButtons(MiniShopPage activePage)
    {
        if (activePage.gameObject == this.bikeSkinPage.gameObject)
        {
            this.shopButtonAnimator.SetTrigger("BikeShop");
        }
        else if (activePage.gameObject == this.riderSkinPage.gameObject)
        {
            this.shopButtonAnimator.SetTrigger("RiderShop");
        }
        else
        {
            this.shopButtonAnimator.SetTrigger("No buttons");
        }
    }

    private void OnClickBuyNextBike(MenuButton.ClickEvent e)
    {
        // The bike item id is the first click argument. The bought item may be the premium
        // version, so the regular bike is the one equipped.
        string itemId = e.arguments[0];
        VirtualItems.VirtualItem vi = MonoSingleton<VirtualItemList>.instance.GetItem(itemId);

        if (vi != null)
        {
            var bikeItem = vi as VirtualItems.VirtualBikeItem;
            VirtualItems.VirtualBikeItem regularBike = bikeItem.regularBike;

            bool bceAlreadyOwned = regularBike.isOwned;
            if (!vi.Purchase(true))
            {
                TopBar.instance.ShowCantAffordItem(vi);
            }
            else
            {
                regularBike.Equip();
                this.currentBike.OnBuyNewBike(regularBike);
                this.didUpdatePlayerOrBike = true;

                VirtualItems.VirtualBikeItem bikeItem2 = MonoSingleton<VirtualItemList>.instance.nextBikePurchase;
                MiniShopPage bikePage = this.miniShopPages[this.nextBikePage.gameObject];
                MiniShopPage premiumBikePage = this.miniShopPages[this.premiumBikePage.gameObject];
                // Loads the pages for the new next bike and its premium version behind a Refresh
                // transition. When no next bike remains, both pages are hidden.
                if (bikeItem2 != null)
                {
                    bikePage.Refresh(() =>
                    {
                        this.nextBikePage.Init(bikeItem2, true, true);
                        this.nextBikePage.LoadBikeSkinAsync();
                    });
                    premiumBikePage.Refresh(() =>
                    {
                        this.premiumBikePage.Init(bikeItem2.premiumBike, true, true);
                        this.premiumBikePage.LoadBikeSkinAsync();
                    });
                }
                else
                {
                    bikePage.Hide();
                    premiumBikePage.Hide();
                }

                // Rebuilds the offers without re-initialising the bike pages, which the Refresh
                // callbacks above already handle. It then returns to the first page.
                this.InitOffers(updateBikes: false);
                this.activePageIndex = 0;
                this.UpdateOfferPage();
                MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem(1.5f);
            }
        }
    }

    public void OnClickBuyBikeSkin()
    {
        VirtualItems.VirtualBikeCustomizeItem item = this.bikeSkinPage.bikeSkin;

        // A rewarded-video skin starts a video only if none is pending; it locks further requests
        // until one of the callbacks runs.
        if (item.isAdVideoReward)
        {
            if (isAdButtonEnabled)
            {
                // The completion callback equips and applies the skin; the other two callbacks
                // only re-enable the button.
                item.PurchaseWithRewardedVideo(this.OnBuyBikeSkinComplete, this.EnableAdButton, this.EnableAdButton);
            }
            isAdButtonEnabled = false;
        }
        else if (item.Purchase(true))
        {
            this.OnBuyBikeSkinComplete();
        }
        else
        {
            TopBar.instance.ShowCantAffordItem(item);
        }
    }

    /// <summary>
    /// Shared by coin purchases and video rewards. The skin is equipped immediately, and the
    /// preview bike is updated and the page removed once the purchase particles finish.
    /// </summary>
    private void OnBuyBikeSkinComplete()
    {
        isAdButtonEnabled = true;
        VirtualItems.VirtualBikeCustomizeItem item = this.bikeSkinPage.bikeSkin;
        item.Equip();
        MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem(0.5f);

        MiniShopPage page = this.miniShopPages[this.bikeSkinPage.gameObject];
        page.PlayPurchaseParticles(() =>
        {
            this.currentBike.SetBikeSkin(item);
            this.currentBike.UpdateBike();
            this.RemovePage(this.bikeSkinPage.gameObject);
        });

        this.didUpdatePlayerOrBike = true;
    }

    private void EnableAdButton()
    {
        isAdButtonEnabled = true;
    }

    /// <summary>
    /// Mirrors OnClickBuyBikeSkin for the rider skin, with the same video lock.
    /// </summary>
    public void OnClickBuyRiderSkin()
    {
        VirtualItems.VirtualRiderCustomizeItem item = this.riderSkinPage.skin;

        if (item.isAdVideoReward)
        {
            if (isAdButtonEnabled)
            {
                item.PurchaseWithRewardedVideo(this.OnBuyRiderSkinComplete, this.EnableAdButton, this.EnableAdButton);
            }
            isAdButtonEnabled = false;
        }
        else if (item.Purchase(true))
        {
            this.OnBuyRiderSkinComplete();
        }
        else
        {
            TopBar.instance.ShowCantAffordItem(item);
        }
    }

    /// <summary>
    /// Equips the rider skin and removes its page after the particles play.
    /// </summary>
    private void OnBuyRiderSkinComplete()
    {
        isAdButtonEnabled = true;
        VirtualItems.VirtualRiderCustomizeItem item = this.riderSkinPage.skin;
        item.Equip();
        MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem(0.5f);

        MiniShopPage page = this.miniShopPages[this.riderSkinPage.gameObject];
        page.PlayPurchaseParticles(() =>
        {
            this.RemovePage(this.riderSkinPage.gameObject);
        });

        this.didUpdatePlayerOrBike = true;
    }

    public void OnClickBuyRockets()
    {
        if (!rocketPack.Purchase(true))
        {
            TopBar.instance.ShowCantAffordItem(rocketPack);
        }
        else
        {
            MiniShopPage page = this.miniShopPages[this.rocketsPage];
            // The buy button stays disabled until the page's purchase particles and refresh have
            // both finished, so the pack cannot be bought again mid-animation.
            this.buyRocketsButton.isEnabled = false;
            TopBar.instance.topBarCurrency.ShowBalance(Currency.Gold, MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold));

            if (TopBar.hasInstance)
            {
                // Animates the rockets from the on-page graphic to the top bar. Money refresh and
                // the sound happen only when that animation ends.
                TopBar.instance.topBarCurrency.rocketRewardAnimation.Animate(
                    TopBarCurrencyAnimation.CurrencyType.Rocket,
                    rocketPack.rocketsInPackage,
                    rocketsGraphicTransform.position,
                    () =>
                    {
                        TopBar.instance.RefreshMoney(true);
                        MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
                    });
            }

            page.PlayPurchaseParticles(() =>
            {
                page.Refresh(() =>
                {
                    this.buyRocketsButton.isEnabled = true;
                });
            });
        }
    }

    private void OnTutorialCompleted()
    {
        this.tutorialAnimator.Play("After");
        this.tutorialUpgradeArrow.gameObject.SetActive(false);
        this.tutorialUpgradeHighlight.SetActive(false);
        // The jump button comes back only when the jump upgrade can still be purchased.
        this.currentBike.jump.isEnabled = currentBike.bikeItem.jump.canPurchase;

        GameProgress gameProgress = MonoSingleton<GameProgress>.instance;
        gameProgress.progress.tutorial.hasCompletedMiniShopTutorial = true;
        // Saves the progress with the tutorial flag set to true.
        gameProgress.Save(true);
    }

    /// <summary>
    /// Back only has an effect in playback mode, and only when the top bar is not sliding; it then
    /// restores the menu.
    /// </summary>
    public override void OnClickBack()
    {
        if (!TopBar.instance.isSliding && this.isUIHidden)
        {
            this.ShowPlaybackControls(false);
        }
    }

    private void OnClickShowPlayback()
    {
        this.shopButtonAnimator.SetTrigger("No buttons");
        this.ShowPlaybackControls(true);
    }

    /// <summary>
    /// Re-running UpdateOfferPage restores the shop shortcut trigger that OnClickShowPlayback
    /// switched to "No buttons".
    /// </summary>
    public void OnClickExitPlayback()
    {
        this.UpdateOfferPage();
        this.ShowPlaybackControls(false);
    }

    /// <summary>
    /// Playback mode hides the top bar, the background and the menu together; exiting restores all
    /// three and clears isUIHidden.
    /// </summary>
    private void ShowPlaybackControls(bool showPlayback)
    {
        this.isUIHidden = showPlayback;
        TopBar topBar = TopBar.instance;
        topBar.SlideFast(!showPlayback);
        topBar.ShowPlayback(showPlayback, OnClickExitPlayback);
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
        menuSystem.ShowBackground(!showPlayback);
        menuSystem.ShowMenu(!showPlayback);
    }

    private void OnClickShowPremiumInfo()
    {
        PremiumPopup.Show();
    }

    /// <summary>
    /// Shows the pack chosen by the last InitOffers.
    /// </summary>
    private void OnClickShowStarterPackInfo()
    {
        StarterPackPopup.Show(this.starterPack);
    }

    private void OnClickShowBikeShop()
    {
        EndScreenTools.ExitToMenu<BikeShopMenu>("BikeShop");
    }

    private void OnClickShowRiderShop()
    {
        EndScreenTools.ExitToMenu<RiderShopMenu>("RiderShop");
    }

}
