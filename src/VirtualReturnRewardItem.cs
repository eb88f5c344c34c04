/*
 * Models a reward for returning after four days of inactivity. It grants gold and rockets whose
 * amounts come from A/B test resources, with defaults of 2 gold and 5 rockets. Taking it grants
 * both before calling the base take, and it always passes true for saving there, whatever the
 * caller's argument.
 */
using UnityEngine;

public class VirtualReturnRewardItem : VirtualItems.VirtualItem
{
    public static readonly System.TimeSpan requiredInactiveTime = new System.TimeSpan(4, 0, 0, 0);

    public static int rocketAmount { get { return GameABTests.GetResource("local_notifications", "return_reward_rockets", 5); } }
    public static int goldAmount { get { return GameABTests.GetResource("local_notifications", "return_reward_gold", 2); } }

    public VirtualReturnRewardItem() : base(null)
    {
        id = "return-reward";
    }

    public override string rewardedVideoPlacement => "return-reward";

    public override void Take(string reason, bool saveNow = true)
    {
        Wallet wallet = MonoSingleton<Wallet>.instance;
        Money earnedCurrency = new Money(0, goldAmount);
        wallet.GiveCurrencies(reason, earnedCurrency); 
        wallet.GiveItem(reason, "rocket", rocketAmount); 
        base.Take(reason, true);
    }
}
