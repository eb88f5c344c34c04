/*
 * Base class for every item that can be bought or granted. It holds the id, price and unlock
 * requirements, and works out lock state and ownership from the wallet, player profile and game
 * progress. UpdateUnlockedState sets isUnlocked and rebuilds the unlockCriteria list, and
 * canPurchase calls it on every read. Purchase spends currency through the wallet, while
 * rewarded-video purchases and Take hand the item over directly. Items compare equal by id alone.
 */
using System.Collections.Generic;

namespace VirtualItems {

  public abstract class VirtualItem {

    /// <summary>
    /// One line of unlock progress: localized text and whether that requirement is met.
    /// </summary>
    public class UnlockCriteria {
      public string text;
      public bool isCompleted;
    }

    public string id;
    public string displayNameKey;

    public string[] menuItemRequirements;
    public string[] ownedItemRequirements;
    public long? levelRequirement;

    public bool isHiddenGiftItem;
    public bool isAdVideoReward;

    /// <summary>
    /// defaultPrice holds what derived constructors set through price; m_price holds what price
    /// returns and is filled only by UpdateABTestPrice.
    /// </summary>
    private Money defaultPrice;
    private Money m_price;

    public abstract string rewardedVideoPlacement { get; }

    public VirtualItem(string[] menuItemRequirements = null, string[] ownedItemRequirements = null, long? levelRequirement = null) {
      this.menuItemRequirements = menuItemRequirements;
      this.ownedItemRequirements = ownedItemRequirements;
      this.levelRequirement = levelRequirement;
    }

    /// <summary>
    /// Reads return m_price, so a value set here is not visible until UpdateABTestPrice has run;
    /// before that, the getter returns Money's default value.
    /// </summary>
    public virtual Money price {
      get { return m_price; }
      protected set {
        defaultPrice = value;
      }
    }

    public virtual void UpdateABTestPrice() {
      // Passes the id and defaultPrice to the A/B test lookup and stores the result as the price
      // that reads return.
      m_price = GameABTests.GetVirtualCurrencyResource(this.id, defaultPrice);
    }

    // Returns true if current profile has reached any pre-requisites needed to access this. (Might include earlier levels or previous item purchases.)
    public virtual bool isUnlocked { get; protected set; }

    // Returns true if the current profile has unlocked this item and doesn't own it yet.
    public virtual bool canPurchase {
      get {
        // Refreshes the unlock state first, so each read also rebuilds unlockCriteria.
        UpdateUnlockedState();
        return this.isUnlocked && !this.isOwned;
      }
    }

    // Returns true if the current profile doesn't have this item yet.
    public virtual bool canTake {
      get { return !this.isOwned; }
    }

    public virtual bool isOwned {
      get {
        return Wallet.instance.OwnsItem(this.id);
      }
    }

    public List<UnlockCriteria> unlockCriteria { get; protected set; }

    public UnlockCriteria nextUnlockCriterion {
      get {
        // Returns the first unmet criterion, or null when all are met. unlockCriteria is null
        // until UpdateUnlockedState has run, so read this only after that.
        return unlockCriteria.Find((UnlockCriteria c) => { return !c.isCompleted; });
      }
    }

    //
    // Methods
    //
    public virtual string displayName {
      get { return Language.GetTranslatedText(this.displayNameKey); }
    }

    public string turboLabelPriceTag {
      get {
        // Ad-reward items show a video sprite tag instead of a price.
        return isAdVideoReward ? "<sprite name=video>" : price.turboLabelString;
      }
    }

    // Returns true if the purchase was successful.
    public virtual bool Purchase(bool saveNow) {
      if (isAdVideoReward) {
        UnityEngine.Debug.LogWarning("Purchasing an item marked as an Ad Video Reward is not permitted.");
        return false;
      }

      Wallet wallet = Wallet.instance;

      // The price is read once, so the wallet and both analytics calls see the same value.
      Money price = this.price;

      if (this.canPurchase) {
        if (wallet.BuyItems(price, saveNow, this.id)) {
          GameSoundManager.instance.PlayMenuBuy();
          if (TopBar.hasInstance) {
            TopBar.instance.RefreshMoney(true);
          }
          Analytics.instance.SendPurchase(this, price);
          Analytics.instance.TrackVirtualPurchaseSwrve(this, price);
          return true;
        }
      }
      return false;
    }

    public virtual void PurchaseWithRewardedVideo(System.Action onPurchaseSuccessful = null,
                                                  System.Action onNoAvailableAds = null,
                                                  System.Action onPurchaseFailed = null) {
      AdManager ads = AdManager.instance;
      if (ads.hasRewardedVideo) {
        // On success the item is given directly without spending currency. The success callback
        // then runs before the ad event is logged.
        ads.ShowRewardedVideo(rewardedVideoPlacement, (bool success) => {
          if (success) {
            Wallet wallet = Wallet.instance;
            wallet.GiveItem("Watched rewarded video", this.id, 1);
            if (onPurchaseSuccessful != null) {
              onPurchaseSuccessful();
            }
            Analytics.instance.SendAdEvent("rewarded", "location", this.id);
          } else {
            Alert.Show(Language.GetTranslatedText("ALERT_WATCH_ENTIRE_VIDEO"), Alert.Type.YesNo, (popup, action) => {
              if (action == "Yes") {
                // Choosing Yes starts over and checks ad availability again; any other answer
                // calls onPurchaseFailed.
                PurchaseWithRewardedVideo(onPurchaseSuccessful, onNoAvailableAds, onPurchaseFailed);
              } else if (onPurchaseFailed != null) {
                onPurchaseFailed();
              }
            });
          }
        });
      } else {
        Alert.Show(Language.GetTranslatedText("ALERT_NO_AVAILABLE_ADS"), Alert.Type.Ok, null);
        if (onNoAvailableAds != null) {
          onNoAvailableAds();
        }
      }
    }

    public virtual void Take(string reason, bool saveNow) {
      Wallet wallet = Wallet.instance;
      if (this.canTake) {
        wallet.GiveItems(reason, saveNow, this.id);
      }
    }

    public virtual void UpdateUnlockedState() {
      // Checks run in this order and the first match decides: owned or debug unlock, hidden gift,
      // level, completed menu items, owned items. Each exit rebuilds unlockCriteria.
      if (this.isOwned || DebugSettings.instance.unlockAllVirtualItems) {
        this.isUnlocked = true;
        UpdateUnlockCriteria();
        return;
      }
      // A hidden gift item stays locked unless already owned, whatever else is met.
      if (isHiddenGiftItem) {
        this.isUnlocked = false;
        UpdateUnlockCriteria();
        return;
      }
      if (levelRequirement != null && PublicProfile.GetMe().level < levelRequirement.Value) {
        this.isUnlocked = false;
        UpdateUnlockCriteria();
        return;
      }
      if (menuItemRequirements != null && menuItemRequirements.Length > 0) {
        foreach (string requirement in menuItemRequirements) {
          if (!GameProgress.instance.IsItemCompleted(requirement)) {
            this.isUnlocked = false;
            UpdateUnlockCriteria();
            return;
          }
        }
      }
      if (ownedItemRequirements != null && ownedItemRequirements.Length > 0) {
        foreach (string requirement in ownedItemRequirements) {
          if (!Wallet.instance.OwnsItem(requirement)) {
            this.isUnlocked = false;
            UpdateUnlockCriteria();
            return;
          }
        }
      }

      this.isUnlocked = true;
      UpdateUnlockCriteria();
      return;
    }

    protected void UpdateUnlockCriteria() {
      // Rebuilt from scratch on each call. It lists menu items first, then owned items, then
      // level, which differs from the order the checks run in.
      this.unlockCriteria = new List<VirtualItem.UnlockCriteria>();
      if (menuItemRequirements != null && menuItemRequirements.Length > 0) {
        foreach (string requirement in menuItemRequirements) {
          MainMenuItem item = MainMenuItemList.instance.GetItem(requirement);
          // A menu requirement not found in the menu list adds no criterion, though
          // UpdateUnlockedState still checks it.
          if (item != null) {
            if (item is BossItem) {
              unlockCriteria.Add(new UnlockCriteria() {
                text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_COMPLETE_BOSS", item.title),
                isCompleted = GameProgress.instance.IsItemCompleted(requirement)
              });
            } else {
              unlockCriteria.Add(new UnlockCriteria() {
                text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_COMPLETE_ITEM", item.title),
                isCompleted = GameProgress.instance.IsItemCompleted(requirement)
              });
            }
          }
        }
      }
      if (ownedItemRequirements != null && ownedItemRequirements.Length > 0) {
        foreach (string requirement in ownedItemRequirements) {
          // Each owned-item requirement has to name an item in VirtualItemList, because its
          // displayName is read directly.
          VirtualItem item = VirtualItemList.instance.GetItem(requirement);
          unlockCriteria.Add(new UnlockCriteria() {
            text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_PURCHASE_ITEM", item.displayName),
            isCompleted = Wallet.instance.OwnsItem(requirement)
          });
        }
      }
      // A level requirement of 1 or less adds no criterion, though UpdateUnlockedState still
      // checks it.
      if (levelRequirement != null && levelRequirement.Value > 1) {
        unlockCriteria.Add(new UnlockCriteria() {
          text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_REACH_LEVEL", levelRequirement.Value),
          isCompleted = PublicProfile.GetMe().level >= levelRequirement.Value
        });
      }
    }

    public override bool Equals(object obj) {
      if (obj == null) { return false; }

      VirtualItem other = obj as VirtualItem;

      if (other == null) { return false; }
      // Two items with the same id are equal whatever their type, which matches GetHashCode. id
      // must not be null here.
      return id.Equals(other.id);
    }

    public override int GetHashCode() {
      return id.GetHashCode();
    }
  }
}
