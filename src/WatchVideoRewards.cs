/// <summary>
/// What a fully watched rewarded video pays: cash and XP on the end screen, cash in the Get Cash
/// popup.
/// </summary>
public static class WatchVideoRewards
{
	public static readonly int endscreenXpReward = 250;
	public static readonly int endscreenCashReward = 100;
	public static readonly int cashPopupReward = 150;
}
