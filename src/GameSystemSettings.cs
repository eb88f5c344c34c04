using Drasania.Net;

/// <summary>
/// Options for one race, handed to GameSystem.StartLevel.
/// </summary>
public class GameSystemSettings
{
	/// <summary>
	/// Set while a boss's own replay is watched from the boss encyclopedia.
	/// </summary>
	public static bool isReplayingBoss;

	/// <summary>
	/// Set for leaderboard races that give no rewards; finishing one completes nothing.
	/// </summary>
	public static bool isPlayingOnLeaderboardNoReward;

	public bool isPlayingAgainstMyself;
	public bool isWatchingReplay;
	public bool isPlayingOnLeaderboard;
	public bool isPlayingMultiplePeople;
	public bool isPlayingNationOrRegion;
	public bool shouldFollowTheFastestReplay;
	public bool isEditor;
	public bool isTestingBackground;
	public bool areBikesEnabled = true;
	public bool areItemsEnabled = true;
	public JamEvent evnt;
}
