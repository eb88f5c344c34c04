using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

// Wallet, in-game shop, store purchases, levels and career rewards, driven the way the game calls them.
public class EconomyTests : GameTest
{
    public EconomyTests()
    {
        // The wallet's file path is kept per process, so it is found anew in this test's folder.
        Wallet.walletPath = null;
    }

    [Fact]
    public void WalletKeepsMoneyAndItemsInAnEncryptedFileAndReloadsThem()
    {
        var wallet = Wallet.instance;
        wallet.GiveCurrencies("race", new Money(300, 20));
        wallet.GiveItem("level reward", "rocket", 3);
        Assert.True(wallet.BuyItems(new Money(100, 5), true, "bike1_speed_upgrade"));
        Assert.False(wallet.BuyItems(new Money(1000), true, "bike2"));

        string file = File.ReadAllText(Wallet.walletPath, Encoding.Latin1);
        Assert.DoesNotContain("earnedCurrencies", file);
        UnityEngine.Object.DestroyImmediate(wallet.gameObject);

        var reloaded = Wallet.instance;
        Assert.NotSame(wallet, reloaded);
        Assert.Equal(200, reloaded.GetBalance(Currency.Cash));
        Assert.Equal(15, reloaded.GetBalance(Currency.Gold));
        Assert.Equal(3, reloaded.GetItemAmount("rocket"));
        Assert.True(reloaded.OwnsItem("bike1_speed_upgrade"));
        Assert.False(reloaded.OwnsItem("bike2"));
    }

    [Fact]
    public void BuyingRocketsTakesTheCashAndWhenShortOffersGoldForCashFirst()
    {
        var wallet = Wallet.instance;
        wallet.GiveCurrencies("test", new Money(0, 25));
        var popups = PopupSystem.instance;
        var rockets = popups.CreatePopup<BuyRocketsPopup>();
        rockets.Init();
        popups.Push(rockets);
        FrameLoop.Run(60);

        rockets.SendMessage("OnClickBuy");            // 250 cash for 5 rockets; no cash yet
        FrameLoop.Run(60);
        var exchange = Assert.IsType<NotEnoughCurrencyPopup>(popups.Peek());
        Assert.Equal(0, wallet.GetItemAmount("rocket"));
        exchange.SendMessage("OnClickBuy");           // the cheapest cash pack: 500 cash for 10 gold
        FrameLoop.Run(120);
        Assert.Same(rockets, popups.Peek());
        Assert.Equal(500, wallet.GetBalance(Currency.Cash));
        Assert.Equal(15, wallet.GetBalance(Currency.Gold));

        rockets.SendMessage("OnClickBuy");
        Assert.Equal(5, wallet.GetItemAmount("rocket"));
        Assert.Equal(250, wallet.GetBalance(Currency.Cash));
        FrameLoop.Run(120);
        Assert.True(popups.IsEmpty());
    }

    [Fact]
    public void StoreDeclinesAGoldPackUnlessThePaymentGoesThroughThenCreditsTheGold()
    {
        var purchases = OpenStore();
        string failure = null;
        bool completed = false;

        purchases.InitiatePurchase(RealMoneyItems.smallGoldPack, () => completed = true, e => failure = e);
        Assert.Equal(Language.GetTranslatedText("PURCHASES_ERROR_DECLINED"), failure);
        Assert.False(completed);
        Assert.Equal(0, Wallet.instance.GetBalance(Currency.Gold));
        Assert.Null(GamePrefs.currentPurchaseId);

        StandardPurchasingModule.testPurchasesSucceed = true;
        try
        {
            failure = null;
            purchases.InitiatePurchase(RealMoneyItems.smallGoldPack, () => completed = true, e => failure = e);
        }
        finally { StandardPurchasingModule.testPurchasesSucceed = false; }
        Assert.Null(failure);
        Assert.True(completed);
        Assert.Equal(RealMoneyItems.smallGoldPack.goldAmount, Wallet.instance.GetBalance(Currency.Gold));
        Assert.Equal(1, Wallet.instance.realMoneyPurchases);
    }

    [Fact]
    public void ExperienceRaisesLevelsAndPaysEachLevelsReward()
    {
        var progression = StartAtLevelOne();
        var wallet = Wallet.instance;

        // Level 1 needs 2325 XP, level 2 needs 3650; 100 more stay towards level 3.
        new Rewards.ExperienceReward(2325 + 3650 + 100).OnReward("race", false);

        Assert.Equal(3, progression.level);
        Assert.Equal(100, progression.experience);
        Assert.Equal(500, wallet.GetBalance(Currency.Cash));   // level 2
        Assert.Equal(3, wallet.GetItemAmount("rocket"));       // level 3
    }

    // Merged rewards start from the first one's experience and end at the last one's, across a level-up,
    // so the end screen's XP bar starts from the right point.
    [Fact]
    public void MergedRewardsKeepTheFirstRewardsOldExperience()
    {
        var progression = StartAtLevelOne();
        progression.experience = 2000;
        var first = new Rewards.ExperienceReward(500);      // level 2, 175 XP
        first.OnReward("race", false);
        var second = new Rewards.ExperienceReward(100);     // level 2, 275 XP
        second.OnReward("race", false);

        first.result.MergeWith(second.result);

        Assert.Equal(1, first.result.oldLevel);
        Assert.Equal(2000, first.result.oldExperience);
        Assert.Equal(275, first.result.newExperience);
    }

    [Fact]
    public void WinningEveryTutorialTrackCompletesTheDivisionPaysItsRewardsAndIsSaved()
    {
        StartAtLevelOne();
        var tutorial = (DivisionItem)MainMenuItemList.instance.GetItem("tutorial");
        var wallet = Wallet.instance;

        for (int track = 0; track < 5; track++)
        {
            Assert.Equal(track, tutorial.division.currentTrackIndex);
            tutorial.OnPlay();
            GameSystem.CompleteItem(MainMenuItemList.activeMainMenuItem, true);
        }

        Assert.True(tutorial.isCompleted);
        Assert.Equal(5, tutorial.division.CountCompletedTracks());
        Assert.Equal(4 * 30, wallet.GetBalance(Currency.Cash));   // tracks 1-4; track 5 pays XP only
        Assert.Equal(10, wallet.GetBalance(Currency.Gold));       // the division
        Assert.Equal(5 * 200, PublicProfile.GetMe().progression.experience);

        UnityEngine.Object.DestroyImmediate(GameProgress.instance.gameObject);
        Assert.True(GameProgress.instance.IsItemCompleted("tutorial"));
        Assert.True(Divisions.tutorial.IsTrackCompleted("tutorial_5"));
    }

    // Fault: a stored premium period starting later than the purchase counted as "the same
    // period", so buying premium while holding stacked gift weeks credited nothing.
    [Fact]
    public void BuyingPremiumWhileAGiftedPeriodIsQueuedAddsThePaidPeriod()
    {
        var wallet = Wallet.instance;
        DateTime now = TimeUtil.serverTimeIfAvailable;
        wallet.GiveSubscription("premium", now.AddDays(-2), now.AddDays(5), "starter pack");
        wallet.GiveSubscription("premium", 7, "special offer");    // queued after the first
        var purchases = OpenStore();

        StandardPurchasingModule.testPurchasesSucceed = true;
        try { purchases.InitiatePurchase(RealMoneyItems.premium, () => { }, e => Assert.Fail(e)); }
        finally { StandardPurchasingModule.testPurchasesSucceed = false; }

        Assert.Equal(3, wallet.GetNumberOfSubscriptionPeriods("premium"));
        Assert.Equal(1, wallet.realMoneyPurchases);
    }

    // The store as the game starts it, listing the products of the shipped catalog.
    internal static Purchases OpenStore()
    {
        var purchases = Purchases.instance;
        purchases.Startup();
        Assert.True(purchases.isInitialized);
        return purchases;
    }

    // The player's profile outlives a test in this process; these tests start from level 1.
    static Progression StartAtLevelOne()
    {
        var progression = PublicProfile.GetMe().progression;
        progression.level = 1;
        progression.experience = 0;
        return progression;
    }
}

// The game's shipped folders, for tests that add to them.
static class ShippedData
{
    public static string Folder(string name)
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "src", name))) return Path.Combine(d.FullName, "src", name);
        throw new DirectoryNotFoundException("src/" + name);
    }

    public static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy, true);
        }
    }
}
