/*
 * Models a purchasable rider together with its list of skins and a designated default skin. Buying
 * or taking the rider also grants the default skin, and equipping it makes it the current rider in
 * the item list. The queries over the skins leave out ad-rewarded skins whenever no rewarded video
 * is available. UpdateCustomizablesBlackedOutState refreshes the unlock state of the rider and
 * every skin and decides which locked skins are greyed out. SortCustomizables orders the skins by
 * level requirement.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VirtualItems
{
    public class VirtualRiderItem : VirtualItem
    {
        public VirtualRiderCustomizeItem defaultCustomizable;
        public List<VirtualRiderCustomizeItem> customizables = new List<VirtualRiderCustomizeItem>();
        /// <summary>
        /// Compares by id, so any item instance with the same id counts as equipped.
        /// </summary>
        public bool isEquipped { get { VirtualRiderItem equippedRider = MonoSingleton<VirtualItemList>.instance.currentRider; return equippedRider != null && equippedRider.id == id; } }
        public bool canPurchaseCustomizable 
        {
	        get
	        {
                // Read once before the loop so that every skin is judged against the same ad
                // availability.
                bool hasVideo = MonoSingleton<AdManager>.instance.hasRewardedVideo;
                
		        for( int i = 0; i < customizables.Count; i++ ) 
		        {
                    VirtualRiderCustomizeItem customizable = customizables[i];

                    if (customizable.isAdVideoReward && !hasVideo)
                        continue;

			        if( customizable.canPurchase ) 
			        {
				        return true;
			        }
		        }
		
		        return false;
	        }
        }

        public List<VirtualRiderCustomizeItem> purchasableCustomizables
        {
            get {
                bool hasVideo = MonoSingleton<AdManager>.instance.hasRewardedVideo;
                // Applies the same filter as canPurchaseCustomizable but returns every match in
                // list order instead of stopping at the first.
                return customizables.FindAll((x) => { return !x.isAdVideoReward || hasVideo; }).FindAll((x) => x.canPurchase); 
            }
        }

        /// <summary>
        /// Reads the equipped skin from the local player's profile on each access; the rider itself
        /// stores no equipped skin.
        /// </summary>
        public VirtualRiderCustomizeItem skin { get {
            PublicProfile pp = PublicProfile.GetMe();
            VirtualRiderCustomizeItem eqSkin = pp.GetEquippedRiderSkin(this);
            return eqSkin;
        } }

        public bool isMale { get; private set; }

        public VirtualRiderItem(string id,
                                string displayNameKey,
                                int goldPrice,
                                int cashPrice,
                                string[] menuItemRequirements = null,
                                string[] ownedItemRequirements = null,
                                long? levelRequirement = null,
                                bool isMale = true)
            : base(menuItemRequirements, ownedItemRequirements, levelRequirement)
        {
            this.id = id;
            this.displayNameKey = displayNameKey;
            this.price = new Money(cashPrice, goldPrice);
            this.isMale = isMale;
        }

        public override string rewardedVideoPlacement => "rider";

        public override bool Purchase(bool saveNow)
        {
            // The base purchase runs without saving so the default skin is added before the single
            // Wallet.Save below; that save happens whatever saveNow is.
            if (base.Purchase(false))
            {
                TakeDefaultCustomizable(false);

                Wallet.instance.Save();

                if(price.goldAmount > 0)
                    AdjustSDK.buyGoldSkin.Track();

                return true;
            }

            return false;
        }

        public override void Take(string reason, bool saveNow)
        {
            base.Take(reason, saveNow);
            TakeDefaultCustomizable( saveNow );
        }

        public void Equip()
        {
            VirtualItemList vil = VirtualItemList.instance;
            if (vil.currentRider != this )
                vil.currentRider = this;
        }

        public void TakeDefaultCustomizable( bool saveNow )
        {
            // Skips the grant when the default skin is already owned, so repeated purchases or
            // takes don't give it twice.
            if( !defaultCustomizable.isOwned )
                defaultCustomizable.Take("Comes with " + id, saveNow);
        }

        public void UpdateCustomizablesBlackedOutState()
        {
            // The rider is refreshed first because every branch below reads its isUnlocked.
            UpdateUnlockedState();

            // Holds the level requirement of the first locked, level-gated skin met in list order,
            // and only skins that share it stay visible; it is the lowest level only if the list
            // has been sorted by SortCustomizables.
            long? lowestLevelReq = null;

            foreach (VirtualRiderCustomizeItem cust in customizables)
            {
                cust.UpdateUnlockedState();

                if (!isUnlocked)
                {
                    // rider isn't unlocked, and thus the skin can't be unlocked (duh)
                    cust.isBlackedOut = true;
                }
                else if (cust.menuItemRequirements != null && cust.menuItemRequirements.Length >= 1)
                {
                    // skin has a menu item requirement that is different from the rider's, and it's not met.
                    cust.isBlackedOut = !cust.isUnlocked;
                }
                else if (cust.isUnlocked)
                {
                    // skin is already unlocked
                    cust.isBlackedOut = false;
                }
                else if(lowestLevelReq == null)
                {
                    // Example: with locked skins needing levels 5, 5 and 8 in that order, the
                    // first sets this to 5, the second matches it, and the level-8 skin is blacked
                    // out unless it is the default skin. If the skin has no level requirement,
                    // this stays null and the next locked skin also takes this branch.
                    lowestLevelReq = cust.levelRequirement;
                    cust.isBlackedOut = false;
                }
                else if (cust.levelRequirement == lowestLevelReq)
                {
                    cust.isBlackedOut = false;
                }
                else if( defaultCustomizable == cust )
                {
                    cust.isBlackedOut = false;
                }
                else
                {
                    cust.isBlackedOut = true;
                }
            }
        }

        public void AddCustomizable(VirtualRiderCustomizeItem virtualCustomizableItem)
        {
            // Appends without checking for duplicates and doesn't keep the list ordered; call
            // SortCustomizables afterwards when order matters.
            customizables.Add(virtualCustomizableItem);
        }

        public void SortCustomizables()
        {
            if (customizables.Count > 0)
                customizables.Sort((a, b) =>
                {
                    // A missing level requirement counts as level 0.
                    long levelA = a.levelRequirement.HasValue ? a.levelRequirement.Value : 0, levelB = b.levelRequirement.HasValue ? b.levelRequirement.Value : 0;
                    bool aHasGemPrice = a.price.goldAmount > 0, bHasGemPrice = b.price.goldAmount > 0;
                    // Orders by level, then puts gem-priced skins after the rest at the same
                    // level.
                    if (levelA == levelB && aHasGemPrice == bHasGemPrice) return 0;
                    // Example: a at level 3 with a gold price against b at level 3 with cash only
                    // returns 1, so a sorts after b; a at level 2 against b at level 5 returns -1
                    // whatever the prices.
                    return levelA > levelB || ( levelA == levelB && (aHasGemPrice || !bHasGemPrice)) ? 1 : -1;
                });
        }
    }
}
