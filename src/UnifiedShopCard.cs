/*
 * Opens the rider or bike shop from a card and preloads the shops in the background. Each click
 * does nothing while the linked main menu shop card disallows interaction; otherwise it opens the
 * shop through the menu preloader and then tells the card. Update starts shop preloading once the
 * scene, menus and popups are idle.
 */
using System;
using UnityEngine;

public class UnifiedShopCard : ClickTarget
{
    [NonSerialized]
    public ShopCard mainMenuShopCard;

    public void OnClickRiderShop()
    {
        // A null card means clicks are not gated.
        if (mainMenuShopCard != null && !mainMenuShopCard.areInteractionsAllowed)
        {
            return;
        }

        MenuPreloader.instance.ShowRiderShop();

        if (mainMenuShopCard != null)
        {
            mainMenuShopCard.OnEnterShop();
        }
    }

    public void OnClickBikeShop()
    {
        if (mainMenuShopCard != null && !mainMenuShopCard.areInteractionsAllowed)
        {
            return;
        }

        MenuPreloader.instance.ShowBikeShop();

        if (mainMenuShopCard != null)
        {
            mainMenuShopCard.OnEnterShop();
        }
    }

    void Update()
    {
        // Preloading waits until no scene is loading, no menu transition runs and no popup is
        // open.
        if (!SceneLoader.isLoading && !MenuSystem.instance.IsTransitioning() &&
            PopupSystem.instance.IsEmpty() && MenuPreloader.hasInstance)
        {
            MenuPreloader menuPreloader = MenuPreloader.instance;

            if (!menuPreloader.areShopsPreloaded)
            {
                menuPreloader.PreloadShops();
                // Garbage collection and unloading of unused assets follow the preload; all three
                // run again on any idle frame where areShopsPreloaded still reads false.
                GC.Collect();
                Resources.UnloadUnusedAssets();
            }
        }
    }
}
