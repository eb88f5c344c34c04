namespace Drasania.Net
{
	/// <summary>
	/// The state of the cached file when a refresh result is delivered.
	/// </summary>
	public enum FileCacheFileStatus
	{
		NoFile,
		Cached,
		// A new item differing from the previous one has just arrived from the server.
		Updated,
	}
}
