/// <summary>
/// Main-menu card that opens the list of unlocked premium tracks.
/// </summary>
public class PremiumTracksCard : MainMenuCard
{
	public void OnClickPlay()
	{
		if (!areInteractionsAllowed)
		{
			return;
		}
		mainMenu.SaveScrollPosition(item);
		item.OnPlay();

		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		TimeAttackMenu menu = menuSystem.CreateMenu<TimeAttackMenu>("TimeAttackMenu");
		menu.Init(true);
		menuSystem.Push(menu);
	}

	/// <summary>
	/// After buying premium: the card appears locked and its lock shrinks away.
	/// </summary>
	public void PlayUnlockedAnimation()
	{
		ShowLockedRoot();
		AnimateLock(null);
	}
}
