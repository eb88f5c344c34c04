/*
 * Interactive Google Play login flow, added as a component to a GameObject. LoginToProvider
 * continues straight away for a player who is already signed in, or starts interactive sign-in
 * with both GameService callbacks set. On success it builds credentials from the player id and
 * alias and passes them to PromptUser; on failure it separates cancellations from other errors.
 */
using System;
using UnityEngine;
using Drasania.Net;

public class GooglePlayLoginFlow : IdProviderLoginFlow<GooglePlayCredentials> {
	protected override AttachIdProvider<GooglePlayCredentials> CreateAttach(string game, string gameVersion, string platform, User user, GooglePlayCredentials credentials, AttachIdProvider<GooglePlayCredentials>.FinishedDelegate onFinish, AttachIdProvider<GooglePlayCredentials>.FailedDelegate onFail) {
		return new AttachGooglePlay(game, gameVersion, platform, user, credentials, onFinish, onFail);
	}
	
	protected override IdProviderLogin<GooglePlayCredentials> CreateLogin(string game, string gameVersion, string platform, GooglePlayCredentials credentials, AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail) {
		return new IdProviderLogin<GooglePlayCredentials>("login/googleplay", game, gameVersion, platform, credentials, onFinish, onFail);
	}
	
	protected override string GetProviderName() {
		return "Google Play";
	}
	
	/// <summary>
	/// Adds the flow component to the given object and starts it; the returned component is the one
	/// running the login.
	/// </summary>
	public static GooglePlayLoginFlow Login(GameObject attachee, Action<User, DummyFriendManager, TurboNetLoginFlow.NewAccountInfo> onSuccess, Action onFailed = null, Action onCanceled = null) {
		var loginFlow = attachee.AddComponent<GooglePlayLoginFlow>();
		loginFlow.Login(onSuccess, onFailed, onCanceled);
		return loginFlow;
	}
	
	protected override void LoginToProvider() {
		if (GameService.Binding.isPlayerAuthenticated) {
			loginSuccessful();
			return;
		}
		
		GameService.Manager.playerAuthenticated = loginSuccessful;
		GameService.Manager.playerFailedToAuthenticate = loginFailed;
		GameService.Binding.AuthenticateLocalPlayer();
	}
	
	/// <summary>
	/// Clears both callbacks first so neither can fire again. A success callback without an actual
	/// signed-in player is treated as a failure.
	/// </summary>
	private void loginSuccessful() {
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;
		
		if (!GameService.Binding.isPlayerAuthenticated) {
			loginFailed("Success, but not authenticated");
			return;
		}
		
		GooglePlayCredentials credentials = new GooglePlayCredentials(GameService.Binding.playerIdentifier, GameService.Binding.playerAlias);
		PromptUser(credentials);
	}
	
	private void loginFailed(string errorMessage) {
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;

		// A null message is treated as empty. Any message containing cancelled or canceled in any
		// letter case, such as User Canceled, is reported as a cancel rather than a failure.
		string lower = errorMessage ?? string.Empty;
		lower = lower.ToLower();
		if (lower == "cancelled" || lower == "canceled" || lower.Contains("cancelled") || lower.Contains("canceled")) {
			LoginCanceled("User canceled " + GetProviderName() + " login with message: " + errorMessage);
		} else {
			LoginFailed("We couldn't log you in with " + GetProviderName() + ". Please try again.", errorMessage);
		}
	}
	
	protected override void LogOut() {
		GameService.Binding.Logout();
	}
}
