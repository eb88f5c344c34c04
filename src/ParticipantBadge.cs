/*
 * Fills a participant's badge labels and hands the user id to the attached MenuButton.
 */
using TMPro;
using UnityEngine;

public class ParticipantBadge : MonoBehaviour
{
	public void Init(string name, string userId, string time, int placement, bool hidePlacement)
	{
		nameLabel.text = name;
		timeLabel.text = time;
		// The placement text is blank when hidePlacement is set; otherwise it is the translated
		// placement string formatted with the number.
		placementLabel.text = ((!hidePlacement) ? Language.GetTranslatedText("MENU_ENDSCREENMENU_RESULTS_REGULAR_PLACEMENT", new object[]
		{
			placement
		}) : string.Empty);
		MenuButton menuButton = base.GetComponent<MenuButton>();
		// Each Init call appends one more argument. The button is disabled for career opponents
		// and for a null or empty id.
		menuButton.arguments.Add(userId);
		if (CareerOpponent.IsAnyCareerOpponent(userId) || string.IsNullOrEmpty(userId))
		{
			menuButton.enabled = false;
		}
	}

	public TurboLabel nameLabel;

	public TurboLabel timeLabel;

	public TurboLabel placementLabel;

	public UITexture profileTexture;

	public UISprite smallFrame;
}
