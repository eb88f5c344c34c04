/*
 * Sells a fixed amount of cash for gold. The id is built from the cash amount, the pack always
 * counts as unlocked and cannot be given for free, and each purchase swaps gold for cash in a
 * single wallet call.
 */
namespace VirtualItems {
  public class VirtualCashPackItem : VirtualItem {

    public long cashInPackage { get; private set; }

    public VirtualCashPackItem(long cashInPackage, long goldPrice) {
      id = "cash_pack_" + cashInPackage;
      this.cashInPackage = cashInPackage;
      this.price = new Money(0, goldPrice);
    }

    //
    // Properties
    //

    public override bool canPurchase {
      get {
        var wallet = Wallet.instance;
        // Unlike the base version, ownership is not checked, so a pack can be bought again
        // whenever the balances cover its price.
        return isUnlocked &&
          wallet.GetBalance(Currency.Gold) >= this.price.goldAmount &&
          wallet.GetBalance(Currency.Cash) >= this.price.cashAmount;
      }
    }

    public override bool canTake {
      get { return false; }
    }

    public override bool isUnlocked {
      get { return true; }
    }

    public override string rewardedVideoPlacement {
      get { return "cash_pack"; }
    }

    //
    // Methods
    //

    // Returns true if the purchase was successful.
    public override bool Purchase(bool saveNow) {

      Wallet wallet = Wallet.instance;

      if (canPurchase) {
        // Adds the cash and subtracts the gold in one Money value. For example, a 500-cash pack
        // priced at 20 gold passes cash 500 and gold -20.
        if (Wallet.instance.GiveCurrencies("purchased " + id, new Money(cashInPackage, -price.goldAmount), saveNow)) {
          Analytics.instance.SendPurchase(this, price);
          Analytics.instance.TrackVirtualPurchaseSwrve(this, price);

          // While the recent-gold flag is set, the gold spent here is added to a running total and
          // saved.
          if (GamePrefs.didRecentlyPurchaseGold) {
            GamePrefs.recentlyExchangedGoldToCash += (int)price.goldAmount;
            GamePrefs.Save();
          }

          return true;
        }
      }
      return false;
    }
  }
}
