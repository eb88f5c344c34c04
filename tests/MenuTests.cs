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
        var menus = MenuSystem.instance;
        menus.Push("MainMenu", "OptionsMenu");
        PopupSystem.instance.Push("BuyRocketsPopup");
        FrameLoop.Run(60);
        Assert.IsType<OptionsMenu>(menus.Peek());
        Assert.IsType<BuyRocketsPopup>(PopupSystem.instance.Peek());

        // As a race starts and ends: stash, load the menu scene, restore.
        menus.Stash();
        PopupSystem.instance.Stash();
        SceneLoader.Load(Scenes.menuScene, () =>
        {
            MenuSystem.instance.StashPop();
            PopupSystem.instance.StashPop();
        });
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 600));
        Assert.NotSame(menus, MenuSystem.instance);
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

            var popup = ShowLanguagePopup();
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
            var popup = ShowLanguagePopup();
            popup.SendMessage("OnClickSelectJapanese");
            Assert.True(IsMarked(popup.japaneseButton));
            popup.SendMessage("OnClickSelectSwedish");

            Assert.True(IsMarked(popup.swedishButton));
            Assert.False(IsMarked(popup.japaneseButton));
        });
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

    // As SelectLanguagePopup.ShowPopup does, with the "Selected" marker that each language
    // button holds in the prefab.
    static SelectLanguagePopup ShowLanguagePopup()
    {
        var popup = PopupSystem.instance.CreatePopup<SelectLanguagePopup>();
        foreach (var field in typeof(SelectLanguagePopup).GetFields().Where(f => f.FieldType == typeof(GameObject)))
            new GameObject("Selected").transform.SetParent(((GameObject)field.GetValue(popup)).transform, false);
        PopupSystem.instance.Push(popup);
        FrameLoop.Run(30);
        return popup;
    }

    static bool IsMarked(GameObject languageButton)
    {
        return languageButton.transform.Find("Selected").gameObject.activeSelf;
    }

    static string[] Texts(Menu menu)
    {
        return menu.GetComponentsInChildren<TurboLabel>(true).Select(l => l.text).ToArray();
    }
}
