/*
 * Drives a refresh spinner. SetVisibility sets the sprite's alpha and turns the sprite off at zero
 * or below, and the two spin methods enable or disable the state of the animation's default clip.
 */
using UnityEngine;

public class LeaderboardRefreshIndicator : MonoBehaviour 
{
	
	[SerializeField]
	private Animation refreshAnimation;
	
	[SerializeField]
	private UISprite sprite;
	
	public void SetVisibility(float alpha)
	{
		sprite.enabled = alpha > 0;
		
		Color tempColor = sprite.color;
		tempColor.a = alpha;
		sprite.color = tempColor;
	}
	
	public void StartSpinning()
	{
		// The state is looked up by the name of the default clip, so only that clip is toggled.
		string spinClipName = refreshAnimation.clip.name;
		AnimationState spinState = refreshAnimation[spinClipName];
		spinState.enabled = true;
	}
	
	public void StopSpinning()
	{
		string spinClipName = refreshAnimation.clip.name;
		AnimationState spinState = refreshAnimation[spinClipName];
		spinState.enabled = false;
	}

}
