using UnityEngine;

/// <summary>
/// The premium offer as a jam menu card. It sits on the same object as the main menu's
/// PremiumCard, which does the buying and removing; this part is enabled only in the jam menu
/// (PremiumCard.Setup disables it on the main menu).
/// </summary>
public class JamCardPremium : JamCardBase
{
    /// <summary>
    /// Width the card takes in the menu's grid; the other cards slide back by this much when it is
    /// removed.
    /// </summary>
    public float gridItemWidth;

    public void Init(JamMenu jamMenu)
    {
        this.jamMenu = jamMenu;
        id = "premium";
        enabled = true;

        // Without a width of its own the card takes the size it has as a grid item.
        DynamicGridItem gridItem = GetComponent<DynamicGridItem>();
        if (gridItemWidth <= 0f && gridItem != null)
        {
            gridItemWidth = gridItem.width;
        }
    }
}
