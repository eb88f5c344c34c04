/*
 * Shows a division entry in the main menu. Setup reads the division's completed-track count and
 * current track to fill the description, the progress bar (shown only when the item is unlocked),
 * an "n/m" label, the coin rewards and an environment icon. A play click saves the scroll position
 * and hands off to DivisionItem.Play.
 */
using System;
using UnityEngine;

public class DivisionCard : MainMenuCard
{
	public TurboLabel description;

	public TurboLabel progressLabel;

	public UIProgressBar progressBar;

	public GameObject cheatButton;

	public GameObject forwardButton;

	public CardCoinReward cardCoinReward;

	public UITexture icon;

	public DivisionItem divisionItem;

	private string currentEnvironment;

	private void Start()
	{
		cheatButton.SetActive(DebugSettings.instance.enableSkipCardButtons);
		forwardButton.SetActive(DebugSettings.instance.enableSkipCardButtons);
	}

	public override void Setup(MainMenuItem item)
	{
		base.Setup(item);
		divisionItem = item as DivisionItem;
		Division division = divisionItem.division;
		int completedTracks = division.CountCompletedTracks();
		description.text = division.currentTrack.name;
		progressBar.gameObject.SetActive(divisionItem.isUnlocked);
		// The division is done in floating point. For example, 3 of 8 tracks gives 0.375 on the
		// bar and "3/8" on the label.
		float value = (float)completedTracks / division.tracks.Count;
		progressBar.value = value;
		progressLabel.text = string.Format("{0}/{1}", completedTracks, division.tracks.Count);
		cardCoinReward.ShowRewards(divisionItem.rewards);
		SetIcon();
	}

	public void OnClickPlay()
	{
		// Clicks are ignored while the base card disallows interactions.
		if (areInteractionsAllowed)
		{
			mainMenu.SaveScrollPosition(divisionItem);
			divisionItem.Play();
		}
	}

	public void OnClickCheat()
	{
	}

	public void OnClickForward()
	{
	}

	public override void UpdateState()
	{
		base.UpdateState();
	}

	private void SetIcon()
	{
		string environment = divisionItem.division.currentTrack.environment;
		// The icon is loaded from the current track's environment path.
		Texture2D texture2D = GameResources.LoadTexture(Environments.GetEnvironmentIconPath(environment));
		if (texture2D != null)
		{
			icon.mainTexture = texture2D;
			return;
		}
		// If no texture is found, the unknown-environment icon is used. The description set in
		// Setup is also replaced with the unknown text, because SetIcon runs after it.
		texture2D = GameResources.LoadTexture(Environments.unknownEnvironmentIconPath);
		icon.mainTexture = texture2D;
		description.text = Language.GetTranslatedText("MENU_DIVISION_UNKNOWN");
	}
}
