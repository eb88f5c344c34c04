/*
 * A User subtype built from a Facebook login that adds nothing to the base.
 */
namespace Drasania.Net
{
	public class FacebookUser : User
	{
		public FacebookUser(string userId, string password, string username, string name, string gender, FacebookCredentials credentials) : base(userId, password, username, name, gender, credentials)
		{
		}
	}
}
