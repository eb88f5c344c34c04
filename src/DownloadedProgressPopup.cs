using UnityEngine;

/// <summary>
/// Tells the player that the progress stored on the server replaces the one on this device: it was
/// played on another device, or the local save failed to load. The Synchronizer sets what the OK
/// button does (apply the data and reload the menu scene, which also removes this popup).
/// </summary>
public class DownloadedProgressPopup : Popup
{
	public DownloadedProgressPopupButton okButton;

	[SerializeField]
	private GameObject otherDeviceText;
	[SerializeField]
	private GameObject failedToLoadText;

	public void ShowOtherDeviceText(bool otherDevice)
	{
		otherDeviceText.SetActive(otherDevice);
		failedToLoadText.SetActive(!otherDevice);
	}

	/// <summary>
	/// The downloaded progress has to be taken, so back does not close the popup.
	/// </summary>
	public override void OnClickBack()
	{
	}
}
