/// <summary>
/// Main-menu card that opens the time attack list of completed tracks.
/// </summary>
public class TimeAttackCard : MainMenuCard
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
		menu.Init(false);
		menuSystem.Push(menu);
	}
}
