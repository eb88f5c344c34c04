/*
 * Logs into the game server with Twitter credentials: the constructor posts the Twitter id, the
 * token pair and the time zone to "login/twitter". HandleTNResponse then either builds a
 * TwitterUser for onFinish or reports a status and message to onFail.
 */
using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	public class TwitterLogin : AbstractLogin<TwitterCredentials, TwitterUser>
	{
		/// <summary>
		/// A static dictionary, so every TwitterLogin instance writes into the same parameter map.
		/// </summary>
		protected static readonly IDictionary<string, object> parameters = new Dictionary<string, object>();

		public TwitterLogin(
				string game,
				string gameVersion,
				string platform,
				TwitterCredentials credentials,
				LoginFinishedDelegate onFinish,
				LoginFailedDelegate onFail)
			: base(game, gameVersion, platform,
				credentials,
				onFinish,
				onFail)
		{
			parameters["twitterId"] = credentials.twitterId;
			parameters["accessToken"] = credentials.accessToken;
			parameters["accessTokenSecret"] = credentials.accessTokenSecret;
			parameters["timeZone"] = TimeUtil.TimeZoneString;

			// The credentials and both callbacks are captured in the lambda because
			// HandleTNResponse is static.
			requestHandler.SendRequest("login/twitter", parameters, (responseData, success, status) => HandleTNResponse(responseData, success, status, credentials, onFinish, onFail));
		}

		private static void HandleTNResponse(
			IDictionary<string, object> responseData,
			bool success,
			ResponseStatus status,
			TwitterCredentials credentials,
			LoginFinishedDelegate onFinish,
			LoginFailedDelegate onFail)
		{
			if (success) // 200.
			{
				TwitterUser user;
				try
				{
					var userId = responseData.GetRequiredValue<string>("userId");
					var password = responseData.GetRequiredValue<string>("password");
					var name = responseData.GetRequiredValue<string>("name");
					var username = responseData.GetValue<string>("username", null);
					// The server's Twitter id and handle overwrite the caller's credentials object
					// in place, so the caller sees the updated values too.
					credentials.twitterId = responseData.GetRequiredValue<string>("twitterId");
					credentials.twitterHandle = responseData.GetRequiredValue<string>("twitterHandle");

					UnityEngine.Debug.Log("Logged in " + name + " with twitterHandle = " + credentials.twitterHandle + ", twitterId = " + credentials.twitterId +  " and userId = " + userId);

					user = new TwitterUser(userId, password, username, name, credentials);
				}
				catch (Exception exc)
				{
					UnityEngine.Debug.LogException(exc);

					// Any missing required field ends the login as INVALID_RESPONSE, and onFinish
					// is not called.
					onFail(ResponseStatus.INVALID_RESPONSE, exc.Message);
					return;
				}

				onFinish(user);
			}
			else // Failed.
			{
				var errorMessage = responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
				UnityEngine.Debug.LogWarning("Could not log in with"
					+ " twitterId = " + credentials.twitterId
					+ "\ndue to: " + status + " " + errorMessage);
				onFail(status, errorMessage);
			}
		}
	}
}
