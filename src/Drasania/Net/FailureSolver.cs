/*
 * Turns a failed network response into a FailureAction, either Retry or LoginAgain, and drops
 * stored credentials that no longer work. The provider-specific handlers log out only that
 * provider when its token is invalid, then defer to the parameterless HandleFailure. The
 * status-based HandleFailure forces a new login for a fixed set of statuses. The parameterless
 * HandleFailure prunes the TurboNet singleton user's credentials against each SDK's session state,
 * then decides by whether TurboNet is still authenticated. The class keeps no state of its own;
 * every logout goes through the TurboNet singleton.
 */
namespace Drasania.Net {
	public class FailureSolver {
		public FailureSolver() { }

		/// <summary>
		/// An invalid token drops only the Facebook credentials, and the outcome then depends on
		/// whether TurboNet is still authenticated; any other status goes to the status-based
		/// handler.
		/// </summary>
		public FailureAction HandleFacebookFailure(ResponseStatus status) {
			if (status == ResponseStatus.INVALID_ACCESS_TOKEN) {
				LogOut<FacebookCredentials>();
				return HandleFailure();
			}
			else {
				return HandleFailure(status);
			}
		}

		public FailureAction HandleTwitterFailure(ResponseStatus status) {
			if (status == ResponseStatus.INVALID_ACCESS_TOKEN) {
				LogOut<TwitterCredentials>();
				return HandleFailure();
			}
			else {
				return HandleFailure(status);
			}
		}
		
		/// <summary>
		/// A code in the listed set counts as an invalid token and drops only the Twitter
		/// credentials. A null or unlisted code drops nothing here. In every case the general check
		/// then chooses between Retry and LoginAgain.
		/// </summary>
		public FailureAction HandleTwitterFailure(string error, int? errorCode) {
			bool invalidAccessToken = false;
			if (errorCode != null) {
				switch (errorCode.Value) {
					case TwitterCredentials.ERROR_CODE_32:
					case TwitterCredentials.ERROR_CODE_64:
					case TwitterCredentials.ERROR_CODE_89:
					case TwitterCredentials.ERROR_CODE_135:
					case TwitterCredentials.ERROR_CODE_215:
					case TwitterCredentials.ERROR_CODE_231:
						invalidAccessToken = true;
						break;
					default:
						break;
				}
			}
			if (invalidAccessToken) {
				LogOut<TwitterCredentials>();
			}
			return HandleFailure();
		}
		
		/// <summary>
		/// Statuses in either case group remove Facebook and Twitter credentials and force
		/// LoginAgain. Every other status goes to the parameterless check, which can still return
		/// Retry.
		/// </summary>
		public FailureAction HandleFailure(ResponseStatus status) {
			bool loginAgain = false;
			switch (status) {
				case ResponseStatus.INVALID_ACCESS_TOKEN:
					loginAgain = true;
					break;
				case ResponseStatus.INVALID_CREDENTIALS:
				case ResponseStatus.DEVICE_NOT_VERIFIED:
				case ResponseStatus.DEVICE_BANNED:
				case ResponseStatus.OLD_VERSION:
				case ResponseStatus.WRONG_PARAMETERS:
					loginAgain = true;
					break;
				default:
					break;
			}
			if (loginAgain) {
				LogOutAll();
				return FailureAction.LoginAgain;
			}
			return HandleFailure();
		}

		/// <summary>
		/// Each credential type the user holds is dropped when its SDK reports no session. Retry is
		/// returned only if TurboNet is still authenticated after this pruning.
		/// </summary>
		public FailureAction HandleFailure() {
			User user = MonoSingleton<TurboNet>.instance.user;
			if (user != null) {

				// FacebookSDK.isSessionValid returns false outside Android device builds, so on
				// those builds any Facebook credentials are dropped here.
				if (user.GetCredentials<FacebookCredentials>() != null && !FacebookSDK.isSessionValid()) {
					LogOut<FacebookCredentials>();
				}

				if (user.GetCredentials<TwitterCredentials>() != null && !TwitterSDK.IsLoggedIn()) {
					LogOut<TwitterCredentials>();
				}
				
				if (user.GetCredentials<GooglePlayCredentials>() != null && !GameService.Binding.isPlayerAuthenticated) {
					LogOut<GooglePlayCredentials>();
				}

			}
			if (MonoSingleton<TurboNet>.instance.IsAuthenticated()) {
				return FailureAction.Retry;
			}
			else {
				LogOutAll();
				return FailureAction.LoginAgain;
			}
		}

		public void OnInvalidAccessToken(FacebookCredentials credentials) {
			LogOut<FacebookCredentials>();
		}

		public void OnInvalidAccessToken(TwitterCredentials credentials) {
			LogOut<TwitterCredentials>();
		}

		void LogOut<T> () where T : class, Credentials {
			MonoSingleton<TurboNet>.instance.LogOut<T>();
		}

		void LogOutAll () {
			MonoSingleton<TurboNet>.instance.LogOut<FacebookCredentials>();
			MonoSingleton<TurboNet>.instance.LogOut<TwitterCredentials>();
		}
	}
}
