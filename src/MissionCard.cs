/*
 * Card for a mission entry. Setup keeps the MissionItem, prefixes the title text with the title of
 * the division the mission belongs to, fills in the description and loads the environment icon.
 * Play goes through TrackChecker.CheckTrack, and only its callback marks the item played, saves
 * the menu's scroll position and starts a Mission-mode level against the mission's single
 * opponent.
 */
using System.Collections.Generic;
using UnityEngine;

public class MissionCard : MainMenuCard
{
    public MissionItem  missionItem;
    public TurboLabel   description;
    public GameObject   cheatButton;
    public CardCoinReward cardCoinReward;
    public UITexture    icon;

    private void            Start()
    {
        // The skip button shows only when the debug enableSkipCardButtons flag is set.
        cheatButton.SetActive(DebugSettings.instance.enableSkipCardButtons);
    }

    public override void    Setup(MainMenuItem item)
    {
        base.Setup(item);

        missionItem     = item as MissionItem;

        //Insert a name for the division the mission belongs to
        DivisionItem current = MonoSingleton<MainMenuItemList>.instance.GetItem(missionItem.divisionItemId) as DivisionItem;
        // If the division id names no DivisionItem, the title is left without a prefix.
        if (current != null)
        {
            string divisionName = current.title;
            title.text = title.text.Insert(0, divisionName + " ");
        }
        description.text = missionItem.mission.description;
        SetIcon();
    }

    public void             OnClickPlay()
    {
        if(!areInteractionsAllowed)
            return;

        TrackChecker.CheckTrack(missionItem.mission.trackDesc,
        () =>
        {
            missionItem.OnPlay();
            mainMenu.SaveScrollPosition(item);
            GameSystem.StartLevel(GameSystem.GameMode.Mission, missionItem.mission.trackDesc, new GameSystemSettings(), new OpponentDetails[] { missionItem.mission.opponent.ToOpponentDetails(missionItem.mission.trackDesc) });
        });
    }

    public void             OnClickCheat()
    {
    }

    private void            SetIcon()
    {
        string env = missionItem.mission.trackDesc.environment;
        string path = Environments.GetEnvironmentIconPath(env);

        Texture2D icon_texture = GameResources.LoadTexture(path);

        // A null texture for the environment's path falls back to the unknown-environment icon.
        if(icon_texture != null)
            icon.mainTexture = icon_texture;
        else
        {
            icon_texture = GameResources.LoadTexture(Environments.unknownEnvironmentIconPath);
            icon.mainTexture = icon_texture;
        }
    }

    private static Dictionary<string, string> environmentTranslated;
}
