/*
 * Time-limited starter pack offer. It shows the pack's rider gear, price, saving, premium weeks,
 * cash and gold, with a countdown to 24 hours after first install. Show must set starterPack
 * before Start runs, since Start and Update read it. The content scales in shortly after Start. It
 * scales out before closing or, after a successful purchase, before the menu scene is reloaded.
 * Update rebuilds the amount labels whenever the pack's values or store price differ from those
 * cached at the last build.
 */
using System;
using UnityEngine;

public class StarterPackPopup : Popup {
    protected RealMoneyItems.StarterPack   starterPack;

    [SerializeField]
    private MeshRenderer     skinPreviewMesh;
    [SerializeField]
    private TurboLabel       timeLeftLabel;
    [SerializeField]
    private TurboLabel       savePercentLabel;
    [SerializeField]
    private TurboLabel       buyButtonLabel;
    [SerializeField]
    private TurboLabel       premiumLabel;
    [SerializeField]
    private TurboLabel       cashLabel;
    [SerializeField]
    private TurboLabel       goldLabel;

    [SerializeField]
    private MenuAnimation    scaleAnimation;
    [SerializeField]
    private UISprite         uniqueGearSprite;

    private DateTime         expireDate;
    private Countdown        countdown;
    private bool             purchaseEnabled = true; // Prevents double purchases
    private int              savePercent;
    /// <summary>
    /// Cached store price. It stays 0 until the store is initialized, so a nonzero price then
    /// triggers a rebuild.
    /// </summary>
    private decimal          localizedPrice;

    private int              cashAmount;
    private int              goldAmount;
    private int              premiumWeeks;

    public static StarterPackPopup Show(RealMoneyItems.StarterPack starterPack) {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<StarterPackPopup>("StarterPackPopup");
        // Set before Push, so it is in place when Start runs.
        popup.starterPack = starterPack;        
        MonoSingleton<PopupSystem>.instance.Push(popup);
        return popup;
    }

    private void Awake() {
        // Hidden until PushInMesh scales it in.
        scaleAnimation.gameObject.SetActive(false);
    }

    protected override void Start() {
        base.Start();

        // The offer ends 24 hours after first install; an install at 10:00 expires at 10:00 the
        // next day.
        expireDate = MonoSingleton<PrivateProfile>.instance.firstInstallDate.AddHours(24);
        var currentTime = TimeUtil.serverLocalTimeIfAvailable;
        countdown = new Countdown(expireDate, currentTime, string.Empty);
        
        SetRiderTexture();               
        // Once expired, the label shows a last-call text instead of the time left.
        timeLeftLabel.text = countdown.hasExpired ? Language.GetTranslatedText("POPUP_STARTERPACK_LASTCALL") : Language.GetTranslatedText("POPUP_STARTERPACK_TIMELEFT", countdown.text);            
        
        UpdateAmounts();
        
        uniqueGearSprite.spriteName = starterPack.riderGearId;
        
        // Called by name 0.2 seconds later.
        Invoke("PushInMesh", 0.2f);
    }

    private void UpdateAmounts() {
        if (MonoSingleton<Purchases>.instance.isInitialized) {                
            buyButtonLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", starterPack.localizedPriceString);
            localizedPrice = starterPack.product.metadata.localizedPrice;
        } else {
            buyButtonLabel.text = Language.GetTranslatedText("BUTTON_BUYNOW");
        }
        savePercentLabel.text = Language.GetTranslatedText("POPUP_STARTERPACK_PERCENT_OFF_2", starterPack.savePercent);
        premiumLabel.text = Language.GetTranslatedText("POPUP_STARTERPACK_WEEKS_PREMIUM", starterPack.premiumWeeks);
        cashLabel.text = Money.GetCashString(starterPack.cashAmount);
        goldLabel.text = Money.GetGoldString(starterPack.goldAmount);
        // These copies let Update spot any change in the pack's values.
        premiumWeeks = starterPack.premiumWeeks;
        cashAmount = starterPack.cashAmount;
        goldAmount = starterPack.goldAmount;
        savePercent = starterPack.savePercent;
    }

    protected override void Update() {
        base.Update();

        var shouldUpdateAmounts = false;
        // A cached price of 0 against a loaded price of 4.99 differs, so the labels are rebuilt
        // with the price.
        if (MonoSingleton<Purchases>.instance.isInitialized && localizedPrice != starterPack.product.metadata.localizedPrice) {
            shouldUpdateAmounts = true;
        }
        if (premiumWeeks != starterPack.premiumWeeks || cashAmount != starterPack.cashAmount || goldAmount != starterPack.goldAmount || savePercent != starterPack.savePercent) {
            shouldUpdateAmounts = true;
        }

        if (shouldUpdateAmounts) {
            UpdateAmounts();
        }
        
        // The label is rewritten only when countdown.Update reports a change.
        if (countdown.Update(TimeUtil.serverLocalTimeIfAvailable, string.Empty)) {
            timeLeftLabel.text = Language.GetTranslatedText("POPUP_STARTERPACK_TIMELEFT", countdown.text);
        }
    }
                  
    private void OnClickBuy(MenuButton.ClickEvent evnt) {
        if (!purchaseEnabled) {
            return;
        }
        
        // Stays false until the failure callback or the fourth callback re-enables buying.
        purchaseEnabled = false;
        
        MonoSingleton<Purchases>.instance.InitiatePurchase(
            starterPack,
            OnPurchaseSuccess,
            OnPurchaseFailed,
            () => {
                purchaseEnabled = true;
            }
        );       
    }

    public override void OnClickBack() {
        float animationLength;
        // Back skips the base behaviour: it scales the content out, and ClosePopup pops only when
        // the animation ends.
        scaleAnimation.Play(MenuAnimation.Direction.PushOut, 0f, out animationLength);
        Invoke("ClosePopup", animationLength);
    }

    private void PushInMesh() {
        scaleAnimation.gameObject.SetActive(true);
        float animationLength;
        scaleAnimation.Play(MenuAnimation.Direction.PushIn, 0f, out animationLength);
    }
    
    private void OnPurchaseSuccess() {
        MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
        var starterPackItem = MonoSingleton<MainMenuItemList>.instance.GetItem("starter-pack") as StarterPackItem;        
        starterPackItem.SetOpened();
        GameSystem.CompleteItem(starterPackItem, true);
        
        float animationLength;
        scaleAnimation.Play(MenuAnimation.Direction.PushOut, 0f, out animationLength);
        
        // Menu input stays off until the scene reload.
        MonoSingleton<MenuSystem>.instance.inputEnabled = false;
        Invoke("LoadMenuScene", animationLength);                    
    }

    public void OnPurchaseFailed(string errorMessage) {
        purchaseEnabled = true;
        Alert.ShowError(Language.GetTranslatedText("PURCHASES_ERROR_TITLE"), errorMessage, Alert.Type.Ok);
    }
    
    private void ClosePopup() {
        scaleAnimation.gameObject.SetActive(false);
        MonoSingleton<PopupSystem>.instance.Pop();
        
        // The popup is popped first, then an exit ad is requested.
        MonoSingleton<AdManager>.instance.ShowAd("exit_shop");
    }
    
    private void LoadMenuScene() {       
        scaleAnimation.gameObject.SetActive(false);
        SceneLoader.Load(
            Scenes.menuScene,
            delegate {
                var menu = MonoSingleton<MenuSystem>.instance;
                menu.Push("MainMenu");
            },
            null
        );
    }

    private void SetRiderTexture() {
        BikeAndRiderSkinner.SetRiderUISkin(skinPreviewMesh, "Rider1", starterPack.riderGearId);
    }
}
