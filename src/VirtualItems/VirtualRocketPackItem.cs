/*
 * Models a pack of rockets sold for cash and gold, with the id rocket_pack_ followed by its rocket
 * count. It is always unlocked but can't be taken, and it can be bought only when both wallet
 * balances cover the price. A purchase charges the wallet, adds the pack's rockets to the stock
 * under the id rocket, saves if asked and reports analytics.
 */
using UnityEngine;
using System.Xml.Serialization;

namespace VirtualItems
{
    public class VirtualRocketPackItem : VirtualItem
    {
		public int rocketsInPackage { get; private set; }
		
        public override bool canPurchase {
            get {
                Wallet wallet = MonoSingleton<Wallet>.instance;
                return isUnlocked &&
                        wallet.GetBalance(Currency.Gold) >= price.goldAmount &&
                        wallet.GetBalance(Currency.Cash) >= price.cashAmount;
				}
        }

        public override bool isUnlocked { get { return true; } }

		
        public override bool canTake { get { return false; } }

        public override string rewardedVideoPlacement => "rocket_pack";

        public VirtualRocketPackItem(int rockets, long goldPrice, long cashPrice)
            : base(null)
        {
            rocketsInPackage = rockets;
            // Example: a 10-rocket pack gets the id rocket_pack_10, so two packs with the same
            // count share an id.
            id = "rocket_pack_" + rocketsInPackage;
            price = new Money(cashPrice, goldPrice);
        }

        public override bool Purchase(bool saveNow)
        {
            Wallet wallet = Wallet.instance;

			// The charge is made without saving so the rocket grant below is written by the same
			// save.
			if (canPurchase && wallet.BuyItems(price, false, id))
			{
				wallet.GiveItem("purchased " + id, "rocket", rocketsInPackage);
				
				if( saveNow == true )
    				wallet.Save();
				
				GameSoundManager.instance.PlayMenuBuy();

                MonoSingleton<Analytics>.instance.SendPurchase(this, price);
                MonoSingleton<Analytics>.instance.TrackVirtualPurchaseSwrve(this, price);
                
                return true;
            }

            return false;
        }
    }
}
