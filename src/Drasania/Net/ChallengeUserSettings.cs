namespace Drasania.Net
{
	/// <summary>
	/// The player's challenge settings (pvp/getchallengeusersettings).
	/// </summary>
	public class ChallengeUserSettings
	{
		public bool isTauntEnabled;
	}
}
