using UnityEngine;

/// <summary>
/// Main-menu card for the starter pack offer; it opens the offer popup.
/// </summary>
public class StarterPackCard : MainMenuCard
{
	public GameObject openedRoot;

	public override void UpdateState()
	{
		base.UpdateState();
		StarterPackItem starterPackItem = item as StarterPackItem;
		if (openedRoot != null && starterPackItem != null)
		{
			openedRoot.SetActive(starterPackItem.isOpened);
		}
	}

	/// <summary>
	/// The Christmas or the regular pack, by the server's date when it is known.
	/// </summary>
	public void OnClickPlay()
	{
		if (!areInteractionsAllowed)
		{
			return;
		}
		System.DateTime? time = TimeUtil.serverLocalTimeAccurate;
		RealMoneyItems.UpdateStarterPackABTest();
		StarterPackPopup.Show(RealMoneyItems.GetCurrentStarterPack(time ?? TimeUtil.serverLocalTimeIfAvailable));
	}
}
