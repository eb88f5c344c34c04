using UnityEngine;
using VirtualItems;

/// <summary>
/// One upgrade row (pedal, pump or jump) of a bike card: the stat bar, the level, and the upgrade
/// button with the price of the next level. The button sends OnClickUpgradeStat to the menu
/// holding the card, with the bike id and the upgrade id as arguments 0 and 1.
/// </summary>
public class StatUpgradeUi : MonoBehaviour
{
	public TurboLabel titleLabel;
	public TurboLabel levelLabel;
	public TurboLabel priceLabel;
	public StatsBar statsBar;
	public MenuButton upgradeButton;
	public UIButton button;
	public GameObject maxedOutRoot;
	public GameObject premiumUpgradeRoot;

	private VirtualBikeItem bike;
	private VirtualUpgradeItem stat;
	private bool m_isEnabled = true;

	public VirtualUpgradeItem upgradeItem { get { return stat; } }

	/// <summary>
	/// Clearing it keeps the row visible but its button inert (the mini shop tutorial uses this to
	/// steer the player to one upgrade).
	/// </summary>
	public bool isEnabled
	{
		get { return m_isEnabled; }
		set
		{
			m_isEnabled = value;
			UpdateButtonState();
		}
	}

	public void Init(VirtualBikeItem bike, VirtualUpgradeItem stat)
	{
		this.bike = bike;
		this.stat = stat;

		if (upgradeButton != null)
		{
			if (string.IsNullOrEmpty(upgradeButton.functionName))
			{
				upgradeButton.functionName = "UpgradeStat";
			}
			upgradeButton.SetArgument(0, bike.id);
			upgradeButton.SetArgument(1, stat.id);
		}

		if (titleLabel != null)
		{
			titleLabel.text = Language.GetTranslatedText("MENU_BIKESHOP_STAT_" + stat.stat.ToString().ToUpperInvariant());
		}

		Refresh();
	}

	public void Refresh()
	{
		if (stat == null)
		{
			return;
		}

		stat.UpdateCurrentLevel();
		int level = stat.currentLevel;
		int maxLevel = stat.maxLevel;

		if (statsBar != null)
		{
			statsBar.SetStat(level, maxLevel);
			statsBar.Animate();
		}

		if (levelLabel != null)
		{
			levelLabel.text = level + "/" + maxLevel;
		}

		bool isMaxedOut = stat.isMaxedOut;
		if (maxedOutRoot != null)
		{
			maxedOutRoot.SetActive(isMaxedOut);
		}

		if (premiumUpgradeRoot != null)
		{
			premiumUpgradeRoot.SetActive(!isMaxedOut && stat.IsPremiumUpgrade(level + 1));
		}

		if (priceLabel != null)
		{
			priceLabel.text = isMaxedOut ? string.Empty : stat.turboLabelPriceTag;
		}

		if (upgradeButton != null)
		{
			// Upgrades of a bike that is not owned are not offered; a maxed stat shows its badge.
			upgradeButton.gameObject.SetActive(bike.isOwned && !isMaxedOut);
		}

		UpdateButtonState();
	}

	void UpdateButtonState()
	{
		bool interactable = m_isEnabled && stat != null && stat.canPurchase;
		if (button != null)
		{
			button.isEnabled = interactable;
		}
		if (upgradeButton != null)
		{
			upgradeButton.enabled = interactable;
		}
	}
}
