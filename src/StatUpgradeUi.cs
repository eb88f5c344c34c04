using UnityEngine;
using VirtualItems;

/// <summary>
/// One upgrade row (pedal, pump or jump) of a bike card: the level bar (owned level, and the part
/// that can still be bought), the level, and the upgrade button with the price of the next level. The button sends OnClickUpgradeStat to the menu
/// holding the card, with the bike id and the upgrade id as arguments 0 and 1.
/// </summary>
public class StatUpgradeUi : MonoBehaviour
{
	public TurboLabel titleLabel;
	public TurboLabel levelLabel;
	public TurboLabel priceLabel;
	public UISprite levelFill;
	public UISprite reachableFill;
	public MenuButton upgradeButton;
	public GameObject maxedOutRoot;
	public GameObject premiumUpgradeRoot;

	private VirtualBikeItem bike;
	private VirtualUpgradeItem stat;
	private bool m_isEnabled = true;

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

		int level = stat.currentLevel;
		int maxLevel = stat.maxLevel;

		// The bar spans all levels a stat can ever have.
		float fullBar = VirtualUpgradeItem.globalMaxLevel;
		if (levelFill != null)
		{
			levelFill.fillAmount = Mathf.Clamp01(level / fullBar);
		}
		if (reachableFill != null)
		{
			reachableFill.fillAmount = Mathf.Clamp01(maxLevel / fullBar);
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
		if (upgradeButton == null)
		{
			return;
		}
		bool interactable = m_isEnabled && stat != null && stat.canPurchase;
		upgradeButton.enabled = interactable;
		UIButton button = upgradeButton.GetComponent<UIButton>();
		if (button != null)
		{
			button.isEnabled = interactable;
		}
	}
}
