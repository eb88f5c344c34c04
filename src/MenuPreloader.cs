using System;
using UnityEngine;

/// <summary>
/// A small singleton to allow menus to preload some assets over a split frame. This should smooth out assets being downloaded
/// through content triggers.
/// </summary>
public class MenuPreloader : MonoSingleton<MenuPreloader>
{
    // Add additional menus here.
    private RiderShopMenu m_riderShop = null;
    private BikeShopMenu m_bikeShop = null;

    [NonSerialized] public bool unloadUnusedAssets = false;


/// <summary>
/// Reading this property hands the preloaded menu over and clears the cache, so the next read
/// creates a new instance.
/// </summary>
public RiderShopMenu riderShop {
	get {
		var menu = this.GetRiderShop();
		m_riderShop = null; // clear preload
		return menu;
	}
}

public BikeShopMenu bikeShop {
	get {
		var menu = this.GetBikeShop();
		m_bikeShop = null; // clear preload
		return menu;
	}
}


public bool areShopsPreloaded {
	get { return m_riderShop != null && m_bikeShop != null; }
}

    /// <summary>
    /// Only creates the shops that are not already cached, so calling this again is cheap.
    /// </summary>
    public void PreloadShops()
    {
        m_riderShop = m_riderShop ?? GetRiderShop();
        m_bikeShop = m_bikeShop ?? GetBikeShop();
    }


    public void ShowRiderShop()
    {
        var menu = GetRiderShop();
        m_riderShop = null; // clear preload
        MenuSystem.instance.Push(menu);
    }

    public void ShowBikeShop()
    {
        var menu = GetBikeShop();
        m_bikeShop = null; // clear preload
        MenuSystem.instance.Push(menu);
    }

    /// <summary>
    /// New menus are left inactive so they cost nothing until pushed.
    /// </summary>
    private RiderShopMenu GetRiderShop()
    {
        if (m_riderShop == null) {
			m_riderShop = MenuSystem.instance.CreateMenu<RiderShopMenu>("RiderShop");
			m_riderShop.Init();
			m_riderShop.gameObject.SetActive(false);
		}


		return m_riderShop;
    }

    private BikeShopMenu GetBikeShop()
    {
         
        if (m_bikeShop == null) {
			m_bikeShop = MenuSystem.instance.CreateMenu<BikeShopMenu>("BikeShop");
			m_bikeShop.Init();
			m_bikeShop.gameObject.SetActive(false);
		}
         
        return m_bikeShop;
    }
}
