/// <summary>
/// Main-menu card for quickplay, with one play button per difficulty.
/// </summary>
public class QuickplayCard : MainMenuCard
{
	public QuickplayItem quickplayItem;

	public override void Setup(MainMenuItem item)
	{
		base.Setup(item);
		quickplayItem = item as QuickplayItem;
	}

	public void OnClickPlayEasy()
	{
		Play(QuickplayItem.Difficulty.Easy);
	}

	public void OnClickPlayMedium()
	{
		Play(QuickplayItem.Difficulty.Medium);
	}

	public void OnClickPlayHard()
	{
		Play(QuickplayItem.Difficulty.Hard);
	}

	/// <summary>
	/// Each of the three difficulty buttons ends up here, so the interaction check and the order of
	/// steps below apply to all of them.
	/// </summary>
	private void Play(QuickplayItem.Difficulty difficulty)
	{
		// A tap while interactions are blocked does nothing: no scroll position is saved and no
		// race starts.
		if (!areInteractionsAllowed)
		{
			return;
		}
		// The scroll position is saved first, before StartLevel can begin loading the race.
		mainMenu.SaveScrollPosition(quickplayItem);
		quickplayItem.StartLevel(difficulty);
	}
}
