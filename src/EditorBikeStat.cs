/*
 * Lets an editor step one upgrade level at a time between the item's base level and a fixed cap of
 * 40. Each step redraws a stats bar and greys out the increment or decrement control at either
 * bound.
 */
using UnityEngine;

public class EditorBikeStat : ClickTarget
{
    private VirtualItems.VirtualUpgradeItem item;

    public UIButton incrementButton;
    public UISprite incrementIcon;

    public UIButton decrementButton;
    public UISprite decrementIcon;

    public StatsBar statsBar;

    private int itemMaxLevel { get { return 40; } }

    [HideInInspector]
    public int value;

    Color enabledIconColor = Color.white;
    Color disabledIconColor = Color.gray;

    public void Init(VirtualItems.VirtualBikeItem bike, VirtualItems.VirtualUpgradeItem item) {
        this.item = item;
        // For example, editorLevel 2 with baseLevel 5 starts at 5, and editorLevel 55 starts at
        // 40.
        value = Mathf.Clamp(item.editorLevel, item.baseLevel, itemMaxLevel);
        Refresh();
    }

    public  void Refresh() {
        // Does nothing until Init has supplied an item.
        if (item == null) return;

        UpdateStat(value);
        UpdateButtons();
    }

    void UpdateButtons() {
        incrementButton.isEnabled = value < itemMaxLevel;
        decrementButton.isEnabled = value > item.baseLevel;

        incrementIcon.color = incrementButton.isEnabled ? enabledIconColor : disabledIconColor;
        decrementIcon.color = decrementButton.isEnabled ? enabledIconColor : disabledIconColor;
    }

    void OnClickIncrement() {
        value = Mathf.Min(value + 1, itemMaxLevel);
        Refresh();
    }

    void OnClickDecrement() {
        value = Mathf.Max(value - 1, item.baseLevel);
        Refresh();
    }

    public void UpdateStat(int currentLevel) {
        // The bar is scaled by item.maxLevel, not by the cap of 40 that limits the buttons.
        statsBar.SetStat(currentLevel, item.maxLevel);
        statsBar.Animate();
    }

}
