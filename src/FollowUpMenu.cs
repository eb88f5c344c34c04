using UnityEngine;

/// <summary>
/// A full-screen menu that follows a race (or shows in the menus): a title, a message, an animation
/// and a continue button. After a race, continue goes on the way the end screen's next button does
/// (mini shop, or leave); in the menus it simply pops.
/// </summary>
public abstract class FollowUpMenu : Menu
{
	[SerializeField]
	private TurboLabel titleLabel;
	[SerializeField]
	private TurboLabel messageLabel;
	[SerializeField]
	private MenuButton continueButton;
	[SerializeField]
	private TurboLabel continueLabel;
	[SerializeField]
	private Animator animator;

	private bool didContinue;

	protected void Show(string trigger, string title, string message)
	{
		titleLabel.text = title;
		messageLabel.text = message;
		continueLabel.text = Language.GetTranslatedText("MENU_MINISHOP_CONTINUE_BUTTON");
		if (string.IsNullOrEmpty(continueButton.functionName))
		{
			continueButton.functionName = "Continue";
		}

		animator.SetTrigger(trigger);
	}

	public override void OnEnter()
	{
		base.OnEnter();
		didContinue = false;

		// Continue (or the back key) is the only way on; the top bar shows no back button.
		addBackButton = false;
	}

	public override void OnClickBack()
	{
		OnClickContinue();
	}

	void OnClickContinue()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		if (didContinue || menuSystem.IsTransitioning())
		{
			return;
		}
		didContinue = true;

		// Shown in the menus after leaving a race: the menu under it comes back.
		if (!MonoSingleton<GameSystem>.hasInstance)
		{
			menuSystem.Pop();
			return;
		}

		ContinueAfterRace();
	}

	/// <summary>
	/// The end screen's order from the mini shop on: mini shop, leave.
	/// </summary>
	protected virtual void ContinueAfterRace()
	{
		if (EndScreenTools.shouldShowMiniShopMenu)
		{
			EndScreenTools.ShowMiniShopMenu();
		}
		else
		{
			EndScreenTools.WaitForReplayRecording(this, () =>
			{
				DivisionItem divisionItem = MainMenuItemList.activeMainMenuItem as DivisionItem;
				if (divisionItem != null)
				{
					MonoSingleton<AdManager>.instance.ShowAd("win_race", divisionItem.Play);
				}
				else
				{
					EndScreenTools.ExitToMenu();
				}
			});
		}
	}
}
