namespace Drasania.Net
{
	/// <summary>
	/// The format a FileCached item is stored in. Every cache keeps the server's JSON reply.
	/// </summary>
	public enum FileCacheType
	{
		JSON,
	}
}
