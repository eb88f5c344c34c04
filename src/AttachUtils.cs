using Drasania.Net;

/// <summary>
/// Finishes linking another sign-in method to the account that is already signed in: the new
/// credentials join the signed-in user, the provider's friend manager becomes TurboNet's (and is
/// synchronized), and the public profile picks up the new ids and avatar.
/// </summary>
public static class AttachUtils
{
	public static void FacebookAttachSuccessful(User user, FacebookFriendManager fbFriendManager, TurboNetLoginFlow.NewAccountInfo newAccountInfo)
	{
		TurboNet turboNet = ConnectAttachedUser(user);
		if (fbFriendManager != null)
		{
			turboNet.SetFacebookFriendManager(fbFriendManager, addToSynchronizer: true);
			// Facebook friends who play are followed from now on.
			turboNet.followManager.SetFacebookFriendManager(fbFriendManager);
		}
		UpdatePublicProfile(turboNet);
	}

	public static void TwitterAttachSuccessful(User user, TwitterFriendManager twFriendManager, TurboNetLoginFlow.NewAccountInfo newAccountInfo)
	{
		TurboNet turboNet = ConnectAttachedUser(user);
		if (twFriendManager != null)
		{
			turboNet.SetTwitterFriendManager(twFriendManager, addToSynchronizer: true);
		}
		UpdatePublicProfile(turboNet);
	}

	public static void GooglePlayAttachSuccessful(User user, DummyFriendManager gpFriendManager, TurboNetLoginFlow.NewAccountInfo newAccountInfo)
	{
		TurboNet turboNet = ConnectAttachedUser(user);
		if (gpFriendManager != null)
		{
			turboNet.SetGooglePlayFriendManager(gpFriendManager, addToSynchronizer: true);
		}
		UpdatePublicProfile(turboNet);
	}

	/// <summary>
	/// The attach flows hand back a user with the signed-in account's id carrying only the new
	/// credentials, so it is merged into the signed-in user to keep the methods linked before.
	/// </summary>
	private static TurboNet ConnectAttachedUser(User user)
	{
		TurboNet turboNet = TurboNet.instance;
		User current = turboNet.user;
		if (current != null && user != null && current != user && current.userId == user.userId)
		{
			current.MergeIn(user);
			turboNet.ConnectUser(current);
		}
		else if (user != null)
		{
			turboNet.ConnectUser(user);
		}
		return turboNet;
	}

	private static void UpdatePublicProfile(TurboNet turboNet)
	{
		PublicProfile profile = PublicProfile.GetMe();
		profile.CopyFromUser(turboNet.user);
		profile.Save(true);
		turboNet.UploadSocialAvatar();
	}
}
