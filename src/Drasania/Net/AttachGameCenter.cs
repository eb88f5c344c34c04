namespace Drasania.Net
{
	/// <summary>
	/// Associates the user with a Game Center account. This way the user can log in with either their
	/// user ID / password combo or Game Center.
	/// </summary>
	public class AttachGameCenter : AttachIdProvider<GameCenterCredentials>
	{
		/// <summary>
		/// Only the servlet path differs. The request and reply are handled in AttachIdProvider.
		/// </summary>
		public AttachGameCenter(string game, string gameVersion, string platform, User user, GameCenterCredentials credentials,
            AttachIdProvider<GameCenterCredentials>.FinishedDelegate onFinish, AttachIdProvider<GameCenterCredentials>.FailedDelegate onFail) :
                base(game, gameVersion, platform, "login/attach/gamecenter", user, credentials, onFinish, onFail)
		{
		}
	}
}
