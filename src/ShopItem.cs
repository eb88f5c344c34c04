using UnityEngine;

/// <summary>
/// Main-menu entry leading to the bike and rider shops; hidden while the shops are hidden for new
/// players, and never removed.
/// </summary>
public class ShopItem : MainMenuItem
{
	public ShopItem() : base("shop")
	{
		title = Language.GetTranslatedText("MENU_MAIN_SHOPCARD_TITLE");
	}

	public override bool shouldNeverBeRemoved
	{
		get { return true; }
	}

	public override MainMenuCard InstantiateCard()
	{
		ShopCard original = Resources.Load<ShopCard>("MainMenuCards/ShopCard");
		ShopCard shopCard = Object.Instantiate(original);
		shopCard.Setup(this);
		return shopCard;
	}
}
