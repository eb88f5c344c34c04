using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// One HTTP request as HTTPRequestHandler sees it: RealWWW wraps the engine's WWW, the other
	/// implementations are fakes for tests.
	/// </summary>
	public interface IWWW
	{
		string text { get; }
		string error { get; }
		string url { get; }
		bool isDone { get; }
		byte[] bytes { get; }
		Dictionary<string, string> responseHeaders { get; }
		UnityEngine.WWW www { get; }
	}
}
