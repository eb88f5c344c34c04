namespace Drasania.Net
{
	/// <summary>
	/// Holds the Twitter identity and OAuth tokens; every property can be set after construction.
	/// </summary>
	public class TwitterCredentials : Credentials
	{
		public TwitterCredentials(string twitterId,
								  string twitterHandle,
								  string accessToken,
								  string accessTokenSecret)
		{
			this.twitterId = twitterId;
			this.twitterHandle = twitterHandle;
			this.accessToken = accessToken;
			this.accessTokenSecret = accessTokenSecret;
		}

		public string twitterId { get; set; }

		public string twitterHandle { get; set; }
		
		public string accessToken { get; set; }

		public string accessTokenSecret { get; set; }
	}
}
