/*
 * Represents the reward that unlocks a bike's pro version. Its id is pro_ followed by the bike's
 * id, it is gated by a single menu item requirement, and its display name is a translated text
 * built from the bike's name. Purchasing defers to the base purchase and tracks gold purchases.
 * Taking it first grants the bike itself if the wallet doesn't own it.
 */
namespace VirtualItems
{
    public class VirtualProBikeItem : VirtualItem
    {
        public VirtualBikeItem bikeItem;

        public VirtualProBikeItem(VirtualBikeItem bikeItem, string menuItemRequirement) : base(null)
        {
            id = "pro_" + bikeItem.id;
            this.bikeItem = bikeItem;
            menuItemRequirements = new string[] { menuItemRequirement };
        }

        public override string displayName => Language.GetTranslatedText("MENU_MAIN_BOSSCARD_PROBIKEREWARD", bikeItem.displayName);

        public override string rewardedVideoPlacement => "pro_bike";

        public override bool Purchase(bool saveNow)
        {
            if (base.Purchase(saveNow))
            {
                // Only gold-priced purchases are tracked; cash-only purchases are not.
                if(price.goldAmount > 0)
                    AdjustSDK.buyGoldBike.Track();

                return true;
            }

            return false;
        }

        public override void Take(string reason, bool saveNow)
		{
            if (!Wallet.instance.OwnsItem(bikeItem.id))
            {
                MonoSingleton<Analytics>.instance.SendObtainedBetterBike(bikeItem.id);
                bikeItem.Take(reason, false);
            }
			
			base.Take(reason, saveNow);
		}
    }
}
