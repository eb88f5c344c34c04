using UnityEngine;

/// <summary>
/// Main-menu entry for time attack: the completed career tracks, raced against the player's own
/// best replay. It stays on the menu; a win pays the rewards of the track raced, which the time
/// attack list sets on the item before the race.
/// </summary>
public class TimeAttackItem : MainMenuItem
{
	public TimeAttackItem(string id, params string[] requirements) : base(id)
	{
		requirementIds = requirements;
		title = Language.GetTranslatedText("MENU_MAIN_TIMEATTACKCARD_TITLE");
	}

	public override bool shouldNeverBeRemoved
	{
		get { return true; }
	}

	public override MainMenuCard InstantiateCard()
	{
		TimeAttackCard original = Resources.Load<TimeAttackCard>("MainMenuCards/TimeAttackCard");
		TimeAttackCard timeAttackCard = Object.Instantiate(original);
		timeAttackCard.Setup(this);
		return timeAttackCard;
	}
}
