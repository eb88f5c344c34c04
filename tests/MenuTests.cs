using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Menu and popup stacks, and the language choice, driven the way the game calls them.
public class MenuTests : GameTest
{
    public MenuTests()
    {
        // The wallet's file path is kept per process, so it is found anew in this test's folder.
        Wallet.walletPath = null;
    }

    [Fact]
    public void MenusAndPopupsOpenByNameGoBackAndReturnFromTheStashAfterASceneLoad()
    {
        StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
        var menus = MenuSystem.instance;
        menus.Push("OptionsMenu");
        PopupSystem.instance.Push("BuyRocketsPopup");
        FrameLoop.Run(60);
        Assert.IsType<OptionsMenu>(menus.Peek());
        Assert.IsType<BuyRocketsPopup>(PopupSystem.instance.Peek());

        // To the track editor's scene, which starts with its own menu, and back: the menus are stashed and restored.
        TrackEditor.EditTrack();
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 600));
        FrameLoop.Run(30);
        var editor = Assert.IsType<TrackEditorMenu>(MenuSystem.instance.Peek());
        editor.OnClickExit();
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 600));
        FrameLoop.Run(30);
        menus = MenuSystem.instance;
        Assert.Equal(2, menus.Count);
        Assert.IsType<OptionsMenu>(menus.Peek());
        Assert.IsType<BuyRocketsPopup>(PopupSystem.instance.Peek());

        PressBack();
        Assert.True(PopupSystem.instance.IsEmpty());
        Assert.IsType<OptionsMenu>(menus.Peek());
        PressBack();
        Assert.IsType<MainMenu>(menus.Peek());
        Assert.Equal(1, menus.Count);
    }

    [Fact]
    public void ChoosingALanguageTranslatesTheOpenMenuAndIsRemembered()
    {
        UseLanguageTables(() =>
        {
            var options = MenuSystem.instance.CreateMenu<OptionsMenu>();
            MenuSystem.instance.Push(options);
            FrameLoop.Run(30);
            Assert.Contains("Options", Texts(options));

            options.SendMessage("OnClickLanguage");
            FrameLoop.Run(30);
            var popup = Assert.IsType<SelectLanguagePopup>(PopupSystem.instance.Peek());
            popup.SendMessage("OnClickSelectSwedish");
            FrameLoop.Run(2);

            Assert.Equal(LanguageCode.SV, Language.CurrentLanguage());
            Assert.Contains("Inställningar", Texts(options));
            Assert.Contains("Sound effects", Texts(options));   // not translated: English
            Assert.True(IsMarked(popup.swedishButton));
            Assert.False(IsMarked(popup.englishButton));

            FrameLoop.Reset();
            Assert.Equal("SV", PlayerPrefs.GetString("language"));
        });
    }

    // Fault: the Japanese and Korean buttons were left out of the list of markers to clear, so
    // after switching away from them two languages showed as selected.
    [Fact]
    public void OnlyTheChosenLanguageIsMarkedAfterSwitchingAwayFromJapanese()
    {
        UseLanguageTables(() =>
        {
            SelectLanguagePopup.ShowPopup();
            FrameLoop.Run(30);
            var popup = (SelectLanguagePopup)PopupSystem.instance.Peek();
            popup.SendMessage("OnClickSelectJapanese");
            Assert.True(IsMarked(popup.japaneseButton));
            popup.SendMessage("OnClickSelectSwedish");

            Assert.True(IsMarked(popup.swedishButton));
            Assert.False(IsMarked(popup.japaneseButton));
        });
    }

    [Fact]
    public void TheStartLogsNoFaultAndTheTopBarsAchievementsButtonListsThem()
    {
        var faults = new System.Collections.Generic.List<string>();
        Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception || text.Contains("top bar")) faults.Add(text); };
        Application.logMessageReceived += log;
        try
        {
            StartGame();
            Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
            FrameLoop.Run(60);
            PressBack();   // on the main menu the app goes to the background
        }
        finally { Application.logMessageReceived -= log; }
        Assert.Empty(faults);
        Assert.False(MenuSystem.instance.IsTransitioning());   // downloaded user data waits for this

        // Help, Options, then the main menu's Achievements.
        UICamera.Notify(TopBar.instance.transform.Find("ExtraButton3").gameObject, "OnClick", null);
        FrameLoop.Run(60);
        var achievements = Assert.IsType<AchievementsMenu>(MenuSystem.instance.Peek());
        Assert.NotEmpty(achievements.GetComponentsInChildren<Achievements.ScrollItem>());
    }

    // Restored from the stash (after a scene load), the achievements menu lists each achievement once.
    [Fact]
    public void TheAchievementsMenuListsEachAchievementOnceAfterItIsRestoredFromTheStash()
    {
        StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
        var menu = MenuSystem.instance.CreateMenu<AchievementsMenu>();
        MenuSystem.instance.Push(menu);
        FrameLoop.Run(60);
        menu.StashSave();
        menu.StashRestore();
        Assert.Equal(AchievementSystem.instance.allAchievements.Count, RaceTests.Part<InfiniteScroll>(menu, "infiniteScroll").totalNumberOfItems);
    }

    [Fact]
    public void TheShopsBuyAndEquipABikeAndARider()
    {
        StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
        MainMenuItemList.instance.GetItem("boss1").Complete();   // unlocks bike 2 and the first boss's rider
        Wallet.instance.GiveCurrencies("test", new Money(10000), true);
        var items = VirtualItemList.instance;
        long cash = Wallet.instance.GetBalance(Currency.Cash);

        TopBar.instance.SendMessage("OnClickStore");
        FrameLoop.Run(60);
        var bikes = Assert.IsType<BikeShopMenu>(MenuSystem.instance.Peek());
        bikes.OnClickBuyBike(new MenuButton.ClickEvent(new System.Collections.Generic.List<string> { "bike2" }));
        Assert.Equal("bike2", items.currentBike.id);

        MenuPreloader.instance.ShowRiderShop();
        FrameLoop.Run(60);
        var riders = Assert.IsType<RiderShopMenu>(MenuSystem.instance.Peek());
        riders.OnClickBuyRider(new MenuButton.ClickEvent(new System.Collections.Generic.List<string> { "Shrimp" }));
        Assert.Equal("Shrimp", items.currentRider.id);
        Assert.Equal(cash - items.GetItem("bike2").price.cashAmount - items.GetItem("Shrimp").price.cashAmount, Wallet.instance.GetBalance(Currency.Cash));
    }

    [Fact]
    public void GetGoldListsTheStoresPacksAtTheirPrices()
    {
        EconomyTests.OpenStore();
        TopBar.instance.ShowGetGold();
        FrameLoop.Run(60);
        var popup = Assert.IsType<GetGoldPopup>(PopupSystem.instance.Peek());
        var texts = popup.GetComponentsInChildren<TurboLabel>(true).Select(l => l.text).ToArray();
        Assert.Contains(Money.GetGoldString(RealMoneyItems.smallGoldPack.goldAmount), texts);
        Assert.Contains(Money.GetGoldString(RealMoneyItems.largeGoldPack.goldAmount), texts);
        foreach (var pack in new[] { RealMoneyItems.smallGoldPack, RealMoneyItems.mediumGoldPack, RealMoneyItems.largeGoldPack })
            Assert.Contains("$" + pack.priceInUSD.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), texts);
    }

    [Fact]
    public void TimeAttackListsTheCompletedTracks()
    {
        var tutorial = (DivisionItem)MainMenuItemList.instance.GetItem("tutorial");
        tutorial.OnPlay();
        GameSystem.CompleteItem(MainMenuItemList.activeMainMenuItem, true);

        // As the Time Attack card opens it.
        var menu = MenuSystem.instance.CreateMenu<TimeAttackMenu>("TimeAttackMenu");
        menu.Init(false);
        MenuSystem.instance.Push(menu);
        FrameLoop.Run(60);
        Assert.Single(menu.GetComponentsInChildren<TimeAttack.ScrollItem>());
    }

    [Fact]
    public void TheLevelUpPopupCountsUpToTheNewLevelAndClosesWhenCollected()
    {
        var popup = LevelUpPopup.Show();
        popup.Init(2);
        Assert.Contains(Language.GetTranslatedText("POPUP_LEVELUP_LEVEL", 1), Texts(popup));
        FrameLoop.Run(60);
        Assert.Contains(Language.GetTranslatedText("POPUP_LEVELUP_LEVEL", 2), Texts(popup));

        popup.SendMessage("OnClickCollect");   // the level's cash, then its new bike paint
        FrameLoop.Run(120);
        popup.OnClickBack();
        FrameLoop.Run(120);
        Assert.True(PopupSystem.instance.IsEmpty());
    }

    // A premium player's level-up pays the level's cash and half again: the reward's title counts up to the total.
    [Fact]
    public void APremiumPlayersLevelUpCountsItsCashUpToTheTotal()
    {
        DateTime now = TimeUtil.serverTimeIfAvailable;
        Wallet.instance.GiveSubscription("premium", now.AddDays(-1), now.AddDays(6), "special offer");
        var popup = LevelUpPopup.Show();
        popup.Init(2);
        FrameLoop.Run(120);
        Assert.Contains(Language.GetTranslatedText("POPUP_LEVELUP_CASHREWARDTITLE", LevelRewards.Get(2).totalCash), Texts(popup));
    }

    // The main menu jumps to each card it removes or unlocks; a card it could not find on its grid
    // left it animating for good, and no card answered.
    [Fact]
    public void TheMainMenuRemovesACompletedItemsCardAndIsReadyAgain()
    {
        StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
        var item = MainMenuItemList.instance.GetItem("starter-pack");
        item.Complete();

        // Back on the main menu from another scene (here the track editor), as after a race.
        TrackEditor.EditTrack();
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 600));
        FrameLoop.Run(30);
        ((TrackEditorMenu)MenuSystem.instance.Peek()).OnClickExit();
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 600));
        FrameLoop.Run(600);
        var main = Assert.IsType<MainMenu>(MenuSystem.instance.Peek());
        Assert.False(main.isAnimatingProgress);
        Assert.DoesNotContain(item, MainMenuItemList.instance.items);
    }

    static void PressBack()
    {
        Input.SetKey(KeyCode.Escape, true);
        FrameLoop.Step();
        Input.SetKey(KeyCode.Escape, false);
        FrameLoop.Run(60);
    }

    // The game ships only English texts; for the duration of the test its resources get a
    // Swedish and a Japanese table (one key each), then the game goes back to English.
    void UseLanguageTables(Action test)
    {
        string resources = Path.Combine(dataRoot, "resources");
        ShippedData.Copy(ShippedData.Folder("Resources"), resources);
        File.WriteAllText(Path.Combine(resources, "Languages", "SV.json"), "{\"MENU_OPTIONS_TITLE\": \"Inställningar\"}");
        File.WriteAllText(Path.Combine(resources, "Languages", "JA.json"), "{\"MENU_OPTIONS_TITLE\": \"オプション\"}");
        Environment.SetEnvironmentVariable("UNITY_RESOURCES", resources);
        FrameLoop.Reset();
        try { test(); }
        finally
        {
            Language.SwitchLanguage(LanguageCode.EN, false);
            Environment.SetEnvironmentVariable("UNITY_RESOURCES", null);
        }
    }

    static bool IsMarked(GameObject languageButton)
    {
        return languageButton.transform.Find("Selected").gameObject.activeSelf;
    }

    static string[] Texts(Component menu)
    {
        return menu.GetComponentsInChildren<TurboLabel>(true).Select(l => l.text).ToArray();
    }
}
