/*
 * Shows one requirement's description and, on SetChecked, shows exactly one of the completed or
 * failed sprites based on the requirement's fulfilled flag.
 */
using UnityEngine;

public class MissionTemplate : MonoBehaviour {

	public UILabel missionLabel;
	public UISprite completedSprite;
	public UISprite failedSprite;
	public GameObject line;

	private Requirement requirement;

	public void Init(Requirement requirement){
		this.requirement = requirement;
		missionLabel.text = requirement.description;
	}

	/// <summary>
	/// Needs Init first, and reads isFulfilled at the time of the call.
	/// </summary>
	public void SetChecked(){
		completedSprite.gameObject.SetActive(requirement.isFulfilled);
		failedSprite.gameObject.SetActive(!requirement.isFulfilled);
	}
}
