using UnityEngine;

/// <summary>
/// Shows a player's level, with the progress towards the next level.
/// </summary>
public class LevelBadge : MonoBehaviour
{
	public TurboLabel levelLabel;

	public UIProgressBar progressBar;

	public void SetLevel(PublicProfile profile)
	{
		levelLabel.text = profile.level.ToString();
		progressBar.value = (float)profile.levelProgress;
	}
}
