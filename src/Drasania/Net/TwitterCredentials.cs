namespace Drasania.Net
{
	/// <summary>
	/// Holds the Twitter identity and OAuth tokens; every property can be set after construction.
	/// </summary>
	public class TwitterCredentials : Credentials
	{
		// Twitter API error codes that mean the stored token no longer works (FailureSolver).
		public const int ERROR_CODE_32 = 32;	// could not authenticate you
		public const int ERROR_CODE_64 = 64;	// account suspended
		public const int ERROR_CODE_89 = 89;	// invalid or expired token
		public const int ERROR_CODE_135 = 135;	// timestamp out of bounds
		public const int ERROR_CODE_215 = 215;	// bad authentication data
		public const int ERROR_CODE_231 = 231;	// login verification needed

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
