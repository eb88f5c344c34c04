/*
 * A bike skin that can be bought for cash and gold. It stays locked until its bike is owned. Equip
 * saves the profile only when EquipBikeSkin returns true.
 */
namespace VirtualItems
{
	public class VirtualBikeCustomizeItem : VirtualItem
	{
		public VirtualBikeCustomizeItem(string id, VirtualBikeItem bike, long goldPrice, long cashPrice, string[] menuItemRequirements = null, string[] ownedItemRequirements = null, long? levelRequirement = null)
			: base(menuItemRequirements, ownedItemRequirements, levelRequirement)
		{
			this.id = id;
			this.price = new Money(cashPrice, goldPrice);
			this.bike = bike;
		}

		public VirtualBikeItem bike { get; private set; }

		public bool isEquipped
		{
			get
			{
				return PublicProfile.GetMe().IsBikeSkinEquipped(bike, this);
			}
		}

		public bool isBlackedOut = false;

		// Advertisement settings
		public override string rewardedVideoPlacement => "bike_skin";

		public void Equip ()
		{
			var profile = PublicProfile.GetMe();
			// A false result means nothing changed, so no save is made.
			if (profile.EquipBikeSkin(this.bike, this))
			{
				profile.Save(true);
			}
		}

		public override void UpdateUnlockedState()
		{
			// Without the bike, the skin stays locked whatever the base rules say.
			if (this.bike.isOwned)
			{
				base.UpdateUnlockedState();
			}
			else
			{
				this.isUnlocked = false;
			}
		}

		public override bool Purchase(bool saveNow = true)
		{
			bool purchased = base.Purchase(saveNow);
			if (purchased)
			{
				GameAchievements.UpdatePurchasedBikeSkins();
				// The analytics event is tracked only for skins with a gold price; skins priced
				// only in cash are not tracked.
				if (this.price.goldAmount > 0)
				{
					AdjustSDK.buyGoldSkin.Track();
				}
			}
			return purchased;
		}
	}
}
