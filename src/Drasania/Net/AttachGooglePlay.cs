namespace Drasania.Net
{
	/// <summary>
	/// Associates the user with a Google Play account. This way the user can log in with either their
	/// user ID / password combo or Google Play.
	/// </summary>
	public class AttachGooglePlay : AttachIdProvider<GooglePlayCredentials>
	{
		/// <summary>
		/// Only the servlet path differs from the other attach providers.
		/// </summary>
		public AttachGooglePlay(string game, string gameVersion, string platform, User user, GooglePlayCredentials credentials,
            AttachIdProvider<GooglePlayCredentials>.FinishedDelegate onFinish, AttachIdProvider<GooglePlayCredentials>.FailedDelegate onFail) :
                base(game, gameVersion, platform, "login/attach/googleplay", user, credentials, onFinish, onFail)
		{
		}
	}
}
