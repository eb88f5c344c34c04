using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// Friend manager for Game Center and Google Play, which share no friend list with the game:
	/// it never has friends and never sends a request.
	/// </summary>
	public class DummyFriendManager : Pollable
	{
		public User user;

		private readonly List<string> friendIds = new List<string>();

		public DummyFriendManager(User user)
		{
			this.user = user;
		}

		public IList<string> GetFriendIds()
		{
			return friendIds;
		}

		public void Poll()
		{
		}
	}
}
