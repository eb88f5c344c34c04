/*
 * Plugs Game Center into the generic id-provider login flow, supplying its attach and login
 * objects, provider name and sign-in step. Login adds the flow as a component on the given
 * GameObject and starts it. LoginToProvider goes straight to LoginSuccessful when the player is
 * already authenticated. Otherwise it installs success and failure callbacks on
 * GameService.Manager and asks the binding to authenticate. Both handlers unhook those callbacks,
 * then either prompt the user with credentials built from the player identifier and alias, or
 * report a cancel or failure.
 */
using System;
using Drasania.Net;
using UnityEngine;

public class GameCenterLoginFlow : IdProviderLoginFlow<GameCenterCredentials> {
	
	protected override AttachIdProvider<GameCenterCredentials> CreateAttach(
		string game,
		string gameVersion,
		string platform,
		User user,
		GameCenterCredentials credentials,
		AttachIdProvider<GameCenterCredentials>.FinishedDelegate onFinish,
		AttachIdProvider<GameCenterCredentials>.FailedDelegate onFail
	) {
		return new AttachGameCenter(game, gameVersion, platform, user, credentials, onFinish, onFail);
	}

	protected override IdProviderLogin<GameCenterCredentials> CreateLogin(
		string game,
		string gameVersion,
		string platform,
		GameCenterCredentials credentials,
		AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish,
		AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail
	) {
		// Login posts to the "login/gamecenter" path through the generic provider login.
		return new IdProviderLogin<GameCenterCredentials>("login/gamecenter", game, gameVersion, platform, credentials, onFinish, onFail);
	}

	protected override string GetProviderName() {
		return "Game Center";
	}

	public static GameCenterLoginFlow Login(
		GameObject attachee,
		Action<User, DummyFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccess,
		Action onFailed = null,
		Action onCanceled = null
	) {
		var login = attachee.AddComponent<GameCenterLoginFlow>();
		login.Login(onSuccess, onFailed, onCanceled);
		return login;
	}

	protected override void LoginToProvider() {
		if (GameService.Binding.isPlayerAuthenticated) {
			// already authenticated
			LoginSuccessful();
		}
		else {
			GameService.Manager.playerAuthenticated = LoginSuccessful;
			GameService.Manager.playerFailedToAuthenticate = LoginFailed;
			GameService.Binding.AuthenticateLocalPlayer();
		}
	}

	void LoginSuccessful() {
		// Unhooking stops a later authentication event from re-entering this flow.
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;

		// The callback is cross-checked against the binding; if it still reports no authenticated
		// player, the attempt fails.
		if (!GameService.Binding.isPlayerAuthenticated) {
			LoginFailed("Success, but not authenticated");
			return;
		}

		var credentials = new GameCenterCredentials(GameService.Binding.playerIdentifier, GameService.Binding.playerAlias);
		PromptUser(credentials);
	}
	
	void LoginFailed(string errorMessage) {
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;

		// Any message containing either spelling of cancel counts as a user cancel; other messages
		// become a generic retry prompt.
		if (
			errorMessage == "cancelled"
			|| errorMessage == "canceled"
			|| errorMessage.Contains("cancelled")
			|| errorMessage.Contains("canceled")
		) {
			LoginCanceled("User canceled " + GetProviderName() + " login.");
		}
		else {
			base.LoginFailed("We couldn't log you in with " + GetProviderName() + ". Please try again.");
		}
	}

	protected override void LogOut() {
		GameService.Binding.Logout();
	}
}
