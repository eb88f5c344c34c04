namespace Rewards
{
	/// <summary>
	/// Something a race, item or level pays out; OnReward credits it to the wallet or profile.
	/// </summary>
	public interface Reward
	{
		void OnReward(string logText = "", bool saveNow = true);
	}
}
