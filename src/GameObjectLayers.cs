/*
 * Exposes Unity layer indices for named UI layers. Each getter calls LayerMask.NameToLayer on
 * every access without caching, and gets -1 if no layer has that name.
 */
using UnityEngine;

public static class GameObjectLayers
{
    public static int ActivitySpinner
    {
        get
        {
            return LayerMask.NameToLayer("ActivitySpinner");
        }
    }

    public static int Popup
    {
        get
        {
            return LayerMask.NameToLayer("Popup");
        }
    }

    public static int Menu
    {
        get
        {
            return LayerMask.NameToLayer("Menu");
        }
    }

    public static int HUD
    {
        get
        {
            return LayerMask.NameToLayer("HUD");
        }
    }

    public static int MoreMenu
    {
        get
        {
            // The layer name contains a space, unlike the property name.
            return LayerMask.NameToLayer("More Menu");
        }
    }

    public static int TopBar
    {
        get
        {
            return LayerMask.NameToLayer("TopBar");
        }
    }

    public static int EveryplayHUD
    {
        get
        {
            return LayerMask.NameToLayer("EveryplayHUD");
        }
    }
}
