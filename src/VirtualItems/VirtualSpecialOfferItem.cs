/*
 * Models a special offer sold under a given id and price, whose contents are a
 * VirtualItemContainer set on the items field; the offer can be bought only once that field is
 * set. Purchase only charges the wallet and reports analytics, and granting the contents is left
 * to the container's GiveItems. The nested container is built from a string dictionary of counts
 * and numbered item ids. GiveItems then hands out items, premium time, currencies, rockets and
 * experience in that order, saving the wallet before experience is added.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;
using System;

namespace VirtualItems
{
    public class VirtualSpecialOfferItem : VirtualItem
    {
        public VirtualItemContainer items;
        
        public override bool canPurchase => items != null;

		public override bool isUnlocked => true;

		
        public override bool canTake => true;

        public override string rewardedVideoPlacement => "special_offer";

        public VirtualSpecialOfferItem( string specialOfferId, Money price ) : base(null)
        {
            id = specialOfferId;
            this.price = price;
        }

        public override bool Purchase(bool saveNow)
        {
            Wallet wallet = MonoSingleton<Wallet>.instance;

			// A successful purchase doesn't call GiveItems, so the offer's contents are not
			// granted here.
			if ( canPurchase && wallet.BuyItems(price, false, id ))
			{
				GameSoundManager.instance.PlayMenuBuy();
				
                if( saveNow == true )
    				wallet.Save();
				
                MonoSingleton<Analytics>.instance.SendPurchase(this, price);
                MonoSingleton<Analytics>.instance.TrackVirtualPurchaseSwrve(this, price);
                
                return true;
            }

			return false;
        }

        public class VirtualItemContainer
        {
            public int xpAmount = 0;
            public int goldAmount = 0;
            public int cashAmount = 0;
            public int premiumWeeks = 0;
            public int rockets = 0;
            /// <summary>
            /// Set when a key is present but its value isn't a valid int; parsing continues, and
            /// TryParse leaves that field at 0.
            /// </summary>
            public bool encounteredErrorWhileParsing = false;


            public List<string> virtualItemIds = new List<string>();
            
            public VirtualItemContainer() { }

            public static VirtualItemContainer FromDictionary(Dictionary<string, string> dict)
            {
                VirtualItemContainer vc = new VirtualItemContainer();
                                
                // An absent key leaves the field at 0 and is not an error; only a present,
                // unparsable value sets the flag.
                if (dict.ContainsKey("gold") && !int.TryParse(dict["gold"], out vc.goldAmount))
                    vc.encounteredErrorWhileParsing = true;
                                
                if (dict.ContainsKey("cash") && !int.TryParse(dict["cash"], out vc.cashAmount))
                    vc.encounteredErrorWhileParsing = true;
                
                
                if (dict.ContainsKey("rockets") && !int.TryParse(dict["rockets"], out vc.rockets))
                    vc.encounteredErrorWhileParsing = true;
                
                if (dict.ContainsKey("premium") && !int.TryParse(dict["premium"], out vc.premiumWeeks))
                    vc.encounteredErrorWhileParsing = true;

                if (dict.ContainsKey("xp") && !int.TryParse(dict["xp"], out vc.xpAmount))
                    vc.encounteredErrorWhileParsing = true;

                // Item ids are read from the keys item1, item2 and so on, and the scan stops at
                // the first missing number; for example, item1 and item3 without item2 yield only
                // item1.
                int itemCount = 1;
                string itemKey = "item" + itemCount;

                while (dict.ContainsKey(itemKey))
                {
                    vc.virtualItemIds.Add(dict[itemKey]);
                    itemKey = "item" + ++itemCount;
                }

                return vc;
            }

            public void GiveItems(string reason, System.Action onComplete = null)
            {                
                Wallet wallet = MonoSingleton<Wallet>.instance;
                
                if (virtualItemIds != null)
                {
                    var vil = MonoSingleton<VirtualItemList>.instance;
                    
                    foreach (string id in virtualItemIds)
                    {
                        // Ids that the item list doesn't know are skipped.
                        VirtualItem item = vil.GetItem(id);
                        if (item != null)
                            item.Take(reason, false);
                    }
                }

                // Passes 7 times the number of weeks, for example 14 for 2 weeks.
                if(premiumWeeks > 0)
                    wallet.GiveSubscription("premium", 7 * premiumWeeks);

                // Money takes cash first, then gold; the reward sound plays only when
                // GiveCurrencies returns true.
                if( wallet.GiveCurrencies(reason, new Money(cashAmount, goldAmount)) )
                    GameSoundManager.instance.PlayMenuCashRewardComplete();

                // Give Items
                wallet.GiveItem(reason, "rocket", rockets);

                // Save all purchases to privateprofile, do this after any changes to wallet
                wallet.Save();

                // onComplete is handed to the top bar animation when a top bar exists, and is
                // otherwise called directly here.
                if (xpAmount > 0)
                {
                    var pp = PublicProfile.GetMe();
                    Progression.ProgressionResult result = pp.progression.AddExperience(xpAmount, true);
                    pp.Save();

                    if (TopBar.hasInstance)
                    {
                        var bar = TopBar.instance.topBarProgression;
                        bar.AnimateProgression(result, onComplete);
                    }
                    else if (onComplete != null)
                        onComplete();
                }
                else if (onComplete != null)
                    onComplete();
            }
        }
    }
}
