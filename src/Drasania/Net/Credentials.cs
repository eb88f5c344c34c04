namespace Drasania.Net
{
	/// <summary>
	/// A sign-in method linked to a User (Facebook, Twitter, an id provider); User keeps at most one
	/// per concrete type.
	/// </summary>
	public interface Credentials
	{
	}
}
