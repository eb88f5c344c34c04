/*
 * Logs in to the game server with Facebook credentials as soon as the object is constructed. The
 * constructor fills the parameters dictionary with one id, the token, the API version and the time
 * zone, then sends it through the base class's request handler. HandleTNResponse turns the reply
 * into a FacebookUser for onFinish, or calls onFail. A successful login may also set the voice
 * gender in Config.
 */
using System.Collections.Generic;

namespace Drasania.Net
{
	public class FacebookLogin : AbstractLogin<FacebookCredentials, FacebookUser>
	{
		public FacebookLogin(string game, string gameVersion, string platform, FacebookCredentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail) : base(game, gameVersion, platform, credentials, onFinish, onFail)
		{
			// Only one id key is sent: appFacebookId when known, otherwise the global id under the
			// key facebookId.
			if (credentials.appFacebookId == null)
				parameters["facebookId"] = credentials.globalFacebookId;
			else
				parameters["appFacebookId"] = credentials.appFacebookId;

			parameters["accessToken"] = credentials.accessToken;
			parameters["facebookApi"] = "2.0";
			parameters["timeZone"] = TimeUtil.TimeZoneString;

			// parameters is a field initializer, which C# runs before the base constructor, so the
			// dictionary already exists here.
			requestHandler.SendRequest("login/facebook", parameters, (responseData, success, status) =>
			{
				HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
			});
		}

		private static void HandleTNResponse(IDictionary<string, object> responseData, bool success, ResponseStatus status, FacebookCredentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail)
		{
			string facebookIdLog = string.Empty;
			if (credentials.appFacebookId == null)
				facebookIdLog = "globalFacebookId=" + credentials.globalFacebookId;
			else
				facebookIdLog = "appFacebookId=" + credentials.appFacebookId;

			if (success)
			{
				FacebookUser user;
				try
				{
					string userId = responseData.GetRequiredValue<string>("userId");
					string password = responseData.GetRequiredValue<string>("password");
					string name = responseData.GetRequiredValue<string>("name");
					string username = responseData.GetValue<string>("username");
					// The server's gender wins; the gender fetched from Facebook is the fallback.
					string gender = responseData.GetValue<string>("gender", credentials.gender);
					UnityEngine.Debug.Log("Logged in " + name + " with " + facebookIdLog + " and userId=" + userId + " username=" + username);

					Config config = Config.instance;
					// Once the user has set the voice, login leaves it alone; any other gender,
					// including null, picks the non-male voice.
					if (!config.hasConfiguredVoiceGender)
						config.useMaleVoice = gender == "male";

					user = new FacebookUser(userId, password, username, name, gender, credentials);
				}
				catch (System.Exception e)
				{
					UnityEngine.Debug.LogException(e);
					// A missing userId, password or name is reported as INVALID_RESPONSE, and
					// onFinish is not called.
					onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
					return;
				}
				// onFinish runs outside the try, so an exception it throws is not turned into a
				// login failure.
				onFinish(user);
			}
			else
			{
				string message = responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
				UnityEngine.Debug.LogWarning("Could not log in with " + facebookIdLog + "\ndue to: " + status + " " + message);
				onFail(status, message);
			}
		}

		/// <summary>
		/// One dictionary per login, so no id from an earlier login is sent along.
		/// </summary>
		protected readonly IDictionary<string, object> parameters = new Dictionary<string, object>();
	}
}
