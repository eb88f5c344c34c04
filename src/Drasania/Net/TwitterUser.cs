/*
 * Gives the generic User type a Twitter-specific credentials constructor.
 */
namespace Drasania.Net
{
	public class TwitterUser : User
	{
		public TwitterUser(string userId, string password, string username, string name, TwitterCredentials credentials)
			: base(userId, password, username, name, credentials)
		{
		}
	}
}
