/*
 * Models one stat upgrade track (speed, pump or jump) of a bike, whose bought levels are the
 * wallet's count of its id. Init sets the base level, and each AddPossibleUpgrade or
 * AddPossibleProUpgrade call adds one level and records that level's price, so the builder calls
 * follow Init in level order. The reachable maximum switches from the regular maximum to the pro
 * maximum once the bike's pro version is unlocked. An owned premium bike makes the current level
 * read as maxed. UpdateABTestPrice prices the next level, preferring A/B test values, and a
 * purchase charges that price, recomputes the level and refreshes the bike and achievements.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;

namespace VirtualItems
{
    public class VirtualUpgradeItem : VirtualItem
    {
		public enum Stat
        {
            Speed = 0,
            Pump,
            Jump
        }

        /// <summary>
        /// currentLevel is clamped to this even when maxLevel is higher.
        /// </summary>
        public const int globalMaxLevel = 40; // The most amount of upgrade just possible.
        public Stat stat;
        public int baseLevel { get; private set; } // Starting level
        public int maxProLevel { get; private set; } // The most amount of upgrade possible with pro version
        public int editorLevel { get; set; } // Used by the editor for bikes skins etc.

        /// <summary>
        /// Price tables keyed by the level the price buys: cash and gold for levels added by
        /// AddPossibleUpgrade, and proPrices for levels added by AddPossibleProUpgrade, keyed by
        /// the pro level.
        /// </summary>
        Dictionary<int, int> cashPrices = new Dictionary<int, int>();
        Dictionary<int, int> goldPrices = new Dictionary<int, int>();
        Dictionary<int, int> proPrices = new Dictionary<int, int>();

        public Money totalCost
        {
            get
            {
                int cashAmount = 0;
                int goldAmount = 0;

                // Sum lists
                for (int i = baseLevel; i <= maxLevel; i++)
                {
                    if (cashPrices.ContainsKey(i))
                        cashAmount += cashPrices[i];
                    if (goldPrices.ContainsKey(i))
                        goldAmount += goldPrices[i];
                }

                return new Money(cashAmount, goldAmount);
            }
        }

        int m_currentLevel;
        public int currentLevel
        {
            get
            {
                // Owning the premium bike forces the maximum, whatever the wallet count.
                if (bike.hasPremiumVersion && bike.premiumBike.isOwned)
                    return maxLevel;
                else
                    return Mathf.Clamp(m_currentLevel, baseLevel, Math.Min(maxLevel, globalMaxLevel));
            }
            private set { m_currentLevel = value; }
        }

        int m_maxLevel;
        public int maxLevel
        { 
            get
            {
                // Until AddPossibleUpgrade is called, both maxima equal baseLevel.
                if (bike.isProBikeUnlocked)
                    return maxProLevel;
                else
                    return m_maxLevel;
            } 
        }

        public int maxRegularLevel
        {
            get { return m_maxLevel; }
        }

        public bool isMaxedOut { get { return currentLevel >= maxLevel; } }

        public override bool canPurchase { get { return currentLevel < maxLevel && isUnlocked; } }

        public override bool canTake { get { return currentLevel < maxLevel; } }


        public override bool isUnlocked { get { return bike != null && bike.isOwned; } }

        VirtualBikeItem bike;

        public VirtualUpgradeItem(Stat stat, string id, VirtualBikeItem bike)
            : base(null)
        {
            this.bike = bike;
            this.id = bike.id + "_" + id;
            this.stat = stat;
        }

        Money m_price;
        public override Money price { get { return m_price; } }

        public override string rewardedVideoPlacement => "upgrade";

        public override void UpdateABTestPrice()
        {
            int price = 0;
            // The price asked is for the next level, one above the current one.
            int testLevel = currentLevel + 1;

            if (bike.isProBikeUnlocked)
            {
                // The A/B key is the id plus the level, prefixed with pro_ when the pro version is
                // unlocked; for example, level 4 looks up pro_<id>_4.
                if (GameABTests.TryGetVirtualCurrencyResource("pro_" + id + "_" + testLevel, out m_price))
                    return;

                if( proPrices.TryGetValue( testLevel, out price ))
                {
                    m_price = new Money(price, 0);
                    return;
                }
            }
            else
            {
                if (GameABTests.TryGetVirtualCurrencyResource(id + "_" + testLevel, out m_price))
                    return;
            }

            // The regular tables are the fallback in both modes, cash first and then gold; a level
            // with no entry, such as one past the maximum, gets a zero price.
            if (cashPrices.TryGetValue(testLevel, out price))
            {
                m_price = new Money(price, 0);
                return;
            }

            if (goldPrices.TryGetValue(testLevel, out price))
            {
                m_price = new Money(0, price);
                return;
            }

            m_price = new Money(0, 0);
        }

        public VirtualUpgradeItem CreateMaxedOutCopy()
        {
            // The copy starts at maxLevel with its regular maximum fixed there, and it shares the
            // same price dictionaries rather than copying them; it still reads through the same
            // bike, so the getters' pro and premium checks still apply.
            return new VirtualUpgradeItem(stat, id, bike)
                { baseLevel = this.baseLevel,
                    currentLevel = maxLevel,
                    m_maxLevel = maxLevel,
                    maxProLevel = maxProLevel,
                    editorLevel = editorLevel,
                    cashPrices = cashPrices,
                    goldPrices = goldPrices,
                    proPrices = proPrices
                };
        }	

        public bool IsPremiumUpgrade( int level )
        {
            // A level counts as premium when it has a gold price and the pro version is not
            // unlocked.
            return goldPrices.ContainsKey(level) && ! bike.isProBikeUnlocked;
        }

		public override bool Purchase(bool saveNow)
		{
            Wallet wallet = Wallet.instance;

            if ( canPurchase ) {
                Money givenPrice = price; // copy out from property

				// The saveNow flag goes straight to the wallet, because nothing else is granted
				// after the charge.
				if( wallet.BuyItems(givenPrice, saveNow, id ) )
				{
				    GameSoundManager.instance.PlayMenuBuy();

					if (TopBar.hasInstance)
					{
						TopBar.instance.RefreshMoney(true);
					}

                    // Must follow the charge, because the new level comes from the wallet count
                    // and the next price is recomputed from that level.
                    UpdateCurrentLevel();
					VirtualItemList.instance.BikeChanged(bike); // Refresh player's bike skin

                    GameAchievements.UpdateBikeUpgrades();

                    if(givenPrice.goldAmount > 0)
                        AdjustSDK.buyGoldBikeUpgrade.Track();

                    MonoSingleton<Analytics>.instance.SendPurchase( this, givenPrice );
                    MonoSingleton<Analytics>.instance.TrackVirtualPurchaseSwrve(this, givenPrice);
                    MonoSingleton<Analytics>.instance.TrackSwrveEvent("purchases.upgrade_bike");
                    
                    return true;
				}
			}
            return false;

		}

        public VirtualUpgradeItem Init( int baseLevel )
        {
            this.baseLevel = baseLevel;
            m_maxLevel = baseLevel;
            maxProLevel = baseLevel;
            return this;
        }

        public VirtualUpgradeItem AddPossibleUpgrade(int goldPrice, int cashPrice)
        {
	        bool hasCashPrice = cashPrice > 0;

	        m_maxLevel++; // Max level is always one bigger than the number of possible upgrades returned from the backend. But m_maxLevel is set to the return values, so we need this line

	        if (hasCashPrice) // Cash versions of upgrades are for pro bike version upgrades
	        {
		        maxProLevel++; // Increment the pro level as well
		
		        // Keyed by the new regular level, whether or not the pro bike is
		        // already unlocked.
		        cashPrices.Add(m_maxLevel, cashPrice);
	        }
	        else
	        {
		        // A gold level raises only the regular maximum, so the pro maximum can lag behind;
		        // for example, Init(1) followed by a gold upgrade and then a cash upgrade gives a
		        // regular maximum of 3 and a pro maximum of 2.
		        goldPrices.Add(m_maxLevel, goldPrice);
	        }		
	
            return this;
        }

        public VirtualUpgradeItem AddPossibleProUpgrade(int cashPrice)
        {
            maxProLevel++; // Increment the pro level only, with just the cash price
            proPrices.Add(maxProLevel, cashPrice);

            return this;
        }

        public void DebugValidateUpgradeLevels()
        {
        }

        public void UpdateCurrentLevel()
        {
            // Each wallet unit of this id is one bought level; for example, base 2 with 3 units
            // gives 5 before the getter's clamp.
            currentLevel = baseLevel + Wallet.instance.GetItemAmount(id);
            UpdateABTestPrice();
        }
    }
}
