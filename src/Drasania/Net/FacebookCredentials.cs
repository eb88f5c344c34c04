/*
 * Holds a Facebook user's ids, access token and profile fields, and fills them from Graph API
 * requests. Both fetch methods copy the token into the given request handler before sending. Each
 * then reports through its delegate whether parsing succeeded, an error message when the request
 * failed, and whether the token was still valid.
 */
namespace Drasania.Net
{
	public class FacebookCredentials : Credentials
	{
		public delegate void FetchFacebookIdFinished(bool success, FacebookCredentials credentials, string errorMessage, bool validAccessToken);
		public delegate void FetchFacebookAppIdFinished(bool success, string facebookAppId, string errorMessage, bool validAccessToken);

		public FacebookCredentials(string accessToken)
		{
			this.accessToken = accessToken;
		}

		public FacebookCredentials(string globalFacebookId, string appFacebookId, string accessToken, string name, string gender)
		{
			this.globalFacebookId = globalFacebookId;
			this.appFacebookId = appFacebookId;
			this.accessToken = accessToken;
			this.name = name;
			this.gender = gender;
		}

		public string globalFacebookId { get; private set; }
		public string appFacebookId { get; private set; }
		public string accessToken { get; set; }
		public string name { get; private set; }
		public string gender { get; private set; }

		/// <summary>
		/// Prefers the app id and falls back to the global id, so credentials built from a token
		/// alone give null until FetchFacebookId succeeds.
		/// </summary>
		public string facebookId { get { return appFacebookId ?? globalFacebookId; } }

		public void FetchFacebookId(FBGraphRequestHandler fbRequestHandler, FetchFacebookIdFinished onFinish)
		{
			// The handler's token is overwritten, so the request always uses this instance's
			// current token.
			fbRequestHandler.accessToken = accessToken;
			fbRequestHandler.SendRequest("me?fields=id,name,gender", (responseData, success, validAccessToken) =>
			{
				string errorMessage = null;
				if (success)
				{
					try
					{
						appFacebookId = responseData.GetRequiredValue<string>("id");
						name = responseData.GetRequiredValue<string>("name");
						// Gender is read without the required check, so a profile lacking it still
						// succeeds.
						gender = responseData.GetValue<string>("gender");
					}
					catch (System.Exception e)
					{
						// A missing id or name becomes a failure with a null errorMessage, and any
						// field assigned before the exception stays set.
						success = false;
						UnityEngine.Debug.LogException(e);
					}
				}
				else
				{
					errorMessage = responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
				}
				// The callback receives this same instance, now filled in on success.
				onFinish(success, this, errorMessage, validAccessToken);
			});
		}

		public void FetchFacebookAppId(FBGraphRequestHandler fbRequestHandler, FetchFacebookAppIdFinished onFinish)
		{
			fbRequestHandler.accessToken = accessToken;
			fbRequestHandler.SendRequest("app?fields=id", (responseData, success, validAccessToken) =>
			{
				string errorMessage = null;
				string appId = null;
				if (success)
				{
					try
					{
						// The app id is only passed to the callback and never stored here; it
						// stays null on every failure path.
						appId = responseData.GetRequiredValue<string>("id");
					}
					catch (System.Exception e)
					{
						success = false;
						UnityEngine.Debug.LogException(e);
					}
				}
				else
				{
					errorMessage = responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
				}
				onFinish(success, appId, errorMessage, validAccessToken);
			});
		}
	}
}
