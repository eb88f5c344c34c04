/*
 * Toolbar button for a placeable track item. Setup builds an icon from the item type's prefab,
 * parents it under iconNode on the menu layer, then enables the button and resets its colors.
 * Select tints the button green, and Deselect restores the default colors.
 */
using System;
using UnityEngine;
using TrackItems;

public class TrackItemButton : MonoBehaviour {
    [SerializeField] UIButton button = null;
    [SerializeField] Transform iconNode = null;
    GameObject icon = null;

    public void Setup(Type type) {
        // Only the first Setup builds an icon; later calls keep it whatever type they pass.
        if (icon == null) {
            var item = TrackItemList.InstantiateTrackItemFromType(type) as PlaceableItem;
            var iconPrefab = GameResources.Load<GameObject>(item.prefab);
            icon = Instantiate<GameObject>(iconPrefab); 
            icon.transform.SetParent(iconNode, false);
            icon.SetLayer(GameObjectLayers.Menu); 
        }
        button.isEnabled = true;
        Deselect();
    }

    public void Disable() {
        button.isEnabled = false;
    }

    public void Select() {
        button.defaultColor = UnityEngine.Color.green;
        button.hover = UnityEngine.Color.green;
        button.UpdateColor(true);
    }

    public void Deselect() {
        button.ResetDefaultColor();
        // Hover takes the default color so the green from Select doesn't return on mouse-over.
        button.hover = button.defaultColor;
        button.UpdateColor(true);
    }


}
