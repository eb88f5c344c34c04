/*
 * Models the premium variant of a bike. It wraps a regular bike, takes that bike's id with a
 * premium_ prefix and its number, and carries maxed-out copies of the regular bike's jump, pump
 * and pedal upgrades. Its price is the gold price given at construction. Once the regular bike is
 * owned with its pro version unlocked, the price switches to a fully-upgraded price that A/B tests
 * can override. Buying or taking the premium bike also grants the regular bike when the wallet
 * lacks it and grants the default skin, and equipping it equips the regular bike instead.
 */
using UnityEngine;
using System.Xml.Serialization;

namespace VirtualItems
{
    public class VirtualPremiumBikeItem : VirtualBikeItem
    {
        VirtualBikeItem m_regularBike;

        /// <summary>
        /// Fallback for the fully-upgraded price (150 gold, no cash) when no A/B test value exists;
        /// m_fullyUpgradedPrice holds the same value until UpdateABTestPrice runs.
        /// </summary>
        Money fullyUpgradedDefaultPrice = new Money(0, 150);
        Money m_fullyUpgradedPrice = new Money(0, 150);

        public VirtualPremiumBikeItem(VirtualBikeItem bike, long goldPrice, string[] menuItemRequirements = null, string[] ownedItemRequirements = null, long? levelRequirement = null)
        {
            m_regularBike = bike;

            id = "premium_" + bike.id;
            price = new Money(0, goldPrice);

            this.menuItemRequirements = menuItemRequirements;
            this.ownedItemRequirements = ownedItemRequirements;
            this.levelRequirement = levelRequirement;

            number = bike.number;

            // Must run after m_regularBike is set, because it reads the regular bike's upgrades;
            // the copies capture the max levels as they are at call time.
            RefreshBikeStats();
        }

        public override VirtualBikeCustomizeItem skin { get { return defaultCustomizable; } }

        /// <summary>
        /// The setter ignores assignments, so the item always reports itself as its own premium
        /// version.
        /// </summary>
        public override VirtualPremiumBikeItem premiumBike { get { return this; } set { } }
        public override VirtualBikeItem regularBike { get { return m_regularBike; } }

        public override Money price
        {
            get {
                // Example: with a gold price of 300 set at construction, the item costs 300 gold
                // until the regular bike is owned with pro unlocked, and from then on it costs
                // m_fullyUpgradedPrice (150 gold by default).
                if (regularBike.isProBikeUnlocked && regularBike.isOwned)
                    return m_fullyUpgradedPrice;
                return base.price;
            }
            protected set { base.price = value; }
        }

        public override void UpdateABTestPrice()
        {
            base.UpdateABTestPrice();

            m_fullyUpgradedPrice = GameABTests.GetVirtualCurrencyResource("fully_upgraded_bike", fullyUpgradedDefaultPrice);
        }

        public void RefreshBikeStats ()
        {
            jump = regularBike.jump.CreateMaxedOutCopy();
            pump = regularBike.pump.CreateMaxedOutCopy();
            pedal = regularBike.pedal.CreateMaxedOutCopy();
        }

		public override bool Purchase(bool saveNow)
		{
            Wallet wallet = Wallet.instance;
            // Reading the price once matters because it depends on the regular bike's state, which
            // regularBike.Take below can change; the analytics calls then report the amount
            // actually charged.
            Money givenPrice = price; // copy out from property

			// The charge is made without saving, so it, the regular bike and the skin are written
			// together by the single Save below when saveNow is set.
			if (canPurchase && wallet.BuyItems(givenPrice, false, id))
			{
                if (!wallet.OwnsItem(regularBike.id) )
                {
                    MonoSingleton<Analytics>.instance.SendObtainedBetterBike(regularBike.id);
                    regularBike.Take("purchased " + id, false);
                }
					

                TakeDefaultCustomizable(false);
				
				PrivateProfile.instance.SetHasSeen(id, false);

                if( saveNow == true )
                    wallet.Save();

				// This equips the default skin, because skin always returns defaultCustomizable.
				skin.Equip();

				GameSoundManager.instance.PlayMenuBuy();
				
				if (TopBar.hasInstance)
				{
					TopBar.instance.RefreshMoney(true);
				}
				
				GameAchievements.UpdateBikeUpgrades();			
				GameAchievements.UpdatePurchasedBikeSkins();
								
				TurboVariables.instance.SaveIfDirty();

                MonoSingleton<Analytics>.instance.SendPurchase(this, givenPrice);
                MonoSingleton<Analytics>.instance.TrackVirtualPurchaseSwrve(this, givenPrice);
                
				return true;
			}

			return false;
		}

        public override void Equip(bool forceEquip = false)
        {
            // Delegates to the regular bike; the premium item is not equipped as a separate bike.
            regularBike.Equip(forceEquip);
        }

        public override void UpdateCurrentStatLevels()
        {
            // Premium bike can not update stats.
        }

		public override void Take(string reason, bool saveNow)
		{
            if (!Wallet.instance.OwnsItem(regularBike.id))
            {
                MonoSingleton<Analytics>.instance.SendObtainedBetterBike(regularBike.id);
                regularBike.Take(reason, false);
            }
			
			// The regular bike is granted first without saving, so the base take, which receives
			// the caller's saveNow, comes last.
			base.Take(reason, saveNow);

			PrivateProfile.instance.SetHasSeen(id, false);
				
		}

        public override void TakeDefaultCustomizable(bool saveNow)
        {
            if (!defaultCustomizable.isOwned)
                defaultCustomizable.Take("Comes with " + id, saveNow);
        }



    }
}
