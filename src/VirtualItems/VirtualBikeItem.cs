/*
 * Models a bike in the bike shop: its price, unlock rules, three upgradeable stats, its skins, and
 * optional premium and pro variants, all built on VirtualItem's purchase and unlock logic. The
 * constructor derives the bike number from the id and creates one upgrade item per stat, and the
 * stats dictionary indexes those items for the totals and checks over all stats. Buying or being
 * given the bike also grants its default skin, so defaultCustomizable must be set before Purchase
 * or Take runs. Skins are registered with AddCustomizable, ordered by SortCustomizables, and then
 * shown or blacked out by UpdateCustomizablesBlackedOutState, which reads them in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VirtualItems {
  public class VirtualBikeItem : VirtualItem {

    public VirtualBikeItem() : base() { }

    public VirtualBikeItem(string id, string displayNameKey, long goldPrice, int cashPrice,
                           string[] menuItemRequirements = null, string[] ownedItemRequirements = null,
                           long? levelRequirement = null)
      : base(menuItemRequirements, ownedItemRequirements, levelRequirement) {
      this.id = id;
      // Throws if the id contains no digit, or has a non-digit after its first digit; see
      // BikeIdToNumber.
      number = BikeIdToNumber(id);
      this.displayNameKey = displayNameKey;
      // Money takes the cash amount first, then gold. The value is stored as the default price
      // only, and the price getter reflects it only after UpdateABTestPrice runs.
      this.price = new Money(cashPrice, goldPrice);

      pedal = new VirtualUpgradeItem(VirtualUpgradeItem.Stat.Speed, "pedal_upgrade", this);
      pump = new VirtualUpgradeItem(VirtualUpgradeItem.Stat.Pump, "pump_upgrade", this);
      jump = new VirtualUpgradeItem(VirtualUpgradeItem.Stat.Jump, "jump_upgrade", this);
      // At this point the dictionary holds the same three objects as pedal, pump and jump.
      // Assigning one of those properties later does not update the dictionary.
      stats = new Dictionary<VirtualUpgradeItem.Stat, VirtualUpgradeItem>() {
        { VirtualUpgradeItem.Stat.Speed, pedal },
        { VirtualUpgradeItem.Stat.Jump, jump },
        { VirtualUpgradeItem.Stat.Pump, pump }
      };
    }

    public virtual int number { get; protected set; }

    public Dictionary<VirtualUpgradeItem.Stat, VirtualUpgradeItem> stats { get; set; }
    public virtual VirtualUpgradeItem jump { get; set; }
    public virtual VirtualUpgradeItem pump { get; set; }
    public virtual VirtualUpgradeItem pedal { get; set; }
    public virtual VirtualBikeCustomizeItem defaultCustomizable { get; set; }
    public virtual VirtualPremiumBikeItem premiumBike { get; set; }

    public virtual VirtualBikeItem regularBike {
      get { return this; }
    }

    /// <summary>
    /// Compares by id, so a different instance with the same id also counts as equipped.
    /// </summary>
    public bool isEquipped {
      get {
        VirtualBikeItem currentBike = VirtualItemList.instance.currentBike;
        return currentBike != null && currentBike.id == id;
      }
    }

    public virtual VirtualBikeCustomizeItem skin {
      get {
        PublicProfile publicProfile = PublicProfile.GetMe();
        VirtualBikeCustomizeItem result = publicProfile.GetEquippedBikeSkin(this);
        return result;
      }
    }

    /// <summary>
    /// Skins that are ad rewards are ignored while no rewarded video is available. The loop returns
    /// true at the first remaining skin that can be bought.
    /// </summary>
    public bool canPurchaseCustomizable {
      get {
        var hasRewardedVideo = AdManager.instance.hasRewardedVideo;

        for (int i = 0; i < customizables.Count; i++) {
          var customizable = customizables[i];
          if (customizable.isAdVideoReward && !hasRewardedVideo) {
            continue;
          }

          if (customizable.canPurchase) {
            return true;
          }
        }
        return false;
      }
    }

    public bool hasPremiumVersion {
      get { return premiumBike != null; }
    }

    public bool hasProVersion {
      get { return proBike != null; }
    }

    public VirtualProBikeItem proBike;
    public virtual bool isProBikeUnlocked {
      get { return this.hasProVersion && this.proBike.isOwned; }
    }

    public bool isFullyUpgraded {
      get { return stats.Values.All(stat => stat.isMaxedOut); }
    }

    /// <summary>
    /// Example: pedal at 3 of 5, pump at 5 of 5 and jump at 1 of 4 give 2 + 0 + 3 = 5.
    /// </summary>
    public int unusedUpgradeSlotsCount {
      get { return stats.Values.Sum(stat => stat.maxLevel - stat.currentLevel); }
    }

    /// <summary>
    /// True only when, for all three stats, the regular level cap equals the pro level cap.
    /// </summary>
    public bool isRegularEqualToProMaxLevel {
      get {
        return jump.maxRegularLevel == jump.maxProLevel &&
        pump.maxRegularLevel == pump.maxProLevel &&
        pedal.maxRegularLevel == pedal.maxProLevel;
      }
    }

    public List<VirtualBikeCustomizeItem> customizables = new List<VirtualBikeCustomizeItem>();
    /// <summary>
    /// Uses the same filter as canPurchaseCustomizable, but returns a new list of every matching
    /// skin.
    /// </summary>
    public List<VirtualBikeCustomizeItem> purchasableCustomizables {
      get {
        var hasRewardedVideo = AdManager.instance.hasRewardedVideo;
        return customizables.FindAll(x => (!x.isAdVideoReward || hasRewardedVideo) && x.canPurchase);
      }
    }

    public override string rewardedVideoPlacement {
      get { return "bike"; }
    }

    //
    // Methods
    //

    // Returns true if the purchase was successful.
    public override bool Purchase(bool saveNow) {
      // The base purchase is told not to save. saveNow is passed on only to the default skin
      // grant, which runs only when that skin is not yet owned.
      if (base.Purchase(false)) {
        if (LocalNotificationManager.hasInstance) {
          LocalNotificationManager.instance.OnBikePurchased();
        }

        TakeDefaultCustomizable(saveNow);
        Analytics.instance.SendObtainedBetterBike(id);
        return true;
      }
      return false;
    }

    public override void Take(string reason, bool saveNow) {
      // The base call gives the bike only if it can be taken, but the default skin grant and the
      // unseen "_new_bike" flag are applied either way.
      base.Take(reason, saveNow);
      TakeDefaultCustomizable(saveNow);
      PrivateProfile.instance.SetHasSeen(id + "_new_bike", false);
    }

    public virtual void Equip(bool forceEquip = false) {
      VirtualItemList itemManager = VirtualItemList.instance;
      // The reference check skips a redundant assignment; forceEquip reassigns the current bike
      // anyway.
      if (itemManager.currentBike != this || forceEquip) {
        itemManager.currentBike = this;
      }
    }

    public virtual void TakeDefaultCustomizable(bool saveNow) {
      // defaultCustomizable must be set, or this dereference throws.
      if (!defaultCustomizable.isOwned) {
        defaultCustomizable.Take("Comes with " + this.id, saveNow);
      }
    }

    /// <summary>
    /// Given the bike blackedOut status, update the customizable's status.
    /// </summary>
    public void UpdateCustomizablesBlackedOutState() {
      UpdateUnlockedState();
      // This Boolean was added because some bikes have bugged regular and premium versions,
      // and players have purchased them and lost access to the bikes.
      bool hasAccessToAnotherVersionOfThisBike = false;
      // When neither this bike nor its premium variant is owned or purchasable, every skin ends up
      // blacked out.
      if (!this.isOwned && !this.canPurchase) {
        if (premiumBike == null) {
          hasAccessToAnotherVersionOfThisBike = true;
        } else if (!premiumBike.isOwned && !premiumBike.canPurchase) {
          hasAccessToAnotherVersionOfThisBike = true;
        }
      }

      long? previousLevelRequirement = null;

      // Example: a player at level 4 has locked skins needing levels 5, 5 and 8. The first level-5
      // skin sets previousLevelRequirement to 5 and stays visible, the second matches and stays
      // visible, and the level-8 skin is blacked out unless a default-skin rule applies. This
      // relies on the list being sorted by level.
      foreach (VirtualBikeCustomizeItem item in customizables) {
        item.UpdateUnlockedState();

        if (hasAccessToAnotherVersionOfThisBike) {
          item.isBlackedOut = true;
        } else if (item.isUnlocked) {
          item.isBlackedOut = false;
        } else if (previousLevelRequirement == null) {
          previousLevelRequirement = item.levelRequirement;
          item.isBlackedOut = false;
        } else if (item.levelRequirement == previousLevelRequirement) { // Unlocked on the same level.
          item.isBlackedOut = false;
        } else if (item == defaultCustomizable) {
          item.isBlackedOut = false;
        } else if (premiumBike != null && !isOwned && premiumBike.canPurchase && item == premiumBike.defaultCustomizable) {
          item.isBlackedOut = false;
        } else {
          item.isBlackedOut = true;
        }
      }
    }

    public void AddCustomizable(VirtualBikeCustomizeItem virtualCustomizableItem) {
      customizables.Add(virtualCustomizableItem);
    }

    public void SortCustomizables() {
      if (customizables.Count > 0) {
        customizables.Sort((a, b) => {
          var ax = a.levelRequirement.HasValue ? a.levelRequirement.Value : 0;
          var bx = b.levelRequirement.HasValue ? b.levelRequirement.Value : 0;
          var aGold = a.price.goldAmount > 0;
          var bGold = b.price.goldAmount > 0;
          // The order is by level requirement, with a missing requirement treated as 0; at equal
          // level, gold-priced skins go after cash-priced ones.
          if (ax == bx && aGold == bGold) return 0;
          // Example: a at level 5 priced in gold and b at level 5 priced in cash gives 1, so a
          // sorts after b.
          return ((ax > bx) || ((ax == bx) && (aGold || !bGold))) ? 1 : -1;
        });
      }
    }

    /// <summary>
    /// Updates the current stat levels. This should be used when stats are possibly updated outside of this bike object.
    /// </summary>
    public virtual void UpdateCurrentStatLevels() {
      pedal.UpdateCurrentLevel();
      pump.UpdateCurrentLevel();
      jump.UpdateCurrentLevel();
    }

    public static int BikeIdToNumber(string id) {
      // Takes everything from the first digit to the end and parses it, so "bike12" gives 12. An
      // id with no digit makes Substring throw, and a non-digit after the first digit makes
      // int.Parse throw.
      string number = id.Substring(id.IndexOfAny("0123456789".ToCharArray()));
      return int.Parse(number);
    }

    public void AddPremiumVersion(int goldPrice, VirtualBikeCustomizeItem complementarySkin) {
      // The premium variant gets the same owned-item requirements as this bike, and the skin
      // passed in becomes its default skin.
      premiumBike = new VirtualPremiumBikeItem(this, goldPrice, ownedItemRequirements: ownedItemRequirements);
      premiumBike.defaultCustomizable = complementarySkin;
    }

    public VirtualProBikeItem AddProVersion(string menuItemRequirement) {
      // Stored so that hasProVersion and isProBikeUnlocked see it, and also returned to the
      // caller.
      proBike = new VirtualProBikeItem(this, menuItemRequirement);
      return proBike;
    }

    private void MatchProStats(VirtualUpgradeItem stat, VirtualUpgradeItem proStat) {
      Wallet wallet = Wallet.instance;
      proStat.UpdateCurrentLevel();
      // Only raises the pro stat and never lowers it. Example: regular at 4 and pro at 1 gives 3
      // levels through the wallet.
      if (proStat.currentLevel < stat.currentLevel) {
        int levelDifference = stat.currentLevel - proStat.currentLevel;
        wallet.GiveItem("Transferring bike stats to pro bike", proStat.id, levelDifference);
        proStat.UpdateCurrentLevel();
      }
    }
  }
}
