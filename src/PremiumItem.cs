/*
 * Premium entry with id and title premium. Its card is instantiated from the PremiumCard prefab,
 * set up, stored in card and returned.
 */
using UnityEngine;

public class PremiumItem : MainMenuItem
{
	public PremiumItem() : base("premium")
	{
        title = "premium";
	}

    public override MainMenuCard InstantiateCard()
    {
        PremiumCard prefab = Resources.Load<PremiumCard>("MainMenuCards/PremiumCard");
        card = UnityEngine.Object.Instantiate<PremiumCard>(prefab);
        card.Setup(this);
        return card;
    }
}
