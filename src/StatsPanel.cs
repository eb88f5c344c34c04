using UnityEngine;
using VirtualItems;

/// <summary>
/// The three stat bars of a bike (pedal, pump, jump): the level reached of each, out of the most
/// the bike can reach. Bars animate when a level changes.
/// </summary>
public class StatsPanel : MonoBehaviour
{
    public StatsBar pedalBar;
    public StatsBar pumpBar;
    public StatsBar jumpBar;

    /// <summary>
    /// The player's own bike, with its current upgrades.
    /// </summary>
    public void AnimateUpdate(VirtualBikeItem bike)
    {
        AnimateBar(pedalBar, bike.pedal.currentLevel, bike.pedal.maxLevel);
        AnimateBar(pumpBar, bike.pump.currentLevel, bike.pump.maxLevel);
        AnimateBar(jumpBar, bike.jump.currentLevel, bike.jump.maxLevel);
    }

    /// <summary>
    /// Another player's bike: their upgrade levels, on the limits of that bike.
    /// </summary>
    public void AnimateUpdate(string bikeId, PlayerInformation.BikeStats stats)
    {
        VirtualBikeItem bike = MonoSingleton<VirtualItemList>.instance.GetItem(bikeId) as VirtualBikeItem;
        int pedalMax = bike != null ? bike.pedal.maxLevel : VirtualUpgradeItem.globalMaxLevel;
        int pumpMax = bike != null ? bike.pump.maxLevel : VirtualUpgradeItem.globalMaxLevel;
        int jumpMax = bike != null ? bike.jump.maxLevel : VirtualUpgradeItem.globalMaxLevel;

        AnimateBar(pedalBar, stats.pedalUpgrades, pedalMax);
        AnimateBar(pumpBar, stats.pumpUpgrades, pumpMax);
        AnimateBar(jumpBar, stats.jumpUpgrades, jumpMax);
    }

    private static void AnimateBar(StatsBar bar, int level, int maxLevel)
    {
        bar.SetStat(level, maxLevel);
        bar.Animate();
    }
}
