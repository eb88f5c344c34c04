/// <summary>
/// Routes menu switches to the popup stack: "Back" pops the top popup, and any other name pushes
/// that popup.
/// </summary>
public class PopupButton : MenuButton
{
	protected override void SwitchMenu(string nextMenu)
	{
		if (nextMenu == "Back")
		{
			MonoSingleton<PopupSystem>.instance.Pop();
		}
		else
		{
			MonoSingleton<PopupSystem>.instance.Push(nextMenu);
		}
	}

	protected override void AssertStart()
	{
	}
}
