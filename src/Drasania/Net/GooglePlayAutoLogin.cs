/*
 * Silent Google Play sign-in for automatic login. It starts a silent authentication through
 * GameService, reports the outcome at most once per attempt to the base class, logs in through the
 * login/googleplay endpoint, and installs a dummy friend manager.
 */
namespace Drasania.Net {
	public class GooglePlayAutoLogin : IdProviderAutoLogin<GooglePlayCredentials, IdProviderLogin<GooglePlayCredentials>> {
		public GooglePlayAutoLogin() {
		}
		
		protected override string autoLoginName {
			get {
				return "Google Play";
			}
		}
		
		protected override IdProviderLogin<GooglePlayCredentials> CreateLogin(string game, string gameVersion, string platform, GooglePlayCredentials credentials, AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail) {
			return new IdProviderLogin<GooglePlayCredentials>("login/googleplay", game, gameVersion, platform, credentials, onFinish, onFail);
		}
		
		private bool loginFinished;
		
		/// <summary>
		/// The login may be finished by either callback or by the already-signed-in check below.
		/// FinishLogin clears both callbacks, and its flag ignores any later call.
		/// </summary>
		protected override void AuthenticateWithProvider() {
			loginFinished = false;
			
			GameService.Manager.playerAuthenticated = delegate() { FinishLogin(true); };
			GameService.Manager.playerFailedToAuthenticate = delegate(string error) { FinishLogin(false); };
			GameService.Binding.AuthenticateLocalPlayerSilently();
			
			// Sometimes it doesn't call the playerAuthenticated delegate
			if (GameService.Binding.isPlayerAuthenticated) {
				FinishLogin(true);
			}
		}
		
		private void FinishLogin(bool success) {
			GameService.Manager.playerAuthenticated = null;
			GameService.Manager.playerFailedToAuthenticate = null;
			if (!loginFinished) {
				loginFinished = true;
				AuthenticationFinished(success);
			}
		}
		
		protected override void SetTurboNetFriendManager(TurboNet turboNet, string friendsFile) {
			var friendManager = new DummyFriendManager(turboNet.user);
			turboNet.SetGooglePlayFriendManager(friendManager, false);
		}
		
		/// <summary>
		/// Authentication state, player id and alias are read from the Play Games binding at the
		/// moment of the call.
		/// </summary>
		protected override CredentialsVerification VerifyCredentials() {
			return new CredentialsVerification(GameService.Binding.isPlayerAuthenticated, GameService.Binding.playerIdentifier, GameService.Binding.playerAlias);
		}
	}
}
