/// <summary>
/// Main-menu card holding the bike shop and rider shop buttons (a UnifiedShopCard).
/// </summary>
public class ShopCard : MainMenuCard
{
	public UnifiedShopCard unifiedShopCard;

	public override void Setup(MainMenuItem item)
	{
		base.Setup(item);
		if (unifiedShopCard != null)
		{
			unifiedShopCard.mainMenuShopCard = this;
		}
	}

	/// <summary>
	/// A shop was opened from this card: the menu keeps its place and the card is no longer new.
	/// </summary>
	public void OnEnterShop()
	{
		if (mainMenu != null)
		{
			mainMenu.SaveScrollPosition(item);
		}
		MonoSingleton<GameProgress>.instance.PlayItem(item);
	}
}
