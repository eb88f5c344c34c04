using UnityEngine;
using VirtualItems;

/// <summary>
/// Suggests a better bike after repeated lost career races (a division track or a boss). The race
/// counts restarts in this session; GameProgress keeps the restarts on the track since the popup
/// was last shown. When both reach their minimum (DebugSettings can set them) and there is an
/// upgrade or a next bike to buy, ShowPopupIfNeeded shows it: the player can go to the bike shop,
/// close it, or never see it again.
/// </summary>
public class UpgradePopup : Popup
{
	const int defaultMinSessionLosingStreak = 3;
	const int defaultMinTotalLosingStreak = 5;

	[SerializeField]
	private TurboLabel titleLabel;
	[SerializeField]
	private TurboLabel messageLabel;
	[SerializeField]
	private MenuButton shopButton;
	[SerializeField]
	private TurboLabel shopLabel;
	[SerializeField]
	private MenuButton closeButton;
	[SerializeField]
	private TurboLabel closeLabel;
	[SerializeField]
	private MenuButton neverShowButton;
	[SerializeField]
	private TurboLabel neverShowLabel;

	private TrackDescriptor track;
	private int sessionLosingStreak;

	static int minSessionLosingStreak
	{
		get
		{
			int debugValue = DebugSettings.instance.minSessionLosingStreak;
			return debugValue > 0 ? debugValue : defaultMinSessionLosingStreak;
		}
	}

	static int minTotalLosingStreak
	{
		get
		{
			int debugValue = DebugSettings.instance.minTotalLosingStreak;
			return debugValue > 0 ? debugValue : defaultMinTotalLosingStreak;
		}
	}

	public void Init(TrackDescriptor track)
	{
		this.track = track;
		sessionLosingStreak = 0;

		WireButton(shopButton, "Shop");
		WireButton(closeButton, "Close");
		WireButton(neverShowButton, "NeverShow");

		titleLabel.text = Language.GetTranslatedText("POPUP_UPGRADE_TITLE");
		messageLabel.text = Language.GetTranslatedText("POPUP_UPGRADE_MESSAGE");
		shopLabel.text = Language.GetTranslatedText("POPUP_UPGRADE_SHOP_BUTTON");
		closeLabel.text = Language.GetTranslatedText("POPUP_UPGRADE_CLOSE_BUTTON");
		neverShowLabel.text = Language.GetTranslatedText("POPUP_UPGRADE_NEVERSHOW_BUTTON");
	}

	static void WireButton(MenuButton button, string functionName)
	{
		if (button != null && string.IsNullOrEmpty(button.functionName))
		{
			button.functionName = functionName;
		}
	}

	public void IncrementSessionLosingStreak()
	{
		sessionLosingStreak++;
	}

	/// <summary>
	/// After a win, or once the popup was shown, both streaks start again.
	/// </summary>
	public void ClearLosingStreak()
	{
		sessionLosingStreak = 0;

		DivisionItem division = MainMenuItemList.activeMainMenuItem as DivisionItem;
		if (division != null && track != null)
		{
			division.division.GetTrackProgress(track).validRestartsSinceShowingUpgradePopup = 0;
			division.division.SetAttemptsDirty();
		}

		BossItem boss = MainMenuItemList.activeMainMenuItem as BossItem;
		if (boss != null)
		{
			boss.progress.validRestartsSinceShowingUpgradePopup = 0;
		}
	}

	/// <summary>
	/// Restarts on this track (or boss) since the popup was last shown, kept in GameProgress.
	/// </summary>
	int totalLosingStreak
	{
		get
		{
			DivisionItem division = MainMenuItemList.activeMainMenuItem as DivisionItem;
			if (division != null && track != null)
			{
				return division.division.GetTrackProgress(track).validRestartsSinceShowingUpgradePopup;
			}

			BossItem boss = MainMenuItemList.activeMainMenuItem as BossItem;
			if (boss != null)
			{
				return boss.progress.validRestartsSinceShowingUpgradePopup;
			}
			return 0;
		}
	}

	static bool hasSomethingToBuy
	{
		get
		{
			VirtualItemList vil = MonoSingleton<VirtualItemList>.instance;
			VirtualBikeItem bike = vil.currentBike;
			if (bike.pedal.canPurchase || bike.pump.canPurchase || bike.jump.canPurchase)
			{
				return true;
			}

			VirtualBikeItem nextBike = vil.nextBikePurchase;
			return nextBike != null && nextBike.canPurchase;
		}
	}

	/// <summary>
	/// Shows the popup when the player keeps losing and could buy an improvement; returns whether
	/// it was shown.
	/// </summary>
	public bool ShowPopupIfNeeded()
	{
		if (!GamePrefs.canShowUpgradePopup)
		{
			return false;
		}

		if (sessionLosingStreak < minSessionLosingStreak || totalLosingStreak < minTotalLosingStreak)
		{
			return false;
		}

		if (!hasSomethingToBuy)
		{
			return false;
		}

		ClearLosingStreak();
		MonoSingleton<PopupSystem>.instance.Push(this);
		MonoSingleton<Analytics>.instance.TrackSwrveEvent("popup.upgrade.enter");
		return true;
	}

	void OnClickShop()
	{
		if (MonoSingleton<PopupSystem>.instance.IsTransitioning())
		{
			return;
		}

		MonoSingleton<PopupSystem>.instance.Pop(popup =>
		{
			EndScreenTools.ExitToMenu<BikeShopMenu>("BikeShop");
		});
	}

	void OnClickClose()
	{
		if (!MonoSingleton<PopupSystem>.instance.IsTransitioning())
		{
			MonoSingleton<PopupSystem>.instance.Pop();
		}
	}

	void OnClickNeverShow()
	{
		GamePrefs.canShowUpgradePopup = false;
		GamePrefs.Save();
		OnClickClose();
	}

	public override void OnClickBack()
	{
		OnClickClose();
	}
}
