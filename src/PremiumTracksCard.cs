/// <summary>
/// Main-menu card that opens the list of unlocked premium tracks.
/// </summary>
public class PremiumTracksCard : TimeAttackCard
{
	protected override bool isPremiumTracks
	{
		get { return true; }
	}

	/// <summary>
	/// After buying premium: the card appears locked and its lock shrinks away.
	/// </summary>
	public void PlayUnlockedAnimation()
	{
		ShowLockedRoot();
		AnimateLock(null);
	}
}
