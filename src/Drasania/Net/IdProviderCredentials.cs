/*
 * Credentials for identity providers: a base class holding the provider's player id and alias, and
 * Game Center, Google Play and GameCircle subclasses that differ only in the provider display name
 * they return.
 */
namespace Drasania.Net
{
	public abstract class IdProviderCredentials : Credentials 
	{
		public IdProviderCredentials(string playerId, string name)
		{
			this.playerId = playerId;
			// The constructor's name argument is kept as alias, which login code sends to the
			// server as "name".
			this.alias = name;
		}

		public string playerId { get; set; }
		public string alias { get; set; }
		/// <summary>
		/// Display text used in log lines and in user-facing login and attach messages.
		/// </summary>
		public abstract string providerName { get; }
	}

	public class GameCenterCredentials : IdProviderCredentials
	{
		public GameCenterCredentials(string playerId, string alias) : base(playerId, alias) {}

		public override string providerName
		{
			get { return "Game Center"; }
		}
	}

	public class GooglePlayCredentials : IdProviderCredentials
	{
		public GooglePlayCredentials(string playerId, string alias) :  base(playerId, alias) {}
		
		public override string providerName
		{
			get { return "Google Play"; }
		}
	}

	public class GameCircleCredentials : IdProviderCredentials
	{
		public GameCircleCredentials(string playerId, string name) :  base(playerId, name) {}
		
		public override string providerName
		{
			get { return "GameCircle"; }
		}
	}
}
