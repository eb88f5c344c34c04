using UnityEngine;

/// <summary>
/// Main-menu entry offering the starter pack to new players during their first day. Buying the
/// pack opens and completes it.
/// </summary>
public class StarterPackItem : MainMenuItem
{
	public bool isOpened { get; private set; }

	public StarterPackItem() : base("starter-pack")
	{
		title = Language.GetTranslatedText("MENU_MAIN_STARTERPACKCARD_TITLE");
	}

	/// <summary>
	/// The pack was bought: its card shows it opened until the menu is rebuilt without it.
	/// </summary>
	public void SetOpened()
	{
		isOpened = true;
		if (card != null)
		{
			card.UpdateState();
		}
	}

	public override MainMenuCard InstantiateCard()
	{
		StarterPackCard original = Resources.Load<StarterPackCard>("MainMenuCards/StarterPackCard");
		StarterPackCard starterPackCard = Object.Instantiate(original);
		starterPackCard.Setup(this);
		return starterPackCard;
	}
}
