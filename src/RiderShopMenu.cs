using VirtualItems;

/// <summary>
/// Rider shop menu.
/// </summary>
public class RiderShopMenu : Menu
{
    /// <summary>
    /// Grid that owns the rider cards and the customize panel; its active rider and panel are the
    /// ones selection and purchases act on.
    /// </summary>
    public RiderShopGrid shopGrid;

    /// <summary>
    /// Customization currently shown on the active rider; compared by reference so a repeated click
    /// on the same item does nothing.
    /// </summary>
    private VirtualRiderCustomizeItem selectedCustomizable;

    private bool isInitialized;
    /// <summary>
    /// Guards against double taps while a purchase or rewarded ad is in flight; every exit path of
    /// a buy must set it back to true or buying stays locked.
    /// </summary>
    private bool buyEnabled = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="RiderShopMenu"/> class.
    /// </summary>
    public RiderShopMenu()
    {
    }

    /// <summary>
    /// Inits the menu.
    /// </summary>
    public void Init()
    {
        // Prices are refreshed first so the grid built below shows the current A/B test prices.
        VirtualItemList.instance.UpdateABTestPrices();

        var allRiders = VirtualItemList.instance.riders;
        for (int i = 0; i < allRiders.Count; i++)
        {
            // Only owned riders have their default customization restored; unowned riders keep
            // whatever skin they are previewing.
            if (allRiders[i].isOwned)
            {
                allRiders[i].TakeDefaultCustomizable(false);
            }
        }

        shopGrid.Init();

        isInitialized = true;
    }

    /// <see cref="Menu.OnEnter()"/>
    public override void OnEnter()
    {
        // Refreshes ownership and equip state, which may have changed while the menu was away.
        shopGrid.UpdateEntireState();

        MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.rider_shop.enter");

        MonoSingleton<LocalNotificationManager>.instance.OnRiderShopEnter();
    }

    /// <see cref="Menu.OnClickBack()"/>
    public override void OnClickBack()
    {
        base.OnClickBack();
        // Runs after base back handling, so the ad is requested once the menu has started leaving.
        MonoSingleton<AdManager>.instance.ShowAd("exit_shop", null);
    }

    /// <see cref="Menu.StashRestore()"/>
    public override void StashRestore()
    {
        // Restoring from the stash rebuilds everything, since item state may have changed while
        // stashed.
        Init();
    }

    /// <summary>
    /// Called when a customize button is clicked.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    public void OnClickCustomize(MenuButton.ClickEvent e)
    {
        // Argument index 1 holds the item key for customize buttons, unlike the rider buttons
        // which use index 0.
        string itemKey = e.arguments[1];
        var customizable = VirtualItemList.instance.GetItem(itemKey) as VirtualRiderCustomizeItem;
        if (customizable != null && (object)customizable != (object)selectedCustomizable)
        {
            SelectCustomizable(customizable);
        }
    }

    /// <summary>
    /// Selects a customization option and focuses it.
    /// </summary>
    /// <param name="item">Customize item.</param>
    private void SelectCustomizable(VirtualRiderCustomizeItem item)
    {
        selectedCustomizable = item;
        shopGrid.activeCustomizePanel.SelectItem(item);
        // Previewing a skin changes the displayed rider even before the skin is bought.
        shopGrid.activeRiderItem.skin = item;
        shopGrid.activeRiderItem.UpdateRider();
    }

    /// <summary>
    /// Called when the customization buy button is clicked.
    /// </summary>
    public void OnClickBuyCustomizeItem()
    {
        // Blocks repeated purchases until the current one finishes or fails.
        if (!buyEnabled || selectedCustomizable == null)
        {
            return;
        }
            
        buyEnabled = false;

        var player = MonoSingleton<GameProgress>.instance;
        // Progress can be null here, so the tutorial flag is set only when it exists.
        if (player.progress != null)
        {
            player.progress.tutorial.hasCompletedMiniShopTutorial = true;
        }

        if (selectedCustomizable.isOwned)
        {
            // Item already bought, just equip it
            OnPurchaseCustomizationComplete();
        }
        else if (selectedCustomizable.isAdVideoReward)
        {
            // The result arrives later through one of the three callbacks, each of which
            // re-enables buying.
            selectedCustomizable.PurchaseWithRewardedVideo(OnPurchaseCustomizationComplete, OnNoAvailableAds, OnAdPurchaseFailed);
        }
        else
        {
            // Item not bought. Does player have enough coins to buy it?
            if (selectedCustomizable.Purchase(true))
            {
                OnPurchaseCustomizationComplete();
            }
            else
            {
                // Player doesn't have enough coins. Show warning popup about not being able to buy.
                TopBar.instance.ShowCantAffordItem(selectedCustomizable);
                // Re-enabled right away because no asynchronous step is pending.
                buyEnabled = true;
            }
        }
    }

    /// <summary>
    /// Called when a customization purchase is complete.
    /// </summary>
    private void OnPurchaseCustomizationComplete()
    {
        buyEnabled = true;
        selectedCustomizable.Equip();
        // Equipping a customization also equips the rider it belongs to.
        selectedCustomizable.rider.Equip();
        // Reselecting refreshes the panel highlight and rider preview with the now-owned state.
        SelectCustomizable(selectedCustomizable);
        shopGrid.activeCustomizePanel.itemScrollGrid.highlightedButton.PlayPurchaseParticles();
        MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();
        shopGrid.UpdateRiders();
    }

    private void OnNoAvailableAds()
    {
        buyEnabled = true;
    }

    private void OnAdPurchaseFailed()
    {
        buyEnabled = true;
    }

    /// <summary>
    /// Called when a rider buy button is clicked.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    public void OnClickBuyRider(MenuButton.ClickEvent e)
    {
        var player = MonoSingleton<GameProgress>.instance;
        // As in the customize path, the tutorial flag is set only when progress exists.
        if (player.progress != null)
        {
            player.progress.tutorial.hasCompletedMiniShopTutorial = true;
        }

        string itemKey = e.arguments[0];
        var gameData = MonoSingleton<VirtualItemList>.instance;
        var item = gameData.GetItem(itemKey);
        if (item != null)
        {
            if (item.Purchase(true))
            {
                // Item was bought; equip it
                var rider = item as VirtualRiderItem;
                // Assumes any item bought through this button is a rider; a different item type
                // would leave rider null.
                rider.Equip();
                // A new rider starts wearing its default customization.
                SelectCustomizable(rider.defaultCustomizable);
                shopGrid.UpdateRiders();
                shopGrid.activeRiderItem.PlayBuyParticles();
                MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();
            }
            else
            {
                // Item wasn't bought; show popup about how we couldn't afford it
                TopBar.instance.ShowCantAffordItem(item);
            }
        }
    }

    /// <summary>
    /// Called when a rider equip button is clicked.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    public void OnClickEquipRider(MenuButton.ClickEvent e)
    {
        string itemKey = e.arguments[0];
        var gameData = MonoSingleton<VirtualItemList>.instance;
        var item = gameData.GetItem(itemKey);
        if (item != null)
        {
            // Assumes the key always names a rider item.
            var rider = item as VirtualRiderItem;
            rider.Equip();
            shopGrid.UpdateRiders();
        }
    }

    protected override void Update()
    {
        var sync = MonoSingleton<Synchronizer>.instance;
        // Downloaded user data is applied only while this menu is updating and the synchronizer
        // reports a safe moment.
        if (sync.isGoodTimeToApplyDownloadedUserData)
        {
            sync.ApplyDownloadedUserData();
        }

        // Data is applied before the base update so the rest of the frame sees the synced state.
        base.Update();
    }
}
