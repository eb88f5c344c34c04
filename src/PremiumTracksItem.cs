using UnityEngine;

/// <summary>
/// Main-menu entry for the weekly premium tracks, shown once the player has unlocked a week. It
/// stays on the menu; a win pays the rewards of the track raced.
/// </summary>
public class PremiumTracksItem : MainMenuItem
{
	public PremiumTracksItem() : base("premium-tracks")
	{
		title = Language.GetTranslatedText("MENU_MAIN_PREMIUMTRACKSCARD_TITLE");
	}

	public override bool shouldNeverBeRemoved
	{
		get { return true; }
	}

	public void OnFinishedTrack(bool won)
	{
		if (won)
		{
			Complete();
		}
	}

	public override MainMenuCard InstantiateCard()
	{
		PremiumTracksCard original = Resources.Load<PremiumTracksCard>("MainMenuCards/PremiumTracksCard");
		PremiumTracksCard premiumTracksCard = Object.Instantiate(original);
		premiumTracksCard.Setup(this);
		return premiumTracksCard;
	}
}
