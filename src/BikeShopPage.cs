/*
 * Shows one bike's shop page. It holds the regular bike, a premium offer for bikes not yet owned,
 * a customize panel for owned bikes, and a background rider page. Init sets up every part with
 * skin loading deferred and shows a loading indicator. LoadBikeSkinAsync starts the resource
 * requests, and AsyncLoad.isDone reports when they are all finished. LoadBikeSkinNow then hides
 * the indicator, applies the skins, plays the scale-in animations and sets isBikeSkinLoaded.
 * UpdatePage re-syncs visibility with ownership and sets the animator to its "Owned" or "NotOwned"
 * state.
 */
using UnityEngine;
using VirtualItems;

public class BikeShopPage : MonoBehaviour
{
    public bool isBikeSkinLoaded { get; private set; }

    public BikeShopItem regularBike;
    public BikeMiniShopItem premiumBike;
    public BikeShopCustomizePanel customizePanel;
    public RiderShopPage backgroundRiderPage;
    public Animator animator;
    public Animation regularScaleInAnimation;
    public Animation premiumScaleInAnimation;

    [SerializeField]
    private GameObject content;
    [SerializeField]
    private GameObject loading;
    
    /// <summary>
    /// Stays null until Init. OnEnable checks it so the animator is never set up without a bike.
    /// </summary>
    private VirtualBikeItem bikeItem;

    public void Init(VirtualBikeItem bikeItem)
    {
        this.bikeItem = bikeItem;

        gameObject.name = bikeItem.id;

        // The state is refreshed now, but the renderer is left untouched until LoadBikeSkinNow.
        regularBike.Init(bikeItem, true, true);
        if (customizePanel != null)
        {
            customizePanel.Init(bikeItem);
        }

        if (bikeItem.isOwned)
        {
            if (premiumBike != null)
            {
                premiumBike.gameObject.SetActive(false);
            }

            if (customizePanel != null)
            {
                customizePanel.gameObject.SetActive(true);
            }
        }
        else
        {
            if (bikeItem.hasPremiumVersion)
            {
                // The premium stats are refreshed even when no premium widget is assigned.
                bikeItem.premiumBike.RefreshBikeStats();

                if (premiumBike != null)
                {
                    premiumBike.Init(bikeItem.premiumBike, true, true);
                }
            }

            if (premiumBike != null)
            {
                premiumBike.gameObject.SetActive(bikeItem.hasPremiumVersion);
            }

            if (customizePanel != null)
            {
                customizePanel.gameObject.SetActive(false);
            }
        }

        if (loading != null)
        {
            // The indicator stays visible until LoadBikeSkinNow hides it.
            loading.SetActive(true);
        }

        // Content is activated here, so the ShowPage(true) below sees no change and skips its own
        // animator call. InitializeAnimator is called directly instead.
        content.SetActive(true);
        InitializeAnimator();
        UpdatePage();
        ShowPage(true);

        if (backgroundRiderPage != null)
        {
            backgroundRiderPage.Init(VirtualItemList.instance.currentRider, null);
        }
    }

    private void OnEnable()
    {
        if (bikeItem != null)
        {
            InitializeAnimator();
        }
    }

    void InitializeAnimator()
    {
        animator.Play(bikeItem.isOwned ? "Owned" : "NotOwned");
    }

    public void ShowPage(bool show)
    {
        // The content and animator state change only when visibility actually flips. The rider
        // page is told on every call.
        if (content.activeSelf != show)
        {
            content.SetActive(show);
            if (show)
            {
                InitializeAnimator();
            }
        }

        if (backgroundRiderPage != null)
        {
            backgroundRiderPage.ShowPage(show);
        }
    }

    public AsyncLoad LoadBikeSkinAsync()
    {
        ResourceRequest mesh = BikeAndRiderSkinner.LoadBikeMeshAsync(bikeItem.id);
        ResourceRequest regularSkin = BikeAndRiderSkinner.LoadBikeTextureAsync(bikeItem.id, bikeItem.skin.id);
        ResourceRequest premiumSkin = null;
        // The premium texture is requested only when the premium offer is shown. This is the same
        // condition LoadBikeSkinNow uses to load the premium skin.
        if (!bikeItem.isOwned && bikeItem.hasPremiumVersion)
        {
            premiumSkin = BikeAndRiderSkinner.LoadBikeTextureAsync(bikeItem.id, bikeItem.premiumBike.skin.id);
        }

        AsyncLoad load = new AsyncLoad(this, mesh, regularSkin, premiumSkin);
        return load;
    }

    public void LoadBikeSkinNow()
    {
        if (loading != null)
        {
            loading.SetActive(false);
        }

        regularBike.LoadSkinNow();
        if (!bikeItem.isOwned && bikeItem.hasPremiumVersion)
        {
            premiumBike.LoadSkinNow();
        }

        if (regularScaleInAnimation != null)
        {
            regularScaleInAnimation.Play();
        }
        if (premiumScaleInAnimation != null)
        {
            premiumScaleInAnimation.Play();
        }

        // This is the only place the flag is set.
        isBikeSkinLoaded = true;
    }

    public void UpdatePage()
    {
        regularBike.UpdateBike();

        if (bikeItem.isOwned)
        {
            if (premiumBike != null)
            {
                premiumBike.gameObject.SetActive(false);
            }

            if (customizePanel != null)
            {
                customizePanel.gameObject.SetActive(true);
                // Customizations are refreshed only while the bike is owned and the panel is
                // visible.
                customizePanel.UpdateCustomizations();
            }
        }
        else
        {
            if (premiumBike != null)
            {
                premiumBike.UpdateBike();
                premiumBike.gameObject.SetActive(bikeItem.hasPremiumVersion);
            }

            if (customizePanel != null)
            {
                customizePanel.gameObject.SetActive(false);
            }
        }

        if (backgroundRiderPage != null)
        {
            backgroundRiderPage.Init(VirtualItemList.instance.currentRider, null);
            backgroundRiderPage.UpdateEntireState();
        }

        animator.Play(bikeItem.isOwned ? "Owned" : "NotOwned");
    }

    public void OnPlayBuyRegularBikeParticles()
    {
        regularBike.PlayBuyParticles();
    }

    /// <summary>
    /// Holds the three resource requests from LoadBikeSkinAsync. The premium request may be null.
    /// </summary>
    public class AsyncLoad
    {
        public BikeShopPage page;

        private ResourceRequest mesh;
        private ResourceRequest regularSkin;
        private ResourceRequest premiumSkin;

        internal AsyncLoad(BikeShopPage page, ResourceRequest mesh, ResourceRequest regularSkin, ResourceRequest premiumSkin)
        {
            this.page = page;
            this.mesh = mesh;
            this.regularSkin = regularSkin;
            this.premiumSkin = premiumSkin;
        }

        public bool isDone
        {
            // Example: mesh and regular texture done with no premium requested gives true; with a
            // premium request still running it gives false.
            get { return mesh.isDone && regularSkin.isDone && (premiumSkin == null || premiumSkin.isDone); }
        }
    }
}
