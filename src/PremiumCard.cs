/*
 * Card that offers premium and goes away when the player declines. It also goes away, checked
 * every frame, once premium is owned while no scene is loading and no popup is active. Disappear
 * runs its exit transition once, then removes the card from the main menu and, when the jam card
 * is enabled, from the jam menu.
 */
using UnityEngine;

public class PremiumCard : MainMenuCard
{
    [SerializeField]
    private JamCardPremium   jamCard;

    private bool    isDisappearing;

    public override void    Setup(MainMenuItem item)
    {
        jamCard.enabled = false;
        base.Setup(item);
    }

    public void             OnClickNoThanks()
    {
        if (mainMenu != null)
        {
            Premium.ClickNoThanksMain();
        }

        if (jamCard.enabled)
        {
            Premium.ClickNoThanksJam();
        }

        Disappear();
    }

    private void            Disappear()
    {
        if (isDisappearing)
            return;

        isDisappearing = true;
        TransitionOut(() =>
            {
                if (mainMenu != null)
                {
                    mainMenu.RemoveCard(item);
                }
                if (jamCard.enabled)
                {
                    jamCard.jamMenu.RemovePremiumCardAnimated();
                }
            });
    }

    public void             OnClickBuy()
    {
        PremiumPopup.Show();
    }

    private void            Update()
    {
        if((Premium.hasPremium) && !SceneLoader.isLoading && !MonoSingleton<PopupSystem>.instance.IsActive())
        {
            Disappear();
        }
    }
}
