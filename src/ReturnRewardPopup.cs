/*
 * Reward popup for returning players. It flies the gold and rocket amounts from its own icons into
 * the top bar and then closes itself.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReturnRewardPopup : Popup
{
    public Transform goldTransform;
    public Transform rocketTransform;
    public List<ParticleSystem> particleSystems;
    
    private int goldAmount;
    private int rocketAmount;

    /// <summary>
    /// Must be called before collecting, otherwise both amounts are zero.
    /// </summary>
    public void Init(int goldAmount, int rocketAmount)
    {
        this.goldAmount   = goldAmount;
        this.rocketAmount = rocketAmount;
    }

    private void OnClickCollect()
    {
        if (TopBar.hasInstance)
        {
            var currency = TopBar.instance.topBarCurrency;
            currency.gameObject.SetActive(true);

            var goldAnimation = currency.goldRewardAnimation;
            // Each currency animation refreshes the money display and plays the buy sound when it
            // lands, so both happen once per currency.
            goldAnimation.Animate(
                TopBarCurrencyAnimation.CurrencyType.Gold, goldAmount, goldTransform.position, 
                () => {
                    TopBar.instance.RefreshMoney(true);
                    MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
                }
            );
            
            var rocketAnimation = currency.rocketRewardAnimation;
            rocketAnimation.Animate(
                TopBarCurrencyAnimation.CurrencyType.Rocket, rocketAmount, rocketTransform.position, 
                () => {
                    TopBar.instance.RefreshMoney(true);
                    MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
                }
            );
        }
        
        // Particles play and the popup closes right away, without waiting for the top-bar
        // animations. This step also runs when there is no top bar.
        foreach (var particleSystem in particleSystems) particleSystem.Play();
        
        OnClickBack();
    }    
}
