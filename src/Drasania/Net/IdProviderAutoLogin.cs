/*
 * Runs an automatic sign-in through an identity provider as a Pollable task that ends when IsDone
 * turns true. Login stores the user's provider credentials and asks the subclass to authenticate,
 * and the subclass reports back through AuthenticationFinished. After a successful check, the
 * stored playerId is compared with the verified one, the friend manager is set, and a TurboNet
 * login is started whose callbacks either connect the user or handle the failure. Failures go
 * through TurboNet.instance.HandleFailure. A Retry result arms a timer, and Poll checks that timer
 * to run verification again and also polls the pending login.
 */
namespace Drasania.Net
{
	using System;
	using UnityEngine;

	public abstract class IdProviderAutoLogin<Credentials, ProviderLogin> : Pollable 
		where Credentials : IdProviderCredentials
		where ProviderLogin : IdProviderLogin<Credentials>
	{
		protected abstract string autoLoginName { get; }

		/// <summary>
		/// Delay between a failed attempt and the next re-verification, passed as the age limit to
		/// TimeUtil.IsUpToDate in Poll.
		/// </summary>
		private const float RetrySeconds = 5.0f;

		/// <summary>
		/// Set on every terminal path (logout, success, give-up) and never reset here, so one
		/// instance handles a single auto-login run.
		/// </summary>
		private bool done = false;
		private Credentials credentials = null; // leaked credentials, ideally we shouldn't store this field
		/// <summary>
		/// Non-null only while a TurboNet login request is in flight; Poll forwards to it, and both
		/// login callbacks clear it.
		/// </summary>
		private IdProviderLogin<Credentials> login = null;
		private string friendsFile = null;

		/// <summary>
		/// Armed together with lastRetryTime by ScheduleRetry and cleared by Poll just before it
		/// retries.
		/// </summary>
		private bool retryLogin = false;

		private DateTime lastRetryTime = default(DateTime);

		protected IdProviderAutoLogin()
		{
		}

		/// <summary>
		/// Requires the user to carry credentials of type Credentials, because the rest of the flow
		/// reads playerId and alias from them. The outcome arrives later through
		/// AuthenticationFinished, not as a return value.
		/// </summary>
		public void Login(User user, string friendsFile)
		{
			this.friendsFile = friendsFile;

			// We expect these cast to be successful as it is called by a service of known type
			credentials = user.GetCredentials<Credentials>();

			AuthenticateWithProvider();
		}

		// Subclasses should call this with the login result
		protected void AuthenticationFinished(bool loggedIn)
		{
			// When the provider reports no signed-in player, the TurboNet session for this
			// credential type is dropped and the run ends without retrying.
			if (loggedIn)
			{
				VerifyCredentialsFinished(this.VerifyCredentials());
			}
			else
			{
				Debug.LogWarning("TurboNet user has " + autoLoginName + " credentials but the user is not logged in to " + autoLoginName);
				TurboNet.instance.LogOut<Credentials>();
				done = true;
			}
		}

		/// <summary>
		/// Shared by the first authentication and by every timed retry from Poll, so the same
		/// checks run on each attempt.
		/// </summary>
		private void VerifyCredentialsFinished(CredentialsVerification verification)
		{
			bool success = verification.success;
			string playerId = verification.playerId;
			string playerAlias = verification.playerAlias;

			if (success)
			{
				try
				{
					// A different provider account than the one stored means the credentials no
					// longer match, so the session is logged out instead of switched.
					if (credentials.playerId != playerId)
					{
						Debug.LogWarning("User changed login from " + autoLoginName + " playerId=" + credentials.playerId + " to playerId=" + playerId + " and will now be logged out.");
						TurboNet.instance.LogOut<Credentials>();
						done = true;
						return;
					}

					// The friend manager is configured before the TurboNet login request is
					// created.
					SetTurboNetFriendManager(TurboNet.instance, friendsFile);

					bool updateNeeded = false;
					if (credentials.alias != playerAlias)
					{
						Debug.Log("User changed " + autoLoginName + " alias from " + credentials.alias + " to " + playerAlias + ".");
						updateNeeded = true;
					}

					if (updateNeeded || true)
					{
						LoginOnTurboNet();
					}
					else
					{
						AutoLoginFinished();
					}
				}
				catch (Exception e)
				{
					// Malformed response
					Debug.LogWarning("Invalid " + autoLoginName + " response: " + e);
					// Any exception in the steps above is treated as a failed verification and
					// falls through to the failure handling below.
					success = false;
				}
			}

			if (!success)
			{
				// Only Retry and LoginAgain are handled; any other FailureAction value takes no
				// action here.
				switch (TurboNet.instance.HandleFailure())
				{
					case FailureAction.Retry:
						ScheduleRetry();
						break;
					case FailureAction.LoginAgain:
						done = true;
						break;
				}
			}
		}

		private void LoginOnTurboNet()
		{
			// Synchronize login with TurboNet cache

			login = CreateLogin(TurboNet.instance.game, TurboNet.instance.gameVersion, TurboNet.instance.platform, credentials, TurboNetLoginSuccessful, TurboNetLoginFailed);
		}

		private void TurboNetLoginSuccessful(User user)
		{
			TurboNet turboNet = TurboNet.instance;
			login = null;

			// With no connected TurboNet user, tnUserId is null, so any returned userId such as
			// "42" differs and the session is logged out.
			string tnUserId = turboNet.user == null ? null : turboNet.user.userId;
			if (tnUserId != user.userId)
			{
				Debug.LogWarning("User changed login from userId=" + tnUserId + " to userId=" + user.userId + " and will now be logged out.");
				turboNet.LogOut<Credentials>();
				done = true;
				return;
			}

			// The user is connected before achievements are verified, and only then is the run
			// marked finished.
			turboNet.ConnectUser(user);

			ExternalAchievementService.instance.VerifyAchievements();

			AutoLoginFinished();
		}

		private void TurboNetLoginFailed(ResponseStatus status, string errorMessage)
		{
			login = null;

			FailureAction failureAction = TurboNet.instance.HandleFailure();
			if (failureAction == FailureAction.Retry)
			{
				// The server's error message is passed along only so the retry log line can
				// include it.
				ScheduleRetry(errorMessage);
			}
			else
			{
				Debug.LogWarning(autoLoginName + " auto login failed: " + errorMessage);
				done = true;
			}
		}

		private void AutoLoginFinished()
		{
			Debug.Log(autoLoginName + " auto login finished.");
			done = true;
		}

		private void ScheduleRetry(string message = "")
		{
			// A retry is armed only while TurboNet still holds a login for this credential type;
			// otherwise nothing is scheduled.
			if (TurboNet.instance.IsLoggedIn<Credentials>())
			{
				Debug.Log(autoLoginName + " auto login failed and will be retried in " + RetrySeconds + " seconds.\n" + message);

				retryLogin = true;
				lastRetryTime = DateTime.UtcNow;
			}
		}

		#region Pollable implementation

		public bool IsDone()
		{
			return done;
		}

		public void Poll()
		{
			// Retrying clears the flag first, so a new failure during re-verification can arm a
			// fresh retry with a new timestamp.
			if (retryLogin && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRetryTime, RetrySeconds))
			{
				retryLogin = false;
				VerifyCredentialsFinished(this.VerifyCredentials());
			}

			if (login != null)
			{
				login.Poll();
			}
		}

		#endregion

		/// <summary>
		/// The login returned here reports to TurboNetLoginSuccessful or TurboNetLoginFailed and is
		/// stored so Poll can drive it.
		/// </summary>
		protected abstract IdProviderLogin<Credentials> CreateLogin(string game, string gameVersion, string platform, Credentials credentials
			, AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish
			, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail);

		/// <summary>
		/// Returns its result synchronously; the playerId and playerAlias it returns are compared
		/// with the stored credentials.
		/// </summary>
		protected abstract CredentialsVerification VerifyCredentials();

		/// <summary>
		/// Ask for a refresh token if a id provider allows access to friends outside the app.
		/// </summary>
		protected abstract void SetTurboNetFriendManager(TurboNet instance, string friendsFile);

		/// <summary>
		/// Implementations must eventually call AuthenticationFinished, or the run never
		/// progresses.
		/// </summary>
		protected abstract void AuthenticateWithProvider();
	}

	/// <summary>
	/// Plain result holder built by VerifyCredentials implementations.
	/// </summary>
	public class CredentialsVerification
	{
		public bool success;
		public string playerId;
		public string playerAlias;

		public CredentialsVerification(bool success, string playerId, string playerAlias)
		{
			this.success = success;
			this.playerId = playerId;
			this.playerAlias = playerAlias;
		}
	}
}
