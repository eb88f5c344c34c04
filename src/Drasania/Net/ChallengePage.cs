using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// One page of challenges; cursor asks for the next page (null on the last one).
	/// </summary>
	public class ChallengePage
	{
		public List<Challenge> challenges;
		public string cursor;
	}
}
