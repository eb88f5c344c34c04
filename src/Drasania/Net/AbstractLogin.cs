namespace Drasania.Net
{
	/// <summary>
	/// Base class for all login processes. Login processes are implemented in classes
	/// that extend this class.  
	/// 
	/// This class extends Pollable, which needs to have its Poll-function called on a regular
	/// basis to keep the login process working.
	/// </summary>
	public abstract class AbstractLogin<C, U> : Pollable where C : Credentials where U : User
	{
		public delegate void LoginFailedDelegate(ResponseStatus status, string errorMessage);
		public delegate void LoginFinishedDelegate(U user);

		protected TNRequestHandler requestHandler { get; private set; }

		public AbstractLogin(string game, string gameVersion, string platform, C credentials,
			LoginFinishedDelegate onFinish, LoginFailedDelegate onFail)
		{
			// The credentials and both delegates are not stored here. Subclasses have to keep
			// them.
			this.requestHandler = new TNRequestHandler(game, gameVersion, platform, "0.7", null, null);
		}
		
		/// <summary>
		/// Must be called each frame, otherwise the responses will never get delivered.
		/// </summary>
		public virtual void Poll()
		{
			requestHandler.Poll();
		}

	}
}
