using UnityEngine;

/// <summary>
/// A boss speaking to the player: on the main menu it introduces itself the first time its card is
/// reached, and at the start of a boss race it taunts the player while the race waits. The race
/// starts (controls on, announcer) when the popup is closed.
/// </summary>
public class BossDialoguePopup : Popup
{
    public UITexture pictureTexture;
    public TurboLabel nameLabel;
    public TurboLabel textLabel;

    /// <summary>
    /// The button that starts the race, shown at the race start only.
    /// </summary>
    public GameObject startNode;

    /// <summary>
    /// The button that closes the introduction on the main menu.
    /// </summary>
    public GameObject closeNode;

    private static BossDialoguePopup Create(Boss boss, Boss.MenuTaunt line, bool isRaceStart)
    {
        BossDialoguePopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<BossDialoguePopup>();
        popup.nameLabel.text = Language.GetTranslatedText(boss.name);
        popup.pictureTexture.mainTexture = line != null && line.picture != null ? line.picture : boss.card.picture;
        popup.textLabel.text = line != null ? Language.GetTranslatedText(line.text) : string.Empty;
        popup.startNode.SetActive(isRaceStart);
        popup.closeNode.SetActive(!isRaceStart);
        return popup;
    }

    /// <summary>
    /// The boss's first line on the main menu, the first time its card is unlocked.
    /// </summary>
    public static void ShowMenuIntroduction(BossItem bossItem)
    {
        Boss boss = bossItem.boss;
        Boss.MenuTaunt line = boss.menuTaunts.Count > 0 ? boss.menuTaunts[0] : null;
        BossDialoguePopup popup = Create(boss, line, false);
        MonoSingleton<PopupSystem>.instance.Push(popup);
        MonoSingleton<GameSoundManager>.instance.PlayBossTaunt(boss, 0.5f);
    }

    /// <summary>
    /// A random taunt before a boss race. Pausing on focus loss is off while it shows, and closing
    /// it starts the race like the other race start screens (RaceInformationPopup).
    /// </summary>
    public static void ShowRaceStartScreen(BossItem bossItem)
    {
        Boss boss = bossItem.boss;
        Boss.MenuTaunt line = boss.menuTaunts.Count > 0 ? RandomUtil.Element(boss.menuTaunts) : null;
        BossDialoguePopup popup = Create(boss, line, true);

        if (MonoSingleton<GameSystem>.hasInstance)
        {
            GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
            gameSystem.pauseOnInactive = false;
            popup.onPop = () =>
            {
                gameSystem.pauseOnInactive = true;
                gameSystem.controls.status = Controls.Status.Enabled;
                MonoSingleton<GameSoundManager>.instance.PlaySpeakerIntro(1.5f);
            };
        }

        MonoSingleton<PopupSystem>.instance.Push(popup);
        MonoSingleton<GameSoundManager>.instance.PlayBossTaunt(boss, 0.5f);
    }

    public void OnClickClose()
    {
        OnClickBack();
    }

    public void OnClickStart()
    {
        OnClickBack();
    }
}
