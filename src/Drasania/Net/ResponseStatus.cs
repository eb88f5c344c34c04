namespace Drasania.Net
{
	/// <summary>
	/// The "result" of a server reply, parsed case-insensitively by name (TNRequestHandler), plus
	/// the client-side WWW_ERROR and INVALID_RESPONSE.
	/// </summary>
	public enum ResponseStatus
	{
		SUCCESS,
		// Same value as SUCCESS: a few requests test for OK, and the server answers "SUCCESS".
		OK = SUCCESS,
		FAILED,
		WWW_ERROR,
		INVALID_RESPONSE,
		INVALID_ACCESS_TOKEN,
		INVALID_CREDENTIALS,
		BELONGS_TO_OTHER_USER,
		USER_MESSAGE,
		WRONG_PARAMETERS,
		OLD_VERSION,
		DEVICE_BANNED,
		DEVICE_NOT_VERIFIED,
	}
}
