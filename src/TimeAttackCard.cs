/// <summary>
/// Main-menu card that opens the time attack list of completed tracks.
/// </summary>
public class TimeAttackCard : MainMenuCard
{
	/// <summary>
	/// The list opened holds the premium tracks instead (PremiumTracksCard).
	/// </summary>
	protected virtual bool isPremiumTracks
	{
		get { return false; }
	}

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
		menu.Init(isPremiumTracks);
		menuSystem.Push(menu);
	}
}
