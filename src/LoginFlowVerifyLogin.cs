/*
 * Shows a login confirmation popup for either a new account built from platform credentials or an
 * existing account found by user id, with a title, a description naming the user and a profile
 * picture. Show creates and pushes the popup through the PopupSystem singleton, and the caller
 * then calls one of the two Init methods to fill it in and store the OK and cancel callbacks.
 * Avatar requests go through the popup's own AvatarManager, whose callbacks set the picture, and
 * Update polls that manager each frame.
 */
using System;
using Avatars;
using Drasania.Net;
using UnityEngine;

public class LoginFlowVerifyLogin : Popup
{
	public UITexture profileTexture;
	public TurboLabel titleLabel;
	public TurboLabel descriptionLabel;
	public TurboLabel asteriskLabel;
	protected Action onClickOk;
	protected Action onClickCancel;

	private AvatarManager avatarManager = new AvatarManager();

	/// <summary>
	/// Only creates and pushes the popup; callers must still call InitNewAccount or
	/// InitExistingAccount on the returned instance to set the text and callbacks.
	/// </summary>
	public static LoginFlowVerifyLogin Show()
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		LoginFlowVerifyLogin loginFlowVerifyLogin = instance.CreatePopup<LoginFlowVerifyLogin>("LoginFlowVerifyLogin");
		instance.Push(new Popup[]
		{
			loginFlowVerifyLogin
		});
		return loginFlowVerifyLogin;
	}

	public void InitNewAccount(Credentials credentials, Action onClickOk = null, Action onClickCancel = null)
	{
		this.onClickOk = onClickOk;
		this.onClickCancel = onClickCancel;
		titleLabel.text = Language.GetTranslatedText("POPUP_LOGINEXISTINGORNEW_NEW_TITLE");
		asteriskLabel.gameObject.SetActive(false);
		// Stays empty when the credentials match none of the checked types, so after the error is
		// logged the description is formatted with an empty name.
		var name = string.Empty;
		// Each credential type supplies its own display name and avatar source; some avatar
		// lookups take an id from the credentials and others take none.
		if (credentials is FacebookCredentials)
		{
			var facebookCredentials = credentials as FacebookCredentials;
			name = facebookCredentials.name;
			avatarManager.GetFacebookAvatar(facebookCredentials.facebookId, delegate (Avatar avatar)
			{
				AvatarManager.SetPicture(avatar.texture, profileTexture);
			});
		}
		else if (credentials is GooglePlayCredentials)
		{
			var playCredentials = credentials as GooglePlayCredentials;
			name = playCredentials.alias;
			avatarManager.GetGooglePlayAvatar(delegate (Avatar avatar)
			{
				AvatarManager.SetPicture(avatar.texture, profileTexture);
			});
		}
		else if (credentials is TwitterCredentials)
		{
			var twitterCredentials = credentials as TwitterCredentials;
			// Twitter names are shown with a leading "@", so the handle "rider" becomes "@rider".
			name = "@" + twitterCredentials.twitterHandle;
			avatarManager.GetTwitterAvatar(twitterCredentials.twitterId, delegate (Avatar avatar)
			{
				AvatarManager.SetPicture(avatar.texture, profileTexture);
			});
		}
		else if (credentials is GameCenterCredentials)
		{
			var gameCenterCredentials = credentials as GameCenterCredentials;
			name = gameCenterCredentials.alias;
			avatarManager.GetGameCenterAvatar(delegate (Avatar avatar)
			{
				AvatarManager.SetPicture(avatar.texture, profileTexture);
			});
		}
		else if (credentials is GameCircleCredentials)
		{
			var gameCircleCredentials = credentials as GameCircleCredentials;
			name = gameCircleCredentials.alias;
			avatarManager.GetGameCircleAvatar(delegate (Avatar avatar)
			{
				AvatarManager.SetPicture(avatar.texture, profileTexture);
			});
		}
		else
		{
			Debug.LogError("Invalid credentials");
		}
		descriptionLabel.text = Language.GetTranslatedText("POPUP_LOGINEXISTINGORNEW_NEW_DESCRIPTION", name);
	}

	public void InitExistingAccount(string userId, string userName, bool publicProfileExists, Action onClickOk = null, Action onClickCancel = null)
	{
		this.onClickOk = onClickOk;
		this.onClickCancel = onClickCancel;
		titleLabel.text = Language.GetTranslatedText("POPUP_LOGINEXISTINGORNEW_EXISTING_TITLE");
		// publicProfileExists chooses the description text and also decides whether the asterisk
		// shows and whether the tracking event fires.
		descriptionLabel.text = publicProfileExists
			? Language.GetTranslatedText("POPUP_LOGINEXISTINGORNEW_EXISTING_BMX2_DESCRIPTION", userName)
			: Language.GetTranslatedText("POPUP_LOGINEXISTINGORNEW_EXISTING_OTHER_GAME_DESCRIPTION", userName);
		asteriskLabel.gameObject.SetActive(publicProfileExists);
		if (!publicProfileExists)
		{
			AdjustSDK.otherGameUser.Track();
		}
		// The avatar comes from a Profile built from the user id alone, whichever description was
		// chosen.
		avatarManager.GetAvatar(new Profile(userId), delegate (Avatar avatar)
		{
			AvatarManager.SetPicture(avatar.texture, profileTexture);
		});
	}

	protected override void Update()
	{
		if (avatarManager != null)
		{
			avatarManager.Poll();
		}
	}

	/// <summary>
	/// Base back handling runs first, then the optional cancel callback; unlike OnClickOk, this
	/// method does not call Pop itself.
	/// </summary>
	public override void OnClickBack()
	{
		base.OnClickBack();
		if (onClickCancel != null)
		{
			onClickCancel();
		}
	}

	/// <summary>
	/// Pop is requested before the OK callback runs.
	/// </summary>
	private void OnClickOk()
	{
		MonoSingleton<PopupSystem>.instance.Pop(null);
		if (onClickOk != null)
		{
			onClickOk();
		}
	}
}
