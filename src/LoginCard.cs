/*
 * Main-menu card that offers cash for logging in and starts a login flow on click. Update polls
 * the flow each frame, and each of its three outcomes drops it, which ends the polling.
 */
using UnityEngine;

public class LoginCard : MainMenuCard {
	public static readonly int loginReward = 500;

	[SerializeField] private TurboLabel rewardLabel;

	private TurboNetLoginFlow login = null;

	private void Awake () {
		rewardLabel.text = Language.GetTranslatedText("MENU_MAIN_LOGINCARD_REWARD", new Money(loginReward).turboLabelString);

	}

	/// <summary>
	/// Links the card and the item both ways without calling the base Setup.
	/// </summary>
	public override void Setup (MainMenuItem item) {
		this.item = item;
		item.card = this;
	}

	public void OnClickLogin () {
		login = new TurboNetLoginFlow(gameObject, "login", delegate { login = null; }, delegate { login = null; }, delegate { login = null; });
		login.Start();
	}

	private void Update () {
		if (login != null) {
			login.Poll();
		}
	}
}
