namespace Drasania.Net
{
	/// <summary>
	/// How a refresh of a FileCached item ended.
	/// </summary>
	public enum FileCacheStatus
	{
		// The item is up to date (from the server, or still fresh on disk).
		Success,
		// The last request failed a moment ago; call Refresh again later.
		Retrying,
		// The server could not be reached; the old item, if any, is kept.
		ConnectionFailed,
		// The server answered with an error, or the reply could not be read or saved.
		Failure,
	}
}
