using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// Associates the user with a Facebook account. This way the user can log in with either their
	/// user ID / password combo or Facebook.
	/// 
	/// This class extends Pollable, which needs to have its Poll-function called on a regular
	/// basis to keep the login process working.
	/// </summary>
	public class AttachFacebook : Pollable
	{
		public delegate void FinishedDelegate(FacebookCredentials credentials);
		public delegate void FailedDelegate(ResponseStatus status, string errorMessage);
		public TNRequestHandler requestHandler;

		public AttachFacebook(string game, string gameVersion, string platform, User user, FacebookCredentials credentials,
			bool takeOverAccountLogin, FinishedDelegate onFinish, FailedDelegate onFail)
		{
			// Sent with the user's credentials, so the server can link the account to this user.
			requestHandler = new TNRequestHandler(game, gameVersion, platform, "0.7", user.userId, user.password);

			IDictionary<string, object> parameters = new Dictionary<string, object>();
            // When appFacebookId is set it is sent instead of the global id. Only one of the two
            // is sent.
            if (credentials.appFacebookId == null)
            {
                parameters["facebookId"] = credentials.globalFacebookId;
            }
            else
            {
                parameters["appFacebookId"] = credentials.appFacebookId;
            }
            parameters["accessToken"] = credentials.accessToken;
			parameters["facebookApi"] = "2.0";
			// Passed as a bool. The form encodes it with ToString().
			parameters["takeOverAccountLogin"] = takeOverAccountLogin;
			requestHandler.SendRequest("login/attach/facebook", parameters,
                delegate (IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
					// The credentials are captured so onFinish gets back the same object that was
					// sent.
					HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
				}, null, null);
        }

		private static void HandleTNResponse(IDictionary<string, object> responseData, bool success,
			ResponseStatus status, FacebookCredentials credentials, FinishedDelegate onFinish, FailedDelegate onFail)
		{
			// This holds the id for log lines, not the server's error.
			string errorMessage = string.Empty;
			if (credentials.appFacebookId == null)
            {
				errorMessage = "globalFacebookId = " + credentials.globalFacebookId;
            }
            else
            {
				errorMessage = "appFacebookId = " + credentials.appFacebookId;
            }

			if (success)
			{
				UnityEngine.Debug.Log("Attached " + errorMessage);
				onFinish(credentials);
			}
			else 
			{
				// If the server reply has no "errorMessage", a fixed placeholder is passed to
				// onFail instead.
				string value = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
				UnityEngine.Debug.LogWarning("Couldn't attach Facebook user " + errorMessage
					+ "\ndue to: " + status + " " + value);
				onFail(status, value);
			}
		}
		
		/// <summary>
		/// Must be called each frame, otherwise the responses will never get delivered.
		/// </summary>
		public void Poll()
		{
			requestHandler.Poll();
		}

	}
}
