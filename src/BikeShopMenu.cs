using VirtualItems;

/// <summary>
/// Bike shop menu: one page per bike (BikeShopGrid) with buy, equip, premium, upgrade and paint
/// buttons. The buttons on the pages carry the ids of what they act on as arguments and send
/// their clicks here. The bike counterpart of RiderShopMenu.
/// </summary>
public class BikeShopMenu : Menu
{
    public BikeShopGrid shopGrid;

    private bool isInitialized;

    /// <summary>
    /// Guards against double taps while a paint purchase or rewarded ad is in flight; every exit
    /// path of a buy sets it back.
    /// </summary>
    private bool buyEnabled = true;

    public void Init()
    {
        // Prices are refreshed first so the pages built below show the current A/B test prices.
        VirtualItemList vil = VirtualItemList.instance;
        vil.UpdateABTestPrices();

        foreach (VirtualBikeItem bike in vil.bikes)
        {
            // Owned bikes always have their default paint to fall back on.
            if (bike.isOwned)
            {
                bike.TakeDefaultCustomizable(false);
            }
        }

        shopGrid.Init();

        isInitialized = true;
    }

    public override void OnEnter()
    {
        // Pushed by name (top bar store button) the menu has not been set up yet.
        if (!isInitialized)
        {
            Init();
        }

        // Ownership and equip state may have changed while the menu was away.
        shopGrid.UpdateItems();

        MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.bike_shop.enter");
    }

    public override void OnClickBack()
    {
        base.OnClickBack();
        MonoSingleton<AdManager>.instance.ShowAd("exit_shop", null);
    }

    public override void StashRestore()
    {
        // Item state may have changed while stashed, so everything is rebuilt.
        Init();
    }

    protected override void Update()
    {
        var sync = MonoSingleton<Synchronizer>.instance;
        // Downloaded user data is applied only at a safe moment, before the rest of the frame.
        if (sync.isGoodTimeToApplyDownloadedUserData)
        {
            sync.ApplyDownloadedUserData();
        }

        base.Update();
    }

    private BikeShopPage GetPage(VirtualBikeItem bike)
    {
        BikeShopPage page;
        shopGrid.shopPages.TryGetValue(bike, out page);
        return page;
    }

    private static void CompleteShopTutorial()
    {
        GameProgress gameProgress = MonoSingleton<GameProgress>.instance;
        if (gameProgress.progress != null)
        {
            gameProgress.progress.tutorial.hasCompletedMiniShopTutorial = true;
        }
    }

    /// <summary>
    /// Buy button of a bike card; argument 0 is the bike id. A bought bike is equipped.
    /// </summary>
    public void OnClickBuyBike(MenuButton.ClickEvent e)
    {
        var bike = VirtualItemList.instance.GetItem(e.arguments[0]) as VirtualBikeItem;
        if (bike == null)
        {
            return;
        }

        CompleteShopTutorial();

        if (bike.Purchase(true))
        {
            bike.Equip();
            shopGrid.UpdateItems();

            BikeShopPage page = GetPage(bike);
            if (page != null)
            {
                page.OnPlayBuyRegularBikeParticles();
            }
            MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();
        }
        else
        {
            TopBar.instance.ShowCantAffordItem(bike);
        }
    }

    /// <summary>
    /// Buy button of the premium (fully upgraded) card; argument 0 is the premium bike id. The
    /// premium purchase also gives the regular bike, which is equipped.
    /// </summary>
    public void OnClickBuyPremiumBike(MenuButton.ClickEvent e)
    {
        var premiumBike = VirtualItemList.instance.GetItem(e.arguments[0]) as VirtualPremiumBikeItem;
        if (premiumBike == null)
        {
            return;
        }

        CompleteShopTutorial();

        if (premiumBike.Purchase(true))
        {
            VirtualBikeItem regularBike = premiumBike.regularBike;
            regularBike.Equip();
            shopGrid.UpdateItems();

            BikeShopPage page = GetPage(regularBike);
            if (page != null)
            {
                page.OnPlayBuyRegularBikeParticles();
            }
            MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem(0.5f);
        }
        else
        {
            TopBar.instance.ShowCantAffordItem(premiumBike);
        }
    }

    /// <summary>
    /// Equip button of a bike card; argument 0 is the bike id.
    /// </summary>
    public void OnClickEquipBike(MenuButton.ClickEvent e)
    {
        var bike = VirtualItemList.instance.GetItem(e.arguments[0]) as VirtualBikeItem;
        if (bike != null && bike.isOwned)
        {
            bike.Equip();
            shopGrid.UpdateItems();
        }
    }

    /// <summary>
    /// Upgrade button of a stat row (StatUpgradeUi); argument 0 is the bike id, 1 the upgrade id.
    /// </summary>
    public void OnClickUpgradeStat(MenuButton.ClickEvent e)
    {
        string upgradeId = e.arguments[1];
        VirtualItem upgrade = VirtualItemList.instance.GetItem(upgradeId);
        if (upgrade == null)
        {
            return;
        }

        CompleteShopTutorial();

        if (upgrade.Purchase(true))
        {
            shopGrid.UpdateItems();

            var bike = VirtualItemList.instance.GetItem(e.arguments[0]) as VirtualBikeItem;
            BikeShopPage page = bike != null ? GetPage(bike) : null;
            if (page != null)
            {
                page.regularBike.OnPurchaseUpgrade(upgradeId);
            }
            MonoSingleton<GameSoundManager>.instance.PlayUpgradeBike();
        }
        else
        {
            TopBar.instance.ShowCantAffordItem(upgrade);
        }
    }

    /// <summary>
    /// Paint button of the customize panel; argument 0 is the bike id, 1 the paint id. Selecting
    /// previews the paint on the bike; an owned paint is equipped at once.
    /// </summary>
    public void OnClickCustomize(MenuButton.ClickEvent e)
    {
        var bike = VirtualItemList.instance.GetItem(e.arguments[0]) as VirtualBikeItem;
        var skin = VirtualItemList.instance.GetItem(e.arguments[1]) as VirtualBikeCustomizeItem;
        BikeShopPage page = bike != null ? GetPage(bike) : null;
        if (skin == null || page == null || page.customizePanel == null)
        {
            return;
        }

        BikeShopCustomizePanel panel = page.customizePanel;
        foreach (BikeShopCustomizeButton button in panel.itemScroll.GetComponentsInChildren<BikeShopCustomizeButton>())
        {
            if (button.item == skin)
            {
                panel.itemScroll.OnSelectButton(button);
                break;
            }
        }
        panel.OnSelectItem(skin);

        if (skin.isOwned)
        {
            shopGrid.UpdateItems();
        }
    }

    /// <summary>
    /// Buy button of the customize panel: buys (or unlocks with a rewarded video) the highlighted
    /// paint of the bike on screen and equips it.
    /// </summary>
    public void OnClickBuyCustomizeItem()
    {
        BikeShopCustomizePanel panel = shopGrid.activeCustomizePanel;
        if (!buyEnabled || panel == null || panel.itemScroll.highlightedButton == null)
        {
            return;
        }

        VirtualBikeCustomizeItem skin = panel.itemScroll.highlightedButton.item;
        buyEnabled = false;
        CompleteShopTutorial();

        if (skin.isOwned)
        {
            OnPurchaseCustomizationComplete(panel, skin);
        }
        else if (skin.isAdVideoReward)
        {
            skin.PurchaseWithRewardedVideo(() => OnPurchaseCustomizationComplete(panel, skin), EnableBuy, EnableBuy);
        }
        else if (skin.Purchase(true))
        {
            OnPurchaseCustomizationComplete(panel, skin);
        }
        else
        {
            TopBar.instance.ShowCantAffordItem(skin);
            buyEnabled = true;
        }
    }

    private void OnPurchaseCustomizationComplete(BikeShopCustomizePanel panel, VirtualBikeCustomizeItem skin)
    {
        buyEnabled = true;
        skin.bike.Equip();
        skin.Equip();

        BikeShopCustomizeButton highlighted = panel.itemScroll.highlightedButton;
        if (highlighted != null)
        {
            highlighted.PlayPurchaseParticles();
        }
        MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();
        shopGrid.UpdateItems();
    }

    private void EnableBuy()
    {
        buyEnabled = true;
    }
}
