/*
 * Shows one bike in the shop and keeps its widgets in step with the bike item's state. Init binds
 * the item to the stat widgets, number label and button arguments, and UpdateBike re-reads the
 * item's unlocked, owned and equipped flags to pick which buttons and panels are visible.
 * SetBikeSkin applies a skin to the renderer and plays the switch animation, remembering the skin
 * and its blacked-out state in bikeSkin and isBlackedOut. Repeat calls with the same skin and
 * state do nothing. While loadSkinLater is set, SetBikeSkin only records the skin, and LoadSkinNow
 * clears that flag and reapplies the recorded skin.
 */
using UnityEngine;
using VirtualItems;

public class BikeShopItem : MonoBehaviour
{
    public VirtualBikeItem bikeItem { get; private set; }
    public VirtualBikeCustomizeItem bikeSkin { get; private set; }
    /// <summary>
    /// Blacked-out state of the skin last recorded by SetBikeSkin. It is compared with the new
    /// skin's state to decide whether to re-skin and whether to animate.
    /// </summary>
    public bool isBlackedOut { get; private set; }
    public StatUpgradeUi pedal;
    public StatUpgradeUi pump;
    public StatUpgradeUi jump;
    public TurboLabel bikeNumberLabel;
    public GameObject proBikeRoot;
    public TurboLabel buyLabel;
    public MenuButton buyButton;
    public MenuButton equipButton;
    public MenuButton equipButtonLeft;
    public MenuButton buyPremiumButton;
    public GameObject lockedPanel;
    public GameObject equippedPanel;
    public GameObject equippedPanelLeft;
    public UIPanel bikeItemPanel;
    public SkinnedMeshRenderer bikeRenderer;
    public TurboLabel requirementLabel;
    public ParticleSystem buyParticles;
    public Animator animator;
    public Animator switchSkinAnimator;
    [SerializeField] private ParticleSystem upgradeParticles;

    /// <summary>
    /// When true, SetBikeSkin records the skin but leaves the renderer and animator untouched. It
    /// is copied in through Init and cleared only by LoadSkinNow.
    /// </summary>
    private bool loadSkinLater = false;
    /// <summary>
    /// Set once a switch animation has been started, so OnEnable can restore the animator's
    /// finished pose.
    /// </summary>
    private bool didAnimateSkinSwitch = false;

    public void Init(VirtualBikeItem bikeItem, bool doUpdate, bool loadSkinLater)
    {
        this.bikeItem = bikeItem;
        this.loadSkinLater = loadSkinLater;
        // Clearing the remembered skin makes the next SetBikeSkin treat any skin as new and apply
        // it directly, without a switch animation.
        this.bikeSkin = null;

        if (pedal != null)
        {
            pedal.Init(bikeItem, bikeItem.pedal);
        }

        if (pump != null)
        {
            pump.Init(bikeItem, bikeItem.pump);
        }

        if (jump != null)
        {
            jump.Init(bikeItem, bikeItem.jump);
        }

        if (bikeNumberLabel != null)
        {
            bikeNumberLabel.text = "#" + bikeItem.number;
        }

        if (buyButton != null)
        {
            buyButton.SetArgument(0, bikeItem.id);
        }

        if (equipButton != null)
        {
            equipButton.SetArgument(0, bikeItem.id);
        }

        if (equipButtonLeft != null)
        {
            equipButtonLeft.SetArgument(0, bikeItem.id);
        }

        // Without a premium version the premium button's argument is left as it was.
        if (buyPremiumButton != null && bikeItem.hasPremiumVersion)
        {
            buyPremiumButton.SetArgument(0, bikeItem.premiumBike.id);
        }

        if (proBikeRoot != null)
        {
            proBikeRoot.SetActive(bikeItem.isProBikeUnlocked);
        }

        // With doUpdate false, visibility and skin stay as they were until UpdateBike is called.
        if (doUpdate)
        {
            UpdateBike();
        }
    }

    void OnEnable()
    {
        if (didAnimateSkinSwitch)
        {
            // Normalized time 1 jumps to the last frame, so a re-enabled item shows the switched
            // skin instead of an unfinished clip.
            switchSkinAnimator.Play("Switch Bike Skin", 0, 1.0f);
        }
    }

    public void UpdateBike()
    {
        // These refreshes come first because every flag read below is derived from them.
        bikeItem.UpdateUnlockedState();
        bikeItem.UpdateCurrentStatLevels();
        bikeItem.UpdateCustomizablesBlackedOutState();

        // The premium purchase is offered only for an owned bike with the pro bike unlocked, a
        // premium version and upgrades left.
        bool hasOwnedPremium = bikeItem.isProBikeUnlocked && bikeItem.isOwned && bikeItem.hasPremiumVersion && !bikeItem.isFullyUpgraded;
        bool isOwnedAndNotEquipped = bikeItem.isOwned && !bikeItem.isEquipped;
        bool isOwnedAndEquipped = bikeItem.isOwned && bikeItem.isEquipped;
        
        if (pedal != null)
        {
            pedal.Refresh();
        }

        if (pump != null)
        {
            pump.Refresh();
        }

        if (jump != null)
        {
            jump.Refresh();
        }

        if (buyButton != null)
        {
            buyButton.gameObject.SetActive(bikeItem.canPurchase);
        }

        if (equipButton != null)
        {
            // When the premium button is shown, the equip button moves to the left slot if one is
            // assigned. Example: owned, not equipped, hasOwnedPremium true and equipButtonLeft
            // assigned gives equipButton hidden and equipButtonLeft shown.
            bool activateButton = isOwnedAndNotEquipped && (!hasOwnedPremium || equipButtonLeft == null);
            equipButton.gameObject.SetActive(activateButton);
        }

        if (equipButtonLeft != null)
        {
            bool activateLeftButton = isOwnedAndNotEquipped && hasOwnedPremium;
            equipButtonLeft.gameObject.SetActive(activateLeftButton);
        }

        if (buyPremiumButton != null)
        {
            buyPremiumButton.gameObject.SetActive(hasOwnedPremium);
        }

        if (proBikeRoot != null)
        {
            proBikeRoot.SetActive(bikeItem.isProBikeUnlocked);
        }

        if (equippedPanel != null)
        {
            // Same left/right split as the equip buttons, for the equipped marker.
            bool activateEquippedPanel = isOwnedAndEquipped && (!hasOwnedPremium || equippedPanelLeft == null);
            equippedPanel.SetActive(activateEquippedPanel);
        }

        if (equippedPanelLeft != null)
        {
            bool activateLeftPanel = isOwnedAndEquipped && hasOwnedPremium;
            equippedPanelLeft.SetActive(activateLeftPanel);
        }

        if (lockedPanel != null)
        {
            // The requirement text is written only while the bike is locked. Once it is unlocked
            // the label keeps its old text, but the panel is hidden.
            if (requirementLabel != null && !bikeItem.isUnlocked)
            {
                VirtualItem.UnlockCriteria criteria = bikeItem.nextUnlockCriterion;
                if (criteria != null)
                {
                    requirementLabel.text = criteria.text;
                }
                else
                {
                    Debug.LogWarning("Bike is locked for an unknown reason. Add all new unlock criteria in VirtualItem.cs");
                    requirementLabel.text = string.Empty;
                }
            }
            lockedPanel.SetActive(!bikeItem.isUnlocked);
        }

        if (buyLabel != null)
        {
            buyLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", bikeItem.turboLabelPriceTag);
        }

        // Keeps the skin already shown and falls back to the bike's default skin only when none
        // has been recorded.
        SetBikeSkin(bikeSkin ?? bikeItem.skin);
    }

    public void SetBikeSkin(VirtualBikeCustomizeItem skin)
    {
        // A null skin leaves the current skin and state untouched.
        if (skin == null)
        {
            return;
        }

        VirtualPremiumBikeItem premiumBike = bikeItem.premiumBike;

        bool isBlackedOut = skin.isBlackedOut;
        // Runs only when the skin or its blacked-out state differs from what was recorded.
        if (skin != bikeSkin || isBlackedOut != this.isBlackedOut)
        {
            skin.UpdateUnlockedState();

            // With no previous skin or no switch animator, the new skin is applied as both source
            // and target.
            if (bikeSkin == null || switchSkinAnimator == null)
            {
                if (!loadSkinLater)
                {
                    BikeAndRiderSkinner.SetBikeShopSkin(bikeRenderer, bikeItem.id, skin.id, skin.id, isBlackedOut, isBlackedOut);
                }
            }
            else
            {
                if (!loadSkinLater)
                {
                    // Passes the old and new skin ids and blacked-out states so the skinner sets
                    // up the transition the animation plays.
                    BikeAndRiderSkinner.SetBikeShopSkin(bikeRenderer, bikeItem.id, bikeSkin.id, skin.id, this.isBlackedOut, isBlackedOut);
                }

                // When the old and new skins are both blacked out, no animation is played.
                bool skipAnimation = this.isBlackedOut && isBlackedOut;
                if (!skipAnimation && !loadSkinLater)
                {
                    switchSkinAnimator.Play("Switch Bike Skin", 0, 0);
                    didAnimateSkinSwitch = true;
                }
            }

            // Recorded even while loading is deferred, so LoadSkinNow has a skin to apply.
            bikeSkin = skin;
            this.isBlackedOut = isBlackedOut;
        }
    }
    
    public void LoadSkinNow()
    {
        loadSkinLater = false;
        VirtualBikeCustomizeItem skin = bikeSkin;
        // Clearing bikeSkin first makes SetBikeSkin see a change and take the direct, unanimated
        // branch for the stored skin. If no skin was recorded, nothing happens.
        bikeSkin = null;
        SetBikeSkin(skin);
    }

    public void OnBuyNewBike(VirtualBikeItem newBike, bool doAnimation = true)
    {
        // Keeps the current deferral setting and passes doUpdate false, so buttons and skin
        // refresh only on a later UpdateBike.
        Init(newBike, false, loadSkinLater);

        if (animator != null && doAnimation)
        {
            animator.SetTrigger("BuyNextBike");
        }
    }

    public void PlayBuyParticles()
    {
        if (buyParticles != null)
        {
            buyParticles.Play();
        }
    }

    public void OnPurchaseUpgrade(string upgradeItemId)
    {
        // Plays the upgrade particles whatever upgrade id is passed.
        PlayUpgradeParticles();
    }
    
    private void PlayUpgradeParticles()
    {
        // The upgrade particles are optional.
        if (upgradeParticles == null)
        {
            return;
        }
        upgradeParticles.Play();
    }
}
