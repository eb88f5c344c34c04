/*
 * Shows the level-up popup: it animates the old level ticking to the new one, then pages through
 * up to three rewards in a fixed order: a gold, rocket or cash payout, then up to three bike
 * skins, then up to three rider skins. Init gathers the skins, builds the first panel and starts
 * the sound. Animator events (IncreaseLevel, SwitchTitle, OnInComplete, OnShowNextReward,
 * OnOutComplete) drive the rest of the sequence. Each Init* step sets a hasSeen flag, so each
 * OnClickBack either shows the next unseen panel or plays the Out animation and pops the popup.
 */
using UnityEngine;
using System.Collections.Generic;

public class LevelUpPopup : Popup
{
    [SerializeField] private TurboLabel levelLabel;
    [SerializeField] private TurboLabel titleLabel;

    [SerializeField] private GameObject customizationRewardRoot;
    [SerializeField] private GameObject customizationMeshRoot;
    [SerializeField] private GameObject riderMeshRoot;
    [SerializeField] private SkinnedMeshRenderer riderRenderer;
    [SerializeField] private Transform riderHeadPosition;
    [SerializeField] private Transform riderToePosition;
    [SerializeField] private Animator switchRiderSkinAnimator;
    [SerializeField] private GameObject bikeMeshRoot;
    [SerializeField] private SkinnedMeshRenderer bikeRenderer;
    [SerializeField] private Animator switchBikeSkinAnimator;

    [SerializeField] private TurboLabel rocketOrMoneyTitleLabel;
    [SerializeField] private GameObject buyButtonCenteredRoot;    
    [SerializeField] private GameObject buyButtonRightRoot;
    [SerializeField] private GameObject closeButtonRoot;
    [SerializeField] private GameObject collectButtonRoot;

    [SerializeField] private GameObject riderRewardRoot;
    [SerializeField] private GameObject bikeRewardRoot;
    [SerializeField] private GameObject rocketOrMoneyRewardRoot;
    [SerializeField] private GameObject rocketMeshRoot;
    [SerializeField] private GameObject cashGraphicsRoot;
    [SerializeField] private UITexture cashTexture;
    [SerializeField] private GameObject goldGraphicsRoot;
    [SerializeField] private UITexture goldTexture;

    [SerializeField] private MenuAnimation meshAnimationRoot; // Controls animations applied to the mesh root components. (riderRoot, bikeRoot, rocketRoot)
    [SerializeField] private GameObject meshAnchor; // Controls the #animation_root object in the BikeShop objects, which in turn apply animations to the root.

    [SerializeField] private GameObject premiumBonusRoot; 
    [SerializeField] private TurboLabel buyButtonCenteredLabel; 
    [SerializeField] private TurboLabel buyButtonRightLabel;
    [SerializeField] private TurboLabel collectButtonLabel;

    [SerializeField] private Animator animator;
    [SerializeField] private ParticleSystem experienceBarParticles;
    [SerializeField] private ParticleSystem purchaseBikeskinParticles;
    [SerializeField] private ParticleSystem purchaseRiderskinParticles;
    [SerializeField] private UIButton collectButton;
    [SerializeField] private ParticleSystem collectRewardParticles;
    /// <summary>
    /// Indexed by bike number minus one, so bike number 1 uses bikeAtlases[0]; the array needs an
    /// entry for every bike that can reward a skin.
    /// </summary>
    [SerializeField] private UIAtlas[] bikeAtlases;
    [SerializeField] private UIAtlas firstRiderAtlas;
    [SerializeField] private CustomizationGrid bikeSkinGrid;
    [SerializeField] private CustomizationGrid riderSkinGrid;
    [SerializeField] private UIButton buyButtonCentered;
    [SerializeField] private UIButton buyButtonRight;

    [System.Serializable]
    protected class CustomizationButton
    {
        public GameObject root;
        public UISprite highlightedSprite;
        public UISprite skinSprite;
    }

    [System.Serializable]
    protected class CustomizationGrid
    {
        public UIGrid grid;
        public CustomizationButton[] buttons;
    }

    /// <summary>
    /// The level just reached. The level label first shows level - 1 and is raised to this value by
    /// IncreaseLevel.
    /// </summary>
    private long level;
    /// <summary>
    /// Localization key for the title of the current panel. SwitchTitle and OnShowNextReward format
    /// it with the level; while it is empty the title keeps its level-up text.
    /// </summary>
    private string titleKey = string.Empty;
    /// <summary>
    /// True from Init until SwitchTitle; while set, any key press in Update speeds the intro
    /// animation up.
    /// </summary>
    private bool isAnimating = false;
    /// <summary>
    /// Set only when a gold, rocket or cash reward is shown. OnInComplete uses it to choose the
    /// premium cash tween over closing at once.
    /// </summary>
    private bool hasMoneyOrRocketsReward = false;
    /// <summary>
    /// Set only for a cash reward and cleared after its one premium tween, so the tween cannot
    /// replay.
    /// </summary>
    private bool shouldAnimatePremiumCash = false;

	private AudioSource levelUpAudioSource;

    /// <summary>
    /// Id of the skin now on the preview mesh. Empty means no skin has been applied yet, which
    /// SetRiderSkin and SetBikeSkin treat as the first update.
    /// </summary>
    private string oldRiderSkinId = string.Empty;
    private string oldBikeSkinId = string.Empty;

    private List<VirtualItems.VirtualBikeCustomizeItem> bikeCustomizations;
    private List<VirtualItems.VirtualRiderCustomizeItem> riderCustomizations;

    /// <summary>
    /// The skin that OnClickBuy will purchase. It is set when a slot is selected; while it is null,
    /// Buy simply advances.
    /// </summary>
    private VirtualItems.VirtualItem customizationReward;

    /// <summary>
    /// Built by InitMoneyOrRockets for the chosen currency and run by OnClickCollect to fly that
    /// amount into the top bar.
    /// </summary>
    private System.Action collectAnimationAction = null;

    /// <summary>
    /// Invoked at most once, either when the animator leaves the "Level Up Popup In" state (in
    /// Update) or when the popup exits, whichever comes first.
    /// </summary>
    public System.Action onFirstAnimationComplete = null;

    /// <summary>
    /// Each hasSeen flag is set as soon as its panel is built, including a money panel that finds
    /// no reward. This is what moves InitNextReward on to the next kind of reward.
    /// </summary>
    private bool hasSeenMoneyOrRockets = false;
    private bool hasSeenNewRiderSkins = false;
    private bool hasSeenNewBikeSkins = false;

    /// <summary>
    /// Set by OnExit so that OnEnter knows the popup is coming back after another popup covered it.
    /// </summary>
    private bool didExit = false;
    /// <summary>
    /// True while any reward kind remains unshown. Example: after the money panel, with two bike
    /// skins found and none shown yet, the bike clause is true, so OnClickBack moves to the next
    /// reward instead of closing.
    /// </summary>
    private bool hasMoreRewardsToShow { get { 
        return 
            !hasSeenMoneyOrRockets && hasMoneyOrRocketsReward || 
            !hasSeenNewRiderSkins && riderCustomizations != null && riderCustomizations.Count > 0 || 
            !hasSeenNewBikeSkins && bikeCustomizations != null && bikeCustomizations.Count > 0; } }

    /// <summary>
    /// Creates the popup from the "LevelUpPopup" resource and pushes it. The caller must still call
    /// Init with the new level.
    /// </summary>
    public static LevelUpPopup Show()
    {
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        LevelUpPopup popup = popupSystem.CreatePopup<LevelUpPopup>("LevelUpPopup");
        popupSystem.Push(popup);
        return popup;
    }

    /// <summary>
    /// Call order matters: FindUnlockedCustomizationRewards must fill both lists before
    /// SetAtlasTextureQuality and InitNextReward read their Count without a null check.
    /// </summary>
    public void Init(long newLevel)
    {
        this.level = newLevel;
        // Refreshes prices before any price is shown on a buy button.
        MonoSingleton<VirtualItemList>.instance.UpdateABTestPrices();

        // Starts on the previous level; the IncreaseLevel animator event later swaps in the new
        // one.
        levelLabel.text = Language.GetTranslatedText("POPUP_LEVELUP_LEVEL", level - 1);
        titleLabel.text = Language.GetTranslatedText("POPUP_LEVELUP_LEVEL_UP");
        isAnimating = true;

        // Reset all panels
        buyButtonCenteredRoot.SetActive(false);
        buyButtonRightRoot.SetActive(false);
        collectButtonRoot.SetActive(false);

        riderRewardRoot.SetActive(false);
        bikeRewardRoot.SetActive(false);
        rocketOrMoneyRewardRoot.SetActive(false);

        bikeMeshRoot.SetActive(false);
        riderMeshRoot.SetActive(false);
        rocketMeshRoot.SetActive(false);
        meshAnchor.SetActive(false);
        closeButtonRoot.SetActive(false);

        FindUnlockedCustomizationRewards();
        SetAtlasTextureQuality();
        InitNextReward();

        // Kept so that a skip in Update can cut the jingle short; SwitchTitle drops the reference.
        levelUpAudioSource = MonoSingleton<GameSoundManager>.instance.PlayLevelUp();
    }

    /// <summary>
    /// Sets texture quality only on the atlases a pending panel will use. Every bike skin comes
    /// from one bike, so the first entry's bike number picks the atlas.
    /// </summary>
    private void SetAtlasTextureQuality()
    {
        bool hasRiderAtlas = !hasSeenNewRiderSkins && riderCustomizations.Count > 0;
        bool hasBikeAtlas = !hasSeenNewBikeSkins && bikeCustomizations.Count > 0;

        if (hasRiderAtlas)
        {
            firstRiderAtlas.SetTextureQuality();
        }

        if (hasBikeAtlas)
        {
            bikeAtlases[bikeCustomizations[0].bike.number - 1].SetTextureQuality();
        }
    }

    /// <summary>
    /// Builds the next unseen panel. Order: money or rockets, then bike skins, then rider skins.
    /// Returns false when nothing is left. Buttons are re-enabled first because a purchase disables
    /// them all before advancing.
    /// </summary>
    private bool InitNextReward()
    {
        SetVideoButtonEnabled(true);
        SetButtonsEnabled(true);

        if (!hasSeenMoneyOrRockets)
        {
            // InitMoneyOrRockets marks money as seen even when it returns false, so this branch is
            // tried at most once.
            if (InitMoneyOrRockets())
            {
                customizationRewardRoot.SetActive(false);
                customizationMeshRoot.SetActive(false);
                rocketOrMoneyRewardRoot.SetActive(true);
                hasMoneyOrRocketsReward = true;
                return true;
            }
        }

        customizationRewardRoot.SetActive(true);
        customizationMeshRoot.SetActive(true);
        rocketOrMoneyRewardRoot.SetActive(false);
        
        bool hasRiderCustomization = !hasSeenNewRiderSkins && riderCustomizations.Count > 0;
        bool hasBikeCustomization = !hasSeenNewBikeSkins && bikeCustomizations.Count > 0;

        // With no skins left, the customization roots stay active but no grid is filled.
        if (!hasBikeCustomization && !hasRiderCustomization)
        {
            return false;
        }

        // Bike skins come first; the rider panel follows on a later call because InitBikeSkin sets
        // hasSeenNewBikeSkins.
        if (hasBikeCustomization)
        {
            InitBikeSkin();
        }
        else
        {
            InitRiderSkin();
        }

        return true;
    }

    /// <summary>
    /// Normalized time 1 jumps straight to the final frame of the Next animation, so the returning
    /// popup appears in place without replaying its tween.
    /// </summary>
    public override void OnEnter()
    {
        if(didExit)
        {
            // Exit is called when another popup is pushed, which would push out this.
            // When the user pops it, enough time has passed that this popup is offscreen and thus tweens faster. Play it back in.
            animator.Play("Level Up Popup Next", 0, 1f);
        }
    }

    /// <summary>
    /// Also fires a still-pending first-animation callback, so a caller waiting on it is not left
    /// hanging if another popup covers this one mid-intro.
    /// </summary>
    public override void OnExit(){
        
        didExit = true;

        if(onFirstAnimationComplete != null)
        {
            // Cleared before the call so the callback runs once, even if it causes re-entry.
            System.Action completeAction = onFirstAnimationComplete;
            onFirstAnimationComplete = null;
            completeAction();
        }
    }

    /// <summary>
    /// Animator event at the end of the level-up intro: it shows the reward title, pushes the
    /// meshes in after a 0.2 second delay, and ends skip mode by restoring animator speed to 1.
    /// </summary>
    public void SwitchTitle()
    {
        if(!string.IsNullOrEmpty(titleKey))
        {
            titleLabel.text = Language.GetTranslatedText(titleKey, level);
        }

        PushInMeshes();

        meshAnchor.SetActive(true);
        isAnimating = false;
        levelUpAudioSource = null;
        animator.speed = 1f;
    }

    /// <summary>
    /// Animator event that changes the level label from level - 1 to the level reached.
    /// </summary>
    public void IncreaseLevel()
    {
        levelLabel.text = Language.GetTranslatedText("POPUP_LEVELUP_LEVEL", level);
    }

    // Animator callbacks

    public void OnInComplete()
    {
        if(hasMoneyOrRocketsReward)
        {
            AnimatePremiumBonus();
        }
        else if(riderCustomizations.Count == 0 && bikeCustomizations.Count == 0)
        {
            // No unlocked bikes or riders, just tween out
            OnClickBack();
        }
    }

    /// <summary>
    /// Animator event at the end of the Out animation; only here is the popup removed from the
    /// stack.
    /// </summary>
    public void OnOutComplete()
    {
        MonoSingleton<PopupSystem>.instance.Pop();
    }

    /// <summary>
    /// Animator event inside the Next transition, after AnimateNextReward pushed the old meshes
    /// out. It builds the following panel and pushes its meshes in with no delay.
    /// </summary>
    public void OnShowNextReward()
    {
        InitNextReward();

        if(!string.IsNullOrEmpty(titleKey))
        {
            titleLabel.text = Language.GetTranslatedText(titleKey, level);
        }

        float duration;
        meshAnimationRoot.Play(MenuAnimation.Direction.PushIn, 0f, out duration);
    }

    // Customization Rewards

    private void FindUnlockedCustomizationRewards()
    {
        var virtualItems = MonoSingleton<VirtualItemList>.instance;
        this.bikeCustomizations = new List<VirtualItems.VirtualBikeCustomizeItem>();
        this.riderCustomizations = new List<VirtualItems.VirtualRiderCustomizeItem>();

        // Bikes are scanned from last to first, and the scan stops at the first bike that yields
        // any skin, so all bike skins belong to one bike.
        for (int bikeIndex = virtualItems.bikes.Count - 1; bikeIndex >= 0 && bikeCustomizations.Count == 0; bikeIndex--)
        {
            var customizables = virtualItems.bikes[bikeIndex].customizables;

            for (int customIndex = customizables.Count - 1; customIndex >= 0 && bikeCustomizations.Count < 3; customIndex--)
            {
                var custom = customizables[customIndex];
                bool matchLevelRequirement = custom.levelRequirement.HasValue && custom.levelRequirement.Value == level;
                bool include = !custom.isHiddenGiftItem && custom.canPurchase && (matchLevelRequirement || bikeCustomizations.Count > 0);

                if (include)
                {
                    bikeCustomizations.Add(custom);
                }
            }
        }

        // Only the first rider's skins are considered; the same matching and three-item cap apply.
        var rider = virtualItems.firstRider;
        var riderCustomizables = rider.customizables;

        for (int customIndex = riderCustomizables.Count - 1; customIndex >= 0 && riderCustomizations.Count < 3; customIndex--)
        {
            var custom = riderCustomizables[customIndex];
            bool matchLevelRequirement = custom.levelRequirement.HasValue && custom.levelRequirement.Value == level;
            bool include = !custom.isHiddenGiftItem && custom.canPurchase && (matchLevelRequirement || riderCustomizations.Count > 0);

            if (include)
            {
                riderCustomizations.Add(custom);
            }
        }
    }

    /// <summary>
    /// While the intro plays, any key or tap runs the animator at 100x so the remaining frames
    /// finish almost at once. It also hides the XP bar particles and stops the level-up sound.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if(isAnimating)
        {
            // isInitialized is checked so that setting speed waits until the animator is running.
            if(Input.anyKeyDown && animator.isInitialized)
            {
                // The user is trying to skip. Speed through remaining animations.
                animator.speed = 100f;
                experienceBarParticles.gameObject.SetActive(false);

				if(levelUpAudioSource != null)
				{
					levelUpAudioSource.Stop();
				}
			}
        }

        // Leaving the "Level Up Popup In" state is taken as the end of the first animation; the
        // callback is cleared before running so it cannot fire twice.
        if (onFirstAnimationComplete != null && animator != null && !animator.GetCurrentAnimatorStateInfo(0).IsName("Level Up Popup In"))
        {
            System.Action completeAction = onFirstAnimationComplete;
            onFirstAnimationComplete = null;
            completeAction();
        }
    }

    // Bike Skin Customization

    private void InitBikeSkin()
    {
        hasSeenNewBikeSkins = true;

        // Disable stuff that when we have both rider/bike customizations.
        collectButtonRoot.SetActive(false);
        buyButtonCenteredRoot.SetActive(true);
        buyButtonRightRoot.SetActive(false);

        bikeMeshRoot.SetActive(true);
        bikeRewardRoot.SetActive(true);
        riderMeshRoot.SetActive(false);
        riderRewardRoot.SetActive(false);

        goldGraphicsRoot.SetActive(false);
        cashGraphicsRoot.SetActive(false);
        rocketMeshRoot.SetActive(false);
        closeButtonRoot.SetActive(true);


        titleKey = "POPUP_LEVELUP_NEWBIKEPAINT_TITLE";
        var virtualItems = MonoSingleton<VirtualItemList>.instance;
        // Every slot uses this one atlas, which is valid because every bike skin found belongs to
        // the same bike.
        var oldBikeAtlas = this.bikeAtlases[bikeCustomizations[0].bike.number - 1];

        this.bikeSkinGrid.buttons[0].root.SetActive(bikeCustomizations.Count >= 1);

        if (bikeCustomizations.Count >= 1)
        {
            this.bikeSkinGrid.buttons[0].skinSprite.atlas = oldBikeAtlas;
            this.bikeSkinGrid.buttons[0].skinSprite.spriteName = bikeCustomizations[0].id;
        }

        this.bikeSkinGrid.buttons[1].root.SetActive(bikeCustomizations.Count >= 2);

        if (bikeCustomizations.Count >= 2)
        {
            this.bikeSkinGrid.buttons[1].skinSprite.atlas = oldBikeAtlas;
            this.bikeSkinGrid.buttons[1].skinSprite.spriteName = bikeCustomizations[1].id;
        }

        this.bikeSkinGrid.buttons[2].root.SetActive(bikeCustomizations.Count >= 3);

        if (bikeCustomizations.Count >= 3)
        {
            this.bikeSkinGrid.buttons[2].skinSprite.atlas = oldBikeAtlas;
            this.bikeSkinGrid.buttons[2].skinSprite.spriteName = bikeCustomizations[2].id;
        }

        // Re-lays the grid after hidden slots change the layout, so the visible slots are arranged
        // by the number shown.
        bikeSkinGrid.grid.Reposition();
        SelectBikeCustomization(0);
    }

    /// <summary>
    /// customizationId is the slot index, 0 to 2. The highlight moves every time, but the mesh,
    /// button and customizationReward change only when the selected skin differs from the one
    /// already shown.
    /// </summary>
    private void SelectBikeCustomization(int customizationId)
    {
        this.bikeSkinGrid.buttons[0].highlightedSprite.gameObject.SetActive(customizationId == 0);
        this.bikeSkinGrid.buttons[1].highlightedSprite.gameObject.SetActive(customizationId == 1);
        this.bikeSkinGrid.buttons[2].highlightedSprite.gameObject.SetActive(customizationId == 2);
        
        var customization = bikeCustomizations[customizationId];

        if (customization.id != this.oldBikeSkinId)
        {
            SetBikeSkin(customization);

            // Skins unlocked by a rewarded video show a video tag instead of a price. If no ad is
            // ready, the button is disabled and shows the no-video text.
            if(customization.isAdVideoReward)
            {
                if(MonoSingleton<AdManager>.instance.hasRewardedVideo == true)
                {
                    buyButtonCentered.isEnabled = true;
                    var translatedText = "<sprite name=video> " + Language.GetTranslatedText("VIRTUALITEM_WATCHVIDEO_PRICETAG");
                    buyButtonRightLabel.text = translatedText;
                    buyButtonCenteredLabel.text = translatedText;
                }
                else
                {
                    buyButtonCentered.isEnabled = false;
                    buyButtonCenteredLabel.text = Language.GetTranslatedText("MENU_ENDSCREEN_WATCHTRAILER_NOTRAILER");
                }
            }
            else
            {
                buyButtonCentered.isEnabled = true;
                var translatedText = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", customization.price.turboLabelString);
                buyButtonRightLabel.text = translatedText;
                buyButtonCenteredLabel.text = translatedText;
            }
            this.customizationReward = customization;
        }
    }

    /// <summary>
    /// On the first call the old id is set to the new id, so the skinner gets the same skin as old
    /// and new, and the switch animation is skipped. Later calls pass the previous skin as old and
    /// play the switch animation.
    /// </summary>
    private void SetBikeSkin(VirtualItems.VirtualBikeCustomizeItem customization)
    {
        if (customization.id != oldBikeSkinId)
        {
            bool firstUpdate = false;

            if (string.IsNullOrEmpty(oldBikeSkinId))
            {
                firstUpdate = true;
                oldBikeSkinId = customization.id;
            }

            this.bikeRenderer.enabled = true;
            BikeAndRiderSkinner.SetBikeShopSkin(this.bikeRenderer, customization.bike.id, oldBikeSkinId, customization.id, false, false);
            oldBikeSkinId = customization.id;

            if (!firstUpdate)
            {
                // Don't animate the opening in
                switchBikeSkinAnimator.Play("Switch Bike Skin", 0, 0f);
            }
        }
    }

    /// <summary>
    /// The button's first argument is the slot index as text, e.g. "1"; int.Parse throws on any
    /// non-numeric argument.
    /// </summary>
    private void OnClickCustomizeBike(MenuButton.ClickEvent e)
    {
        SelectBikeCustomization(int.Parse(e.arguments[0]));
    }

    // Rider customization
    
    private void InitRiderSkin()
    {
        hasSeenNewRiderSkins = true;

        // Disable these when we have both a rider and a bike customization
        collectButtonRoot.SetActive(false);
        buyButtonCenteredRoot.SetActive(false);
        buyButtonRightRoot.SetActive(true);

        riderMeshRoot.SetActive(true);
        riderRewardRoot.SetActive(true);
        bikeMeshRoot.SetActive(false);
        bikeRewardRoot.SetActive(false);
        

        goldGraphicsRoot.SetActive(false);
        cashGraphicsRoot.SetActive(false);
        rocketMeshRoot.SetActive(false);
        closeButtonRoot.SetActive(true);

        titleKey = "POPUP_LEVELUP_NEWRIDERGEAR_TITLE";
        var virtualItems = MonoSingleton<VirtualItemList>.instance;

        this.riderSkinGrid.buttons[0].root.SetActive(riderCustomizations.Count >= 1);

        if (riderCustomizations.Count >= 1)
        {
            this.riderSkinGrid.buttons[0].skinSprite.atlas = firstRiderAtlas;
            this.riderSkinGrid.buttons[0].skinSprite.spriteName = riderCustomizations[0].id;
        }

        this.riderSkinGrid.buttons[1].root.SetActive(riderCustomizations.Count >= 2);

        if (riderCustomizations.Count >= 2)
        {
            this.riderSkinGrid.buttons[1].skinSprite.atlas = firstRiderAtlas;
            this.riderSkinGrid.buttons[1].skinSprite.spriteName = riderCustomizations[1].id;
        }

        this.riderSkinGrid.buttons[2].root.SetActive(riderCustomizations.Count >= 3);

        if (riderCustomizations.Count >= 3)
        {
            this.riderSkinGrid.buttons[2].skinSprite.atlas = firstRiderAtlas;
            this.riderSkinGrid.buttons[2].skinSprite.spriteName = riderCustomizations[2].id;
        }

        riderSkinGrid.grid.Reposition();
        SelectRiderCustomization(0);
    }

    /// <summary>
    /// Same selection rules as SelectBikeCustomization, but it enables and labels only the
    /// right-hand buy button.
    /// </summary>
    private void SelectRiderCustomization(int customizationId)
    {
        this.riderSkinGrid.buttons[0].highlightedSprite.gameObject.SetActive(customizationId == 0);
        this.riderSkinGrid.buttons[1].highlightedSprite.gameObject.SetActive(customizationId == 1);
        this.riderSkinGrid.buttons[2].highlightedSprite.gameObject.SetActive(customizationId == 2);
        
        var customization = riderCustomizations[customizationId];

        if (customization.id != this.oldRiderSkinId)
        {
            SetRiderSkin(customization);

            if(customization.isAdVideoReward)
            {
                if(MonoSingleton<AdManager>.instance.hasRewardedVideo == true)
                {
                    buyButtonRight.isEnabled = true;
                    var translatedText = "<sprite name=video> " + Language.GetTranslatedText("VIRTUALITEM_WATCHVIDEO_PRICETAG");
                    buyButtonRightLabel.text = translatedText;
                    buyButtonRightLabel.text = translatedText;
                }
                else
                {
                    buyButtonRight.isEnabled = false;
                    buyButtonRightLabel.text = Language.GetTranslatedText("MENU_ENDSCREEN_WATCHTRAILER_NOTRAILER");
                }
            }
            else
            {
                buyButtonRight.isEnabled = true;
                var translatedText = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", customization.price.turboLabelString);
                buyButtonRightLabel.text = translatedText;
                buyButtonRightLabel.text = translatedText;
            }

            this.customizationReward = customization;
        }
    }

    /// <summary>
    /// Same first-update rule as SetBikeSkin. After skinning, it also passes the world heights of
    /// the toe and head markers to the shader.
    /// </summary>
    private void SetRiderSkin(VirtualItems.VirtualRiderCustomizeItem customization)
    {
        if (customization.id != oldRiderSkinId)
        {
            bool firstUpdate = false;

            if (string.IsNullOrEmpty(oldRiderSkinId))
            {
                firstUpdate = true;
                oldRiderSkinId = customization.id;
            }
            
            this.riderRenderer.enabled = true;
            BikeAndRiderSkinner.SetRiderShopSkin(this.riderRenderer, customization.rider.id, oldRiderSkinId, customization.id, false, false);
            oldRiderSkinId = customization.id;

            // Set on sharedMaterial, so every renderer using that material receives these _ToePos
            // and _HeadPos values.
            this.riderRenderer.sharedMaterial.SetFloat("_ToePos", riderToePosition.position.y);
            this.riderRenderer.sharedMaterial.SetFloat("_HeadPos", riderHeadPosition.position.y);

            if(!firstUpdate)
            {
                // Don't animate the opening in
                switchRiderSkinAnimator.Play("Switch Rider Skin", 0, 0f);
            }
        }
    }

    /// <summary>
    /// Argument is the slot index as text, parsed the same way as for bikes.
    /// </summary>
    private void OnClickCustomizeRider(MenuButton.ClickEvent e)
    {
        SelectRiderCustomization(int.Parse(e.arguments[0]));
    }

    // Money or Rockets

    private bool InitMoneyOrRockets()
    {
        LevelRewards.LevelReward reward = LevelRewards.Get(level);

        hasSeenMoneyOrRockets = true;
        goldGraphicsRoot.SetActive(false);
        cashGraphicsRoot.SetActive(false);
        rocketMeshRoot.SetActive(false);
        closeButtonRoot.SetActive(false);

        // Each lambda captures reward and checks TopBar.hasInstance only when Collect is pressed,
        // so a missing top bar skips the fly-in animation but not the particles.
        if (reward.goldBars > 0)
        {
            goldGraphicsRoot.SetActive(true);
            rocketOrMoneyTitleLabel.text = Language.GetTranslatedText("POPUP_LEVELUP_GOLDREWARDTITLE", reward.goldBars);
            collectAnimationAction = () =>
            {
                if (TopBar.hasInstance)
                {
                    TopBar.instance.topBarCurrency.goldRewardAnimation.Animate(TopBarCurrencyAnimation.CurrencyType.Gold, reward.goldBars, goldTexture.transform.position, () =>
                    {
                        TopBar.instance.RefreshMoney(true);
                        MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
                    });
                }
            };
        }
        else if (reward.rockets > 0)
        {
            rocketMeshRoot.SetActive(true);
			rocketOrMoneyTitleLabel.text = Language.GetTranslatedText("POPUP_LEVELUP_ROCKETSREWARDTITLE", reward.rockets);
			collectAnimationAction = () =>
            {
                if (TopBar.hasInstance)
                {
                    TopBar.instance.topBarCurrency.rocketRewardAnimation.Animate(TopBarCurrencyAnimation.CurrencyType.Rocket, reward.rockets, rocketMeshRoot.transform.position, () =>
                    {
                        TopBar.instance.RefreshMoney(true);
                        MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
                    });
                }
            };
        }
        else if (reward.cash > 0)
        {
            cashGraphicsRoot.SetActive(true);
            rocketOrMoneyTitleLabel.text = Language.GetTranslatedText("POPUP_LEVELUP_CASHREWARDTITLE", reward.cash);

            // Cash alone may carry a premium bonus: the bonus badge follows the premium status,
            // and the collect action flies reward.totalCash rather than reward.cash.
            premiumBonusRoot.SetActive(Premium.hasPremium);
            shouldAnimatePremiumCash = true;

            collectAnimationAction = () =>
            {
                if (TopBar.hasInstance)
                {   
                    TopBar.instance.topBarCurrency.cashRewardAnimation.Animate(reward.totalCash, cashTexture.transform.position, () =>
                    {
                        TopBar.instance.RefreshMoney(true);
                        MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
                    });
                }
            };
        }
        else 
        {
            rocketOrMoneyTitleLabel.text = string.Empty;
            collectButtonLabel.text = Language.GetTranslatedText("BUTTON_CLOSE");
            return false;
        }

        // Common values
        titleKey = "POPUP_LEVELUP_YOU_REACHED_LEVEL";
        collectButtonRoot.SetActive(true);
        buyButtonCenteredRoot.SetActive(false);
        buyButtonRightRoot.SetActive(false);
        rocketOrMoneyRewardRoot.SetActive(true);
        
        return true;
    }

    /// <summary>
    /// Shared by the close button, the collect and purchase delays, and OnInComplete. It advances
    /// to the next unseen reward or, when none remain, refreshes the top bar and starts the Out
    /// animation.
    /// </summary>
    public override void OnClickBack()
    {
        if (hasMoreRewardsToShow)
        {
            AnimateNextReward();
        }
        else
        {
            if(TopBar.hasInstance)
            {
                TopBar.instance.RefreshMoney(true);
            }

            animator.SetTrigger("Out");
        }
    }

    /// <summary>
    /// Plays the currency fly-in and particles, then disables the button so repeated taps cannot
    /// collect twice. It advances after half a second.
    /// </summary>
    private void OnClickCollect()
    {
        if (collectAnimationAction != null)
        {
            collectAnimationAction();
        }

        collectRewardParticles.Play();
        collectButton.isEnabled = false;
        // Invoke looks the method up by its name string, so renaming OnClickBack would silently
        // stop this call.
        base.Invoke("OnClickBack", 0.5f);
    }

    /// <summary>
    /// Pushes the current meshes out and fires the animator's Next trigger. The new panel is built
    /// in the OnShowNextReward event, not here.
    /// </summary>
    private void AnimateNextReward()
    {
        float duration;
        meshAnimationRoot.Play(MenuAnimation.Direction.PushOut, 0f, out duration);
        animator.SetTrigger("Next");
    }

    /// <summary>
    /// Buys the selected skin by rewarded video or with currency, based on its runtime type. A
    /// failed currency purchase shows the top bar's can't-afford prompt and leaves the popup on
    /// this panel.
    /// </summary>
    private void OnClickBuy()
    {
        if (customizationReward == null)
        {
            // This was the case where you already own everything in your level up to your current level.
            OnClickBack();
            return;
        }

        if(customizationReward is VirtualItems.VirtualBikeCustomizeItem)
        {
            var item = customizationReward as VirtualItems.VirtualBikeCustomizeItem;
            
            if(item.isAdVideoReward)
            {
                // The video button is disabled while the ad runs; the no-ads and failure callbacks
                // enable it again so the user can retry.
                SetVideoButtonEnabled(false);
                item.PurchaseWithRewardedVideo(OnPurchaseBikeCustomizationComplete, OnNoAvailableAds, OnAdPurchaseFailed);
            }
            else
            {
                if (item.Purchase())
                {
                    OnPurchaseBikeCustomizationComplete();
                }
                else
                {
                    TopBar.instance.ShowCantAffordItem(item);
                }
            }
        }
        else if(customizationReward is VirtualItems.VirtualRiderCustomizeItem)
        {
            var item = customizationReward as VirtualItems.VirtualRiderCustomizeItem;

            if(item.isAdVideoReward)
            {
                SetVideoButtonEnabled(false);
                item.PurchaseWithRewardedVideo(OnPurchaseRiderCustomizationComplete, OnNoAvailableAds, OnAdPurchaseFailed);
            }
            else
            {
                if (item.Purchase())
                {
                    OnPurchaseRiderCustomizationComplete();
                }
                else
                {
                    TopBar.instance.ShowCantAffordItem(item);
                }
            }
        }
    }

    /// <summary>
    /// Equips the skin's bike before the skin itself, then disables every button until
    /// InitNextReward or the close takes over half a second later.
    /// </summary>
    private void OnPurchaseBikeCustomizationComplete()
    {
        var item = customizationReward as VirtualItems.VirtualBikeCustomizeItem;
        item.bike.Equip(false);
        item.Equip();

        MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();

        purchaseBikeskinParticles.Play();
        SetButtonsEnabled(false);
        base.Invoke("OnClickBack", 0.5f);
    }

    /// <summary>
    /// Rider counterpart: equips the rider, then the skin, then advances the same way.
    /// </summary>
    private void OnPurchaseRiderCustomizationComplete()
    {
        var item = customizationReward as VirtualItems.VirtualRiderCustomizeItem;
        item.rider.Equip();
        item.Equip();

        MonoSingleton<GameSoundManager>.instance.PlayPurchaseItem();
        
        purchaseRiderskinParticles.Play();
        SetButtonsEnabled(false);
        base.Invoke("OnClickBack", 0.5f);
    }

    private void OnNoAvailableAds()
    {
        SetVideoButtonEnabled(true);
    }

    private void OnAdPurchaseFailed()
    {
        SetVideoButtonEnabled(true);
    }

    /// <summary>
    /// During gameplay (a GameSystem exists) this leaves for the bike shop menu; elsewhere it pops
    /// this popup first and opens the shop in the pop callback.
    /// </summary>
    private void OnClickShowBikeShop()
    {
        var menuName = "BikeShop";
        if(MonoSingleton<GameSystem>.hasInstance)
        {
            EndScreenTools.ExitToMenu<BikeShopMenu>(menuName);
        }
        else
        {
            MonoSingleton<PopupSystem>.instance.Pop(popup =>
            {
                MonoSingleton<MenuPreloader>.instance.ShowBikeShop();
            });
        }
    }

    /// <summary>
    /// Same routing as OnClickShowBikeShop, but to the rider shop.
    /// </summary>
    private void OnClickShowRiderShop()
    {
        var menuName = "RiderShop";

        if(MonoSingleton<GameSystem>.hasInstance)
        {
            EndScreenTools.ExitToMenu<RiderShopMenu>(menuName);
        }
        else
        {
            MonoSingleton<PopupSystem>.instance.Pop(popup =>
            {
                MonoSingleton<MenuPreloader>.instance.ShowRiderShop();
            });
        }
    }

    /// <summary>
    /// Returns the push-in duration reported by MenuAnimation, or 0 when no mesh animation root is
    /// assigned.
    /// </summary>
    private float PushInMeshes()
    {
        float totalTime = 0f;

        if (meshAnimationRoot != null)
        {
            meshAnimationRoot.Play(MenuAnimation.Direction.PushIn, .2f, out totalTime);
        }

        return totalTime;
    }

    /// <summary>
    /// For premium players it tweens the cash title from the base reward to the total with the
    /// premium bonus, once per cash panel. Gold and rocket panels never set
    /// shouldAnimatePremiumCash, so they skip the tween.
    /// </summary>
    private void AnimatePremiumBonus()
    {
        if(!Premium.hasPremium)
        {
            return;
        }

        if(shouldAnimatePremiumCash)
        {
            var levelReward = LevelRewards.Get(level);

            TweenAmountLabel tweenLabel = rocketOrMoneyTitleLabel.GetComponent<TweenAmountLabel>();
            tweenLabel.format = Language.GetTranslatedText("POPUP_LEVELUP_CASHREWARDTITLE");
            tweenLabel.from = levelReward.cash;
            tweenLabel.to = levelReward.totalCash;
            tweenLabel.PlayForward();

            shouldAnimatePremiumCash = false;
        }
    }

    /// <summary>
    /// GetComponentsInChildren without arguments skips inactive objects, so buttons under hidden
    /// roots keep their state.
    /// </summary>
    private void SetButtonsEnabled(bool enabled)
    {
        UIButton[] buttons = this.GetComponentsInChildren<UIButton>();
        foreach(UIButton button in buttons)
        {
            button.isEnabled = enabled;
        }
    }

    /// <summary>
    /// Toggles the buy buttons' component enabled flag, which is a separate setting from the
    /// isEnabled state set when a skin is selected; null buttons are skipped.
    /// </summary>
    private void SetVideoButtonEnabled(bool enabled)
    {
        if(buyButtonCentered != null)
        {
            buyButtonCentered.enabled = enabled;
        }

        if(buyButtonRight != null)
        {
            buyButtonRight.enabled = enabled;
        }
    }
}
