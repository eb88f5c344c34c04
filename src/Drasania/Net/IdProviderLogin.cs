/*
 * A TurboNet login keyed on an identity-provider account. Constructing it sends the request right
 * away, with the provider player id, alias and time zone. The reply handler then calls either the
 * finish callback with a built User or the fail callback with a status and message.
 */
namespace Drasania.Net
{
	using System.Collections.Generic;
	using UnityEngine;

	public class IdProviderLogin<Credentials> : AbstractLogin<IdProviderCredentials, User> 
		where Credentials : IdProviderCredentials
	{
		/// <summary>
		/// Request fields sent to loginServlet; protected so subclasses can add entries, though the
		/// request is sent within this constructor.
		/// </summary>
		protected readonly IDictionary<string, object> parameters = new Dictionary<string, object>();
		public string providerName { get; private set; }

		public IdProviderLogin(string loginServlet, string game, string gameVersion, string platform, Credentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail)
			: base(game, gameVersion, platform, credentials, onFinish, onFail)
		{
			providerName = credentials.providerName;

			parameters["playerId"] = credentials.playerId;
			parameters["name"] = credentials.alias;
			parameters["timeZone"] = TimeUtil.TimeZoneString;

			// The request is sent from the constructor, so creating the object starts the login;
			// the lambda captures the credentials and callbacks for the reply.
			requestHandler.SendRequest(loginServlet, parameters, (responseData, success, status) =>
			{
				HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
			});
		}
		
		private void HandleTNResponse(IDictionary<string, object> responseData, bool success, ResponseStatus status, Credentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail)
		{
			if (success)
			{
				User user;
				// userId, password and name are read as required, while username and gender fall
				// back to null.
				try
				{
					string userId = responseData.GetRequiredValue<string>("userId");
					string password = responseData.GetRequiredValue<string>("password");

					string name = responseData.GetRequiredValue<string>("name");

					// Backwards compatibility - older TN backends will not return username
					string username = responseData.GetValue<string>("username", null);
					string gender = responseData.GetValue<string>("gender", null);

					Debug.Log("Logged in " + username + " with " + providerName + " PlayerId = " + credentials.playerId);
					
					user = new User(userId, password, username, name, gender, credentials);
				}
				catch (System.Exception e)
				{
					// Any exception while reading the reply is reported as INVALID_RESPONSE, and
					// onFinish is not called.
					Debug.LogException(e);
					onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
					return;
				}
				
				onFinish(user);
			}
			else
			{
				// When the server omits errorMessage, the fallback text is what reaches the log
				// and onFail.
				string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
				Debug.LogWarning("Could not log in with " + providerName + " PlayerId = " + credentials.playerId + "\ndue to: " + status + " " + message);
				onFail(status, message);		// onFail implementation has to handle null message in case of ResponseStatus.USER_MESSAGE
			}
		}
	}
}
