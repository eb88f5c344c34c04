/*
 * Premium subscription popup. It shows the localized price once the store is ready and starts the
 * purchase. After a successful buy it plays a short celebration, then reloads the menu scene to
 * unlock premium content. Labels are built in Awake and rebuilt from Update whenever the store's
 * initialized flag differs from the value cached at the last build. An info panel is toggled
 * through an animator bool, and its state is kept in a field so OnEnter can reapply it.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.GameCenter;

public class PremiumPopup : Popup {
    private Client client;

    [SerializeField]
    private ParticleSystem purchaseParticles;
    [SerializeField]
    private TurboLabel     subscribeButtonLabel;
    [SerializeField]
    private Animator       animator;
    [SerializeField]
    private TurboLabel     shortInfo;
    [SerializeField]
    private TurboLabel     longInfo;

    /// <summary>
    /// Kept so OnEnter can hand the last info-panel state back to the animator.
    /// </summary>
    private bool showInfo;
    /// <summary>
    /// The store state when the labels were last built. Update compares it each frame to catch the
    /// store finishing initialization.
    /// </summary>
    private bool arePurchasesInitialized;

    public static PremiumPopup Show()
    {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumPopup>("PremiumPopup");
        MonoSingleton<PopupSystem>.instance.Push(popup);
        
        return popup;
    }
    
    private void Awake()
    {
        UpdateLabels();
    }

    private void UpdateLabels()
    {
        arePurchasesInitialized = MonoSingleton<Purchases>.instance.isInitialized;
        if (arePurchasesInitialized)
        {
            var product       = RealMoneyItems.premium.product;
            var priceString   = product.metadata.localizedPriceString;
            
            subscribeButtonLabel.text = Language.GetTranslatedText("POPUP_PREMIUM_BUTTON_SUBSCRIBE", priceString);
            shortInfo.text            = Language.GetTranslatedText("PREMIUM_INFO", priceString);
            
            longInfo.text             = Language.GetTranslatedText("PREMIUM_LONG_INFO_GOOGLE", priceString);
        }
        else
        {
            // Without a store price, only the short info gets a price-free text; the button and
            // long info keep their current text.
            shortInfo.text = Language.GetTranslatedText("PREMIUM_INFO_NO_PRICE");
        }
    }
    
    public void Init(string message, Dictionary<string, string> analyticsPayload = null) {}
    
    public override void OnEnter()
    {
        base.OnEnter();
        
        ShowInfo(showInfo);
        
        MonoSingleton<Analytics>.instance.TrackSwrveEvent("popup.premium.enter");
    }
    
    #region UI callbacks

    private void OnClickContinue()
    {
        // The info panel shows the price, so it needs the store to be initialized.
        if (!MonoSingleton<Purchases>.instance.isInitialized)
        {
            Alert.Show(Language.GetTranslatedText("PURCHASES_STORE_NOT_INITIALIZED"), Alert.Type.Ok);
            return;
        }
        
        ShowInfo(true);
    }

    void BuyPremium()
    {
        MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
        
        // disabling buttons
        var allButtons = GetComponentsInChildren<UIButton>();
        // Disabled so nothing else can be pressed during the 2.4 second celebration before the
        // scene reload.
        foreach (var allButton in allButtons) allButton.isEnabled = false;
        
        purchaseParticles.Play();
		
        MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem(0.5f);

        // Invoke finds the method by its name string, so renaming DoAfterBuyingPremium stops this
        // call.
        Invoke("DoAfterBuyingPremium", 2.4f);
    }
    
    private void OnClickSubscribe()
    {        
        // A null accurate server time counts as being offline and blocks the purchase.
        if (TimeUtil.serverTimeAccurate == null)
        {
            Alert.Show(Language.GetTranslatedText("ALERT_PREMIUMPOPUP_NO_INTERNET"), Alert.Type.Ok);
            return;
        }

        // BuyPremium runs only on success; purchase errors are shown as an alert.
        MonoSingleton<Purchases>.instance.InitiatePurchase(
            RealMoneyItems.premium,
            BuyPremium,
            error => Alert.Show(error, Alert.Type.Ok), null
        );
    }
    
    void DoAfterBuyingPremium()
    {
        // You just bought premium, ergo, now we need to open up the premium content again! 
        SceneLoader.Load(
            Scenes.menuScene, 
            delegate { MonoSingleton<MenuSystem>.instance.Push("MainMenu"); },
            delegate {
                // now unlocking the premium card...
                var item = MonoSingleton<MainMenuItemList>.instance.GetItem("premium-tracks");
                // The unlock animation is skipped when the item or its card is null, but the weeks
                // are unlocked either way.
                if (item != null) {
                    var card = (PremiumTracksCard) item.card;
                    if (card != null) card.PlayUnlockedAnimation();
                }
                PremiumTracksManager.instance.UnlockWeeksFromPremiumSubscription();					
            }
        );
    }

    protected override void Update()
    {
        base.Update();
        if (client != null)
            client.Poll();
        
        // Catches the store's initialized state changing while the popup is open and rebuilds the
        // price labels.
        if (arePurchasesInitialized != MonoSingleton<Purchases>.instance.isInitialized)
        {
            UpdateLabels();
        }
    }

    public override void OnClickBack() {
        base.OnClickBack();
        // Runs the base back behaviour first, then requests an exit ad.
        MonoSingleton<AdManager>.instance.ShowAd("exit_shop");
    }

    public void OnClickPrivacyPolicy()
    {
        Application.OpenURL("http://www.game-site.example/privacy-policy");
    }

    public void OnClickTermsOfUse()
    {
        Application.OpenURL("http://www.game-site.example/terms-of-use");
    }

    public void OnClickHideInfo()
    {
        ShowInfo(false);
    }

    #endregion    

    #region Helpers

    private void ShowInfo(bool show)
    {
        // Stored so OnEnter can reapply it, because the panel's visibility lives only in the
        // animator.
        showInfo = show;
        animator.SetBool("showInfo", show);
    }

    #endregion	
}
