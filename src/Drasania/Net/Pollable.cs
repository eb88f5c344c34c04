namespace Drasania.Net
{
	/// <summary>
	/// Anything with requests in flight: its owner calls Poll every frame, and replies reach their
	/// callbacks only from inside Poll.
	/// </summary>
	public interface Pollable
	{
		void Poll();
	}
}
