/*
 * Turns the action strings sent by in-app message buttons into game actions: real-money and
 * virtual purchases, rewarded ads, gifts, menu navigation and popups. HandleActions splits a
 * pipe-separated chain, takes the first action, separates its type from a query string that is
 * parsed into a parameter dictionary, and dispatches on the type. Each handler carries the rest of
 * the chain and calls HandleActions again when its own step completes, such as after a purchase
 * alert, an item grant, a menu push or a login, so the steps run one after another. Steps that
 * change menus go through RefreshMenus or LoadMenuSceneIfNeeded, which may reload the menu scene
 * before the chain continues.
 */
using UnityEngine;
using SwrveUnity;
using SwrveUnity.Messaging;

using System;
using System.Collections.Generic;

/// <summary>
/// The messaging SDK sees only the instance side of this class; all the action logic is static, so
/// a chain can also be started through HandleActions directly.
/// </summary>
public class SwrveMessageButtonListener : ISwrveCustomButtonListener
{
	private SwrveMessageListener messageListener;
	
	public SwrveMessageButtonListener( SwrveMessageListener messageListener )
	{
		this.messageListener = messageListener;
	}

	/// <summary>
	/// Inserted as the store name into both purchase-failed alerts.
	/// </summary>
	private static string localizedStoreName
	{
		get
		{
			return Language.GetTranslatedText("STORE_NAME_GOOGLE");
		}
	}

	/// <summary>
	/// Called by the SDK when a custom button is pressed; the whole unsplit action string is passed
	/// on.
	/// </summary>
	public void OnAction( string actionString )
	{
		HandleActions(actionString);
	}

    /// <summary>
    /// Runs only the first action of the chain and hands the rest to that action's handler. For
    /// example, "buy?purchase_id=p1&amp;item_id=pack|open_menu?main" gives the action
    /// "buy?purchase_id=p1&amp;item_id=pack", the type "buy", the parameters purchase_id=p1 and
    /// item_id=pack, and the remaining chain "open_menu?main".
    /// </summary>
    public static void HandleActions(string actionString)
    {
		// This runs before the empty check, so the last recursive call of a chain, made with a
		// null remainder, still turns ads back on.
		MonoSingleton<AdManager> .instance.mayShowAds = true;
        if (string.IsNullOrEmpty(actionString))
        {
            return;
        }

        string action = null;
        string nextActions = null;
        // Only the first '|' splits; the remainder keeps its own separators for later calls.
        int actionEndIndex = actionString.IndexOf( '|' );

        if( actionEndIndex >= 0 )
        {
            action = actionString.Substring( 0, actionEndIndex );
            
            // A '|' at the very end leaves nextActions null, which ends the chain on the next
            // call.
            if( actionEndIndex + 1 < actionString.Length )
            {
                nextActions = actionString.Substring( actionEndIndex + 1, actionString.Length - (actionEndIndex + 1) );
            }
        }
        else
        {
            action = actionString;
        }

        string actionType = null;
        string queryParameterString = null;
        // Split on the first '?': "open_menu?main" gives the type "open_menu" and the query
        // "main".
        int queryParameterIndex = action.IndexOf( '?' );
        
        if( queryParameterIndex >= 0 )
        {
            actionType = action.Substring( 0, queryParameterIndex );
            
            if( queryParameterIndex + 1 < action.Length )
            {
                queryParameterString = action.Substring( queryParameterIndex + 1, action.Length - (queryParameterIndex + 1) );
            }
        }
        else
        {
            actionType = action;
        }

        Dictionary<string, string> actionParameters = HTTPUtil.ParseQueryString( queryParameterString );

        // A type that matches no case runs nothing, and the remaining chain is dropped with it.
        switch (actionType)
        {
            case "buy":
                OpenBuy(actionParameters, nextActions);
                break;
            case "buy_virtual":
                OpenBuyVirtual(actionParameters, nextActions);
                break;
            case "ad":
                ShowAd(actionParameters, nextActions);
                break;
            case "open_menu":
                OpenMenu(actionParameters, nextActions);
                break;
            case "open_popup":
                OpenPopup(actionParameters, nextActions);
                break;
            case "gift":
                Gift(actionParameters, nextActions);
                break;
        }
    }

    // Actions

    static private void OpenBuy(Dictionary<string, string> parameters, string nextActions)
    {
        // Both ids are required; if either is missing the generic error is shown and the chain
        // stops.
        string purchaseId = null;
        string itemPackId = null;

        parameters.TryGetValue("purchase_id", out purchaseId);
        parameters.TryGetValue("item_id", out itemPackId);

        if (string.IsNullOrEmpty(purchaseId) || string.IsNullOrEmpty(itemPackId))
        {
            Alert.Show(Language.GetTranslatedText("PURCHASES_ERROR_UNKNOWN"), Alert.Type.Ok);
            return;
        }

        // When the store has no product for this id, the user can retry. "Yes" re-runs the whole
        // OpenBuy with the same parameters and chain; any other answer ends the chain.
        if (MonoSingleton<Purchases>.instance.GetProduct(purchaseId) == null)
        {
            Alert.Show(Language.GetTranslatedText("SWRVE_MESSAGE_PURCHASE_FAILED", localizedStoreName), Alert.Type.YesNo, delegate (MessagePopup popup, string action)
            {
                if (action == "Yes")
                {
                    OpenBuy(parameters, nextActions);
                }
            });

            return;
        }

        RealMoneyItems.SpecialOfferPack itemPack = RealMoneyItems.CreateSpecialOfferPack(purchaseId, itemPackId);
        // The granted items come from the same parameter dictionary as the ids; a parse error
        // stops the purchase before the store is contacted.
        itemPack.items = VirtualItems.VirtualSpecialOfferItem.VirtualItemContainer.FromDictionary(parameters);

        if (!itemPack.items.encounteredErrorWhileParsing)
        {
            BeginPurchase(itemPack, nextActions);
        }
        else
        {
            Alert.Show(Language.GetTranslatedText("PURCHASES_ERROR_UNKNOWN"), Alert.Type.Ok);
            Debug.LogError("There was an error parsing when parsing \"" + parameters + "\"");
        }
    }

    /// <summary>
    /// Starts the store purchase. Both callbacks capture the pack and the chain, so a retry after
    /// failure resumes the same sequence.
    /// </summary>
    static private void BeginPurchase( RealMoneyItems.SpecialOfferPack itemPack, string nextActions)
    {
        MonoSingleton<Purchases>.instance.InitiatePurchase(itemPack.productId, delegate
        {
            OnPurchaseSuccess(itemPack, nextActions);
        },
        delegate (string errorMsg)
        {
            OnPurchaseFailed( itemPack, errorMsg, nextActions);
        },
        null);
    }

    static private void OnPurchaseSuccess(RealMoneyItems.SpecialOfferPack itemPack, string nextActions)
    {
        MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();

        // The menu scene may be reloaded only when the pack contains virtual item ids;
        // RefreshMenus also requires a shop menu on top.
        bool allowSceneReload = itemPack.items.virtualItemIds.Count > 0;
        // The chain continues only after the user dismisses the completion alert and the menus
        // have refreshed.
        Alert.Show(Language.GetTranslatedText("PURCHASES_PURCHASE_COMPLETE"), Alert.Type.Ok, delegate
        {
            RefreshMenus(allowSceneReload, delegate
            {
                HandleActions(nextActions);
            });
        });
    }

    /// <summary>
    /// The store's error message is not displayed; on "Yes" the purchase restarts at BeginPurchase,
    /// skipping the product lookup.
    /// </summary>
    static private void OnPurchaseFailed(RealMoneyItems.SpecialOfferPack itemPack, string errorMessage, string nextActions)
    {
        Alert.Show(Language.GetTranslatedText("SWRVE_MESSAGE_PURCHASE_FAILED", localizedStoreName), Alert.Type.YesNo, delegate (MessagePopup popup, string action)
        {
            if (action == "Yes")
            {
                BeginPurchase( itemPack, nextActions);
            }
        });
    }

    /// <summary>
    /// Prices are optional and default to 0. A price that fails to parse sets encounteredError but
    /// is still treated as 0, so the pack is built and the error is reported afterwards.
    /// </summary>
    static private void OpenBuyVirtual(Dictionary<string, string> parameters, string nextActions)
    {
        string itemPackId = null;
        
        int goldPrice = 0;
        int cashPrice = 0;

        bool encounteredError = false;

        parameters.TryGetValue("item_id", out itemPackId);

        if (string.IsNullOrEmpty(itemPackId))
        {
            Alert.Show(Language.GetTranslatedText("PURCHASES_ERROR_UNKNOWN"), Alert.Type.Ok);
            return;
        }

        if (parameters.ContainsKey("gold_price"))
        {
            if (!int.TryParse(parameters["gold_price"], out goldPrice))
            {
                encounteredError = true;
            }
        }

        if (parameters.ContainsKey("cash_price"))
        {
            if (!int.TryParse(parameters["cash_price"], out cashPrice))
            {
                encounteredError = true;
            }
        }

        // Money takes the cash amount first, then gold.
        VirtualItems.VirtualSpecialOfferItem itemPack = new VirtualItems.VirtualSpecialOfferItem(itemPackId, new Money(cashPrice, goldPrice));
        itemPack.items = VirtualItems.VirtualSpecialOfferItem.VirtualItemContainer.FromDictionary(parameters);

        // Item parse errors and price parse errors lead to the same alert.
        encounteredError |= itemPack.items.encounteredErrorWhileParsing;

        if (!encounteredError)
        {
            BeginVirtualPurchase(itemPack, nextActions);
        }
        else
        {
            Alert.Show(Language.GetTranslatedText("PURCHASES_ERROR_UNKNOWN"), Alert.Type.Ok);
            Debug.LogError("There was an error parsing when parsing \"" + parameters + "\"");
        }
    }

    static private void BeginVirtualPurchase(VirtualItems.VirtualSpecialOfferItem itemPack, string nextActions)
    {
        Wallet wallet = MonoSingleton<Wallet>.instance;

        // Because of the short-circuit, Purchase runs only if the wallet can afford the pack; if
        // either check is false, the could-not-afford path runs instead.
        if (wallet.CanAffordItem(itemPack) && itemPack.Purchase(true))
        {
            // The chain continues only once GiveItems reports completion, which may be after
            // asynchronous work.
            itemPack.items.GiveItems("Purchased " + itemPack.id, delegate
            {
                OnVirtualPurchaseSuccess(itemPack, nextActions);
            });
        }
        else
        {
            OnCouldNotAffordVirtualPurchase(itemPack, nextActions);
        }
    }

    static private void OnVirtualPurchaseSuccess(VirtualItems.VirtualSpecialOfferItem itemPack, string nextActions)
    {
        bool allowSceneReload = itemPack.items.virtualItemIds.Count > 0;

        Action responseCompleteCallback = delegate
        {
            RefreshMenus(allowSceneReload, delegate
            {
                HandleActions(nextActions);
            });
        };

        // A free pack, with both prices 0, skips the completion alert and continues the chain at
        // once.
        if (itemPack.price.goldAmount > 0 || itemPack.price.cashAmount > 0)
        {
            Alert.Show(Language.GetTranslatedText("PURCHASES_PURCHASE_COMPLETE"), Alert.Type.Ok, (popup, action) => responseCompleteCallback());
        }
        else
        {
            responseCompleteCallback();
        }
    }

    /// <summary>
    /// With a top bar, its can't-afford UI gets a callback that retries BeginVirtualPurchase.
    /// Without one, the alert names gold when the gold price exceeds the gold balance (price 50,
    /// balance 30 gives the gold title) and cash otherwise. No retry is offered there, so the chain
    /// ends.
    /// </summary>
    static private void OnCouldNotAffordVirtualPurchase(VirtualItems.VirtualSpecialOfferItem itemPack, string nextActions)
    {
        if (TopBar.hasInstance)
        {
            TopBar.instance.ShowCantAffordItem(itemPack, delegate
            {
                BeginVirtualPurchase(itemPack, nextActions);
            });
        }
        else if (itemPack.price.goldAmount > MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold))
        {
            Alert.Show(Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETGOLD_TITLE"), Alert.Type.Ok);
        }
        else
        {
            Alert.Show(Language.GetTranslatedText("POPUP_GETMORECURRENCY_GETCASH_TITLE"), Alert.Type.Ok);
        }
    }

    /// <summary>
    /// Without a rewarded video the chain ends at the alert. An incomplete view lets the user retry
    /// on "Yes", which calls ShowAd again with the same parameters.
    /// </summary>
    static private void ShowAd(Dictionary<string, string> parameters, string nextActions)
    {
		AdManager ads = MonoSingleton<AdManager> .instance;

        if (ads.hasRewardedVideo)
        {
            ads.ShowRewardedVideo("swrve_message", delegate (bool success)
            {
                if (success)
                {
                    OnWatchAdSuccess(parameters, nextActions);
                }
                else
                {
                    Alert.Show(Language.GetTranslatedText("ALERT_WATCH_ENTIRE_VIDEO"), Alert.Type.YesNo, delegate (MessagePopup popup, string action)
                    {
                        if (action == "Yes")
                        {
                            ShowAd(parameters, nextActions);
                        }
                    });
                }
            });
        }
        else
        {
            Alert.Show(Language.GetTranslatedText("ALERT_NO_AVAILABLE_ADS"), Alert.Type.Ok);
        }
	}

    /// <summary>
    /// Applies the optional reward multiple, then grants items from the parameter dictionary and
    /// continues the chain after the grant.
    /// </summary>
    static private void OnWatchAdSuccess(Dictionary<string, string> parameters, string nextActions)
    {
        // Check if this ad should give bonus rewards
        if (parameters.ContainsKey("reward_multiple"))
        {
            // reward_multiple adds that multiple of the end-screen rewards on top of any given
            // cash or xp. With cash=100, reward_multiple=2 and an end-screen cash reward of 50,
            // the result is 100 + 100 = 200. A multiple that does not parse leaves the parameters
            // unchanged.
            float multiple = 0;
            if (float.TryParse(parameters["reward_multiple"], out multiple))
            {
                int xpReward = 0;
                int cashReward = 0;

                if (parameters.ContainsKey("cash"))
                {
                    // A value that does not parse leaves the reward at 0, so only the multiplied
                    // end-screen amount is given.
                    int.TryParse(parameters["cash"], out cashReward);
                }

                if (parameters.ContainsKey("xp"))
                {
                    int.TryParse(parameters["xp"], out xpReward);
                }

                xpReward += Mathf.RoundToInt(WatchVideoRewards.endscreenXpReward * multiple);
                cashReward += Mathf.RoundToInt(WatchVideoRewards.endscreenCashReward * multiple);

                // The totals are written back into the shared dictionary so that FromDictionary
                // below reads the boosted amounts.
                parameters["cash"] = cashReward.ToString();
                parameters["xp"] = xpReward.ToString();
            }
        }

        string source = "Watched rewarded video from swrve";

        VirtualItems.VirtualSpecialOfferItem.VirtualItemContainer itemContainer = VirtualItems.VirtualSpecialOfferItem.VirtualItemContainer.FromDictionary(parameters);
        bool allowSceneReload = itemContainer.virtualItemIds.Count > 0;
        itemContainer.GiveItems(source, delegate
        {
            RefreshMenus(allowSceneReload, delegate
            {
                HandleActions(nextActions);
            });
        });

        // Sent as soon as the grant is started, without waiting for its callback.
        MonoSingleton<Analytics> .instance.SendAdEvent("rewarded", "location", "swrve");
    }

    /// <summary>
    /// Grants the listed items with no cost or checks, then refreshes menus and continues the
    /// chain.
    /// </summary>
    static private void Gift(Dictionary<string, string> parameters, string nextActions)
    {
        string source = "Gifted through swrve";

        VirtualItems.VirtualSpecialOfferItem.VirtualItemContainer itemContainer = VirtualItems.VirtualSpecialOfferItem.VirtualItemContainer.FromDictionary(parameters);
        bool allowSceneReload = itemContainer.virtualItemIds.Count > 0;

        itemContainer.GiveItems(source, delegate
        {
            RefreshMenus(allowSceneReload, delegate
            {
                HandleActions(nextActions);
            });
        });
    }

    /// <summary>
    /// Only the first key present, in the order listed, is handled. If no key matches, or its extra
    /// condition fails, nothing opens and the chain ends.
    /// </summary>
    static private void OpenMenu(Dictionary<string, string> parameters, string nextActions)
    {
        // The menu passed in is ignored; it only signals that navigation has finished.
        Action<Menu> doNextActions = delegate (Menu m)
        {
            HandleActions(nextActions);
        };

        if (parameters.ContainsKey("main"))
        {
            LoadMenuSceneIfNeeded(delegate
            {
                MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

                // PopUntil returns false when no MainMenu is in the stack; a fresh one is then
                // created and pushed.
                if (!menuSystem.PopUntil<MainMenu>(doNextActions))
                {
                    menuSystem.Push(doNextActions, menuSystem.CreateMenu<MainMenu>());
                }
            });
        }
        else if (parameters.ContainsKey("bike_shop"))
        {
            // If the wanted menu is already on top, nothing is pushed and the chain continues
            // directly.
            LoadMenuSceneIfNeeded(delegate (Menu currentMenu)
            {
                if (currentMenu is BikeShopMenu)
                {
                    doNextActions(currentMenu);
                }
                else
                {
                    MonoSingleton<MenuSystem>.instance.Push(doNextActions, MonoSingleton<MenuPreloader>.instance.bikeShop);
                }
            });
        }
        else if (parameters.ContainsKey("rider_shop"))
        {
            LoadMenuSceneIfNeeded(delegate (Menu currentMenu)
            {
                if (currentMenu is RiderShopMenu)
                {
                    doNextActions(currentMenu);
                }
                else
                {
                    MonoSingleton<MenuSystem>.instance.Push(doNextActions, MonoSingleton<MenuPreloader>.instance.riderShop);
                }
            });
        }
        else if (parameters.ContainsKey("time_attack"))
        {
            LoadMenuSceneIfNeeded(delegate (Menu currentMenu)
            {
                // The same menu type serves both modes; isPremiumTracks and the Init flag tell
                // them apart, false here and true in the premium_tracks branch.
                if (currentMenu is TimeAttackMenu && !(currentMenu as TimeAttackMenu).isPremiumTracks)
                {
                    doNextActions(currentMenu);
                }
                else
                {
                    TimeAttackMenu menu = MonoSingleton<MenuSystem>.instance.CreateMenu<TimeAttackMenu>("TimeAttackMenu");
                    menu.Init(false);
                    MonoSingleton<MenuSystem>.instance.Push(doNextActions, menu);
                }
            });
        }
        else if (parameters.ContainsKey("premium_tracks") && Premium.hasPremium)
        {
            LoadMenuSceneIfNeeded(delegate (Menu currentMenu)
            {
                if (currentMenu is TimeAttackMenu && (currentMenu as TimeAttackMenu).isPremiumTracks)
                {
                    doNextActions(currentMenu);
                }
                else
                {
                    TimeAttackMenu menu = MonoSingleton<MenuSystem>.instance.CreateMenu<TimeAttackMenu>("TimeAttackMenu");
                    menu.Init(true);
                    MonoSingleton<MenuSystem>.instance.Push(doNextActions, menu);
                }
            });
        }
        else if (parameters.ContainsKey("jam"))
        {
            // First, check if we have discovered the jam
            JamItem jamItem = MonoSingleton<MainMenuItemList>.instance.GetItem("jam") as JamItem;
            // The debug setting swaps in the debug jam item, both here and in the lookup inside
            // the callback below.
            if (DebugSettings.instance.forceShowPermanentItems)
            {
                jamItem = MonoSingleton<MainMenuItemList>.instance.GetItem("debug_jam") as JamItem;
            }

            // A locked jam opens nothing and ends the chain.
            if (jamItem.isUnlocked)
            {
                LoadMenuSceneIfNeeded(delegate (Menu currentMenu)
                {
                    if (currentMenu is JamMenu)
                    {
                        doNextActions(currentMenu);
                    }
                    else
                    {
                        // Returns to the main menu first; opening the jam menu is left to the jam
                        // card, which receives doNextActions.
                        MonoSingleton<MenuSystem>.instance.PopUntil<MainMenu>(delegate (Menu m)
                        {
                            jamItem = MonoSingleton<MainMenuItemList>.instance.GetItem("jam") as JamItem;
                            if (DebugSettings.instance.forceShowPermanentItems)
                            {
                                jamItem = MonoSingleton<MainMenuItemList>.instance.GetItem("debug_jam") as JamItem;
                            }

                            (jamItem.card as JamCard).TryOpenJamMenu(doNextActions);
                        });
                    }
                });
            }
        }
    }

    /// <summary>
    /// Each popup is pushed and the chain continues at once, without waiting for the popup to
    /// close. Only a login waits, continuing from the login callback.
    /// </summary>
    static private void OpenPopup(Dictionary<string, string> parameters, string nextActions)
    {
        PopupSystem popups = MonoSingleton<PopupSystem>.instance;

        if (parameters.ContainsKey("get_rockets"))
        {
            BuyRocketsPopup popup = popups.CreatePopup<BuyRocketsPopup>("BuyRocketsPopup");
            popup.Init();
            popups.Push(popup);
            HandleActions(nextActions);
        }
        else if (parameters.ContainsKey("get_cash"))
        {
			GetCashPopup popup = MonoSingleton<PopupSystem> .instance.CreatePopup<GetCashPopup>("GetCashPopup");
            popup.Init();
            popups.Push(popup);
            HandleActions(nextActions);
        }
        else if (parameters.ContainsKey("get_gold") && TopBar.hasInstance)
        {
            // Runs before the popup is created, so the popup's Init sees the updated gold-pack
            // setup.
            RealMoneyItems.UpdateGoldPackABTest();
			GetGoldPopup popup = MonoSingleton<PopupSystem> .instance.CreatePopup<GetGoldPopup>("GetGoldPopup");
            popup.Init();
            popups.Push(popup);
            HandleActions(nextActions);
        }
        else if (parameters.ContainsKey("get_premium") && !Premium.hasPremium)
        {
            // Shown only to players without premium; a premium player matching this key falls
            // through to the later checks.
            PremiumPopup.Show();
            HandleActions(nextActions);
        }
        else if (parameters.ContainsKey("login") && TopBar.hasInstance && !MonoSingleton<TurboNet>.instance.IsAuthenticated())
        {
            TopBar.instance.Login(delegate
            {
                HandleActions(nextActions);
            });
        }
        else if (parameters.ContainsKey("profile") && TopBar.hasInstance)
        {
            // Already authenticated: Login is called without a callback and the chain continues at
            // once. Otherwise the chain waits for the login callback.
            if (MonoSingleton<TurboNet>.instance.IsAuthenticated())
            {
                TopBar.instance.Login(null);
                HandleActions(nextActions);
            }
            else
            {
                TopBar.instance.Login(delegate
                {
                    HandleActions(nextActions);
                });
            }
        }
    }
    
    
	// Helper Methods

    static private void RefreshMenus(bool allowSceneReload, Action onComplete = null)
    {
        // With allowSceneReload set and a shop on top, it reloads the menu scene, pushes MainMenu
        // by name and then calls onComplete. Otherwise it refreshes the top bar's premium badge
        // and money, when a top bar exists, and calls onComplete synchronously.
        Menu peekMenu = MonoSingleton<MenuSystem>.instance.Peek();

        if (allowSceneReload && 
            (peekMenu is MiniShop || peekMenu is BikeShopMenu || peekMenu is RiderShopMenu))
        {
            SceneLoader.Load(Scenes.menuScene, delegate
            {
                MonoSingleton<MenuSystem>.instance.Push(delegate (Menu menu) 
                {
                    if (onComplete != null)
                    {
                        onComplete();
                    }
                }, new string[] { "MainMenu" });
            }, null, null);
        }
        else
        {
            if (TopBar.hasInstance)
            {
                TopBar.instance.RefreshPremiumBadge();
                TopBar.instance.RefreshMoney(false);
            }

            if (onComplete != null)
            {
                onComplete();
            }
        }
    }

    /// <summary>
    /// In the menu scene, onComplete gets the current top menu straight away. Elsewhere, the player
    /// is first asked to leave the race; after the menu scene loads, the popup stash is cleared and
    /// the stashed menus are restored, with onComplete passed to StashPop.
    /// </summary>
    static private void LoadMenuSceneIfNeeded(Action<Menu> onComplete)
    {
        if (Scenes.IsCurrentScene(Scenes.menuScene))
        {
            onComplete(MonoSingleton<MenuSystem>.instance.Peek());
        }
        else
        {
            EndScreenTools.AskToLeaveRace(delegate
            {
                SceneLoader.Load(Scenes.menuScene, delegate
                {
                    MonoSingleton<PopupSystem>.instance.ClearStash();
                    MonoSingleton<MenuSystem>.instance.StashPop(onComplete);
                }, null, null);
            });
        }
    }
}
