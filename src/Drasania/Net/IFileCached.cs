namespace Drasania.Net
{
	/// <summary>
	/// The non-generic side of FileCached&lt;Item&gt; that a FileCacheListener talks to.
	/// </summary>
	public interface IFileCached
	{
		void Poll();
		void RemoveListener(FileCacheListener listener);
	}
}
