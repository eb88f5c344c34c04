using UnityEngine;

/// <summary>
/// Full-screen celebration of a milestone: a boss beaten, the tutorial or a division completed,
/// the pro divisions unlocked, the career completed or level 40 reached. Each Init marks its
/// milestone as seen in the PrivateProfile so it is celebrated once. After a race, continue goes on
/// the way the end screen's next button does (new bike, mini shop, or leave); in the menus it
/// simply pops.
/// </summary>
public class CelebrationMenu : FollowUpMenu
{
	[SerializeField]
	private ParticleSystem fireworks;

	public void InitProDivisionsUnlocked()
	{
		Init("ProDivisionsUnlocked", "pro_division_unlocked_celebration",
			Language.GetTranslatedText("MENU_CELEBRATION_PRODIVISIONS_TITLE"),
			Language.GetTranslatedText("MENU_CELEBRATION_PRODIVISIONS_MESSAGE"));
	}

	public void InitCareerComplete()
	{
		Init("CareerComplete", "career_complete_celebration",
			Language.GetTranslatedText("MENU_CELEBRATION_CAREERCOMPLETE_TITLE"),
			Language.GetTranslatedText("MENU_CELEBRATION_CAREERCOMPLETE_MESSAGE"));
	}

	public void InitLevel40Reached()
	{
		Init("Level40Reached", "level_40_celebration",
			Language.GetTranslatedText("MENU_CELEBRATION_LEVEL40_TITLE"),
			Language.GetTranslatedText("MENU_CELEBRATION_LEVEL40_MESSAGE"));
	}

	/// <summary>
	/// The boss of the race just won; its bike, when it unlocks one, is named.
	/// </summary>
	public void InitBossComplete()
	{
		BossItem bossItem = MainMenuItemList.activeMainMenuItem as BossItem;
		string bossName = Language.GetTranslatedText(bossItem.boss.name);
		string message = bossItem.unlockedBike != null
			? Language.GetTranslatedText("MENU_CELEBRATION_BOSS_BIKE_MESSAGE", bossItem.unlockedBike.displayName)
			: string.Empty;

		Init("BossComplete", bossItem.id + "_celebration",
			Language.GetTranslatedText("MENU_CELEBRATION_BOSS_TITLE", bossName),
			message);
	}

	public void InitTutorialComplete()
	{
		DivisionItem divisionItem = MainMenuItemList.activeMainMenuItem as DivisionItem;
		Init("TutorialComplete", divisionItem.id + "_celebration",
			Language.GetTranslatedText("MENU_CELEBRATION_TUTORIAL_TITLE"),
			Language.GetTranslatedText("MENU_CELEBRATION_TUTORIAL_MESSAGE"));
	}

	public void InitDivisionComplete()
	{
		DivisionItem divisionItem = MainMenuItemList.activeMainMenuItem as DivisionItem;
		Init("DivisionComplete", divisionItem.id + "_celebration",
			Language.GetTranslatedText("MENU_CELEBRATION_DIVISION_TITLE", divisionItem.title),
			Language.GetTranslatedText("MENU_CELEBRATION_DIVISION_MESSAGE"));
	}

	void Init(string celebration, string seenId, string title, string message)
	{
		MonoSingleton<PrivateProfile>.instance.SetHasSeen(seenId, true);
		Show(celebration, title, message);
	}

	public override void OnEnter()
	{
		base.OnEnter();
		if (fireworks != null)
		{
			fireworks.Play();
		}
		GameSoundManager gameSoundManager = MonoSingleton<GameSoundManager>.instance;
		gameSoundManager.PlayFireworksLaunch();
		gameSoundManager.PlayFireworksExplode(0.5f);
	}

	protected override void ContinueAfterRace()
	{
		// After a race the end screen's order goes on: new bike, mini shop, leave.
		if (EndScreenTools.shouldShowNewBikeMenu)
		{
			EndScreenTools.ShowNewBikeMenu(this);
		}
		else
		{
			base.ContinueAfterRace();
		}
	}
}
