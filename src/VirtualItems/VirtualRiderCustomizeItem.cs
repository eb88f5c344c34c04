/*
 * Models a purchasable rider skin tied to one rider and priced in cash and gold. Equipping the
 * skin and checking isEquipped both go through the local player's public profile. A purchase
 * refreshes the skin-purchase achievements. The normal unlock rules apply only when the rider is
 * owned; otherwise only the rider's default skin unlocks, once the rider is unlocked, and every
 * other skin stays locked.
 */
using UnityEngine;
using System.Xml.Serialization;
using UnityEngine.Analytics;

namespace VirtualItems
{
    public class VirtualRiderCustomizeItem : VirtualItem
    {
        public VirtualRiderItem rider { get; private set; }
        public bool isEquipped { get { return PublicProfile.GetMe().IsRiderSkinEquipped(rider, this); } }

        public override string rewardedVideoPlacement => "rider_skin";

        public void Equip()
        {
            PublicProfile pp = PublicProfile.GetMe();
            if (pp.EquipRiderSkin(rider, this) )
                pp.Save();
        }

        /// <summary>
        /// UpdateUnlockedState clears this flag whenever the skin is unlocked, so a blacked-out
        /// skin is always a locked one.
        /// </summary>
        public bool isBlackedOut = false; // set by VirtualRiderItem.UpdateCustomizablesBlackedOutState()

		public override void UpdateUnlockedState()
		{
			if (rider.isOwned)
			{
				bool wasUnlocked = isUnlocked;
				base.UpdateUnlockedState();

                // The gear-unlocked notification fires only on the change from locked to unlocked
                // for a skin not yet owned, so repeated refreshes don't fire it again.
                if( isUnlocked && !wasUnlocked && !isOwned && MonoSingleton<LocalNotificationManager>.hasInstance )
                    MonoSingleton<LocalNotificationManager>.instance.OnRiderGearUnlocked();

            }
            else if (rider.isUnlocked && this == rider.defaultCustomizable)
            {
                isUnlocked = true;
            }
			else
			{
                isUnlocked = false;
			}

            if (isUnlocked)
                isBlackedOut = false;
		}


        public VirtualRiderCustomizeItem(string id, VirtualRiderItem rider, long goldPrice, long cashPrice, string[] menuItemRequirements = null, string[] ownedItemRequirements = null, long? levelRequirement = null)
            : base(menuItemRequirements, ownedItemRequirements, levelRequirement)
        {
            this.id = id;
            // Money takes cash first, then gold.
            this.price = new Money(cashPrice, goldPrice);
            this.rider = rider;
        }

		public override bool Purchase(bool saveNow = true)
		{
			bool hadEnough = base.Purchase(saveNow);

            if (hadEnough)
			{
                GameAchievements.UpdatePurchasedRiderSkins();
				TurboVariables.instance.SaveIfDirty();

                if(price.goldAmount > 0)
                    AdjustSDK.buyGoldSkin.Track();
            }
			return hadEnough;
		}
    }
}
