using UnityEngine;
using VirtualItems;

/// <summary>
/// One rider's page in the rider shop: the rider card, the outfit panel once the rider is owned,
/// and the equipped bike standing behind. The rider counterpart of BikeShopPage, which shows a
/// RiderShopPage of its own as background.
/// </summary>
public class RiderShopPage : MonoBehaviour
{
    public RiderShopItem riderShopItem;
    public RiderShopCustomizePanel customizePanel;
    public BikeShopPage backgroundBikePage;

    [SerializeField]
    private GameObject content;
    [SerializeField]
    private UIPanel panel;

    private VirtualRiderItem riderItem;

    /// <summary>
    /// A page that is itself the background of a bike page shows only the rider; its own
    /// background bike is left alone, so the two pages do not set each other up in turn.
    /// </summary>
    private bool isBackgroundPage
    {
        get { return transform.parent != null && transform.parent.GetComponentInParent<BikeShopPage>() != null; }
    }

    public void Init(VirtualRiderItem rider, VirtualRiderCustomizeItem skin)
    {
        riderItem = rider;

        if (!isBackgroundPage)
        {
            gameObject.name = rider.id;
        }

        riderShopItem.Init(rider, skin);

        if (customizePanel != null && !isBackgroundPage)
        {
            // The outfit list is built once; later calls only refresh it.
            if (!customizePanel.isInitialized)
            {
                customizePanel.Init(rider);
            }
            customizePanel.gameObject.SetActive(rider.isOwned);
        }
        else if (customizePanel != null)
        {
            customizePanel.gameObject.SetActive(false);
        }

        if (content != null)
        {
            content.SetActive(true);
        }

        if (backgroundBikePage != null)
        {
            if (isBackgroundPage)
            {
                backgroundBikePage.gameObject.SetActive(false);
            }
            else
            {
                backgroundBikePage.Init(VirtualItemList.instance.currentBike);
            }
        }
    }

    /// <summary>
    /// Each page fills one cell of the shop grid.
    /// </summary>
    public void SetSize(Vector2 cellSize)
    {
        if (panel != null)
        {
            panel.baseClipRegion = new Vector4(0f, 0f, cellSize.x, cellSize.y);
            panel.clipOffset = Vector2.zero;
        }
    }

    /// <summary>
    /// Pages away from the centre of the grid are hidden rather than destroyed.
    /// </summary>
    public void ShowPage(bool show)
    {
        if (content != null && content.activeSelf != show)
        {
            content.SetActive(show);
        }

        riderShopItem.Show(show);

        if (backgroundBikePage != null && !isBackgroundPage)
        {
            backgroundBikePage.ShowPage(show);
        }
    }

    /// <summary>
    /// Refreshes ownership, equip state and outfits after purchases or a data download.
    /// </summary>
    public void UpdateEntireState()
    {
        if (riderItem == null)
        {
            return;
        }

        riderShopItem.UpdateRider();

        if (customizePanel != null && !isBackgroundPage)
        {
            customizePanel.gameObject.SetActive(riderItem.isOwned);
            if (customizePanel.isInitialized)
            {
                customizePanel.UpdateCustomizations();
            }
        }

        if (backgroundBikePage != null && !isBackgroundPage)
        {
            backgroundBikePage.UpdatePage();
        }
    }
}
