/*
 * Menu item with id "login" that loads the login card prefab, instantiates it and sets it up as
 * its card.
 */
using UnityEngine;

public class LoginItem : MainMenuItem {
	public LoginItem () : base("login") {

	}

	public override MainMenuCard InstantiateCard () {
		var template = Resources.Load<LoginCard>("MainMenuCards/LoginCard");

		card = GameObject.Instantiate<LoginCard>(template);
		card.Setup(this);

		return card;
	}
}
