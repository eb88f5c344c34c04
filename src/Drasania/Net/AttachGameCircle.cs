namespace Drasania.Net
{
	/// <summary>
	/// Associates the user with a Game Circle account. This way the user can log in with either their
	/// user ID / password combo or Game Circle.
	/// </summary>
	public class AttachGameCircle : AttachIdProvider<GameCircleCredentials>
	{
		/// <summary>
		/// Only the servlet path differs from the other attach providers.
		/// </summary>
		public AttachGameCircle(string game, string version, string platform, User user, GameCircleCredentials credentials,
            AttachIdProvider<GameCircleCredentials>.FinishedDelegate onFinish, AttachIdProvider<GameCircleCredentials>.FailedDelegate onFail) :
                base(game, version, platform, "login/attach/gamecircle", user, credentials, onFinish, onFail)
		{
		}
	}
}
