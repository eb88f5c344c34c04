/*
 * Models the consumable rocket, whose stock is the wallet's count for the id rocket. It is always
 * unlocked, purchasable and takeable. A purchase charges the wallet, refreshes the money display,
 * tracks gold purchases and reports analytics, and UseRocket consumes from the wallet stock.
 */
using UnityEngine;
using System.Xml.Serialization;

namespace VirtualItems
{
    public class VirtualRocketItem : VirtualItem
    {
        public VirtualRocketItem() : base(null)
        {
            id = "rocket";
        }

        public int amount { get { return Wallet.instance.GetItemAmount(id); } }

        public bool canUseRocket { get { return isUnlocked && amount > 0; } }

		public override bool canPurchase { get { return true; } }

		public override bool canTake { get { return true; } }
		
		public override bool isUnlocked { get { return true; } }

        public override string rewardedVideoPlacement => "rocket";

        public override bool Purchase(bool saveNow)
        {
            Wallet wallet = Wallet.instance;

            // The saveNow flag goes straight to the wallet, because nothing else is granted after
            // the charge.
            if (canPurchase && wallet.BuyItems(price, saveNow, id ))
            {
                GameSoundManager.instance.PlayMenuBuy();
                if (TopBar.hasInstance)
                {
                    TopBar.instance.RefreshMoney(true);
                }

                
                if(price.goldAmount > 0)
                    AdjustSDK.buyGoldRockets.Track();

                MonoSingleton<Analytics>.instance.SendPurchase( this, price );
                MonoSingleton<Analytics>.instance.TrackVirtualPurchaseSwrve(this, price);
                
                return true;
            }

            return false;
        }	

        public bool UseRocket()
        {
            // Returns false without touching the wallet when the item is locked or no rockets are
            // left.
            if (!canUseRocket)
                return false;
            
            return Wallet.instance.ConsumeItem(id);
        }
    }
}
