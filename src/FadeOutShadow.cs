/*
 * Fades the sprite's alpha toward zero in step with the lock animator's "Unlocked" state on layer
 * 0, so it is half transparent at normalizedTime 0.5. In any other state it restores the starting
 * colour.
 */
using UnityEngine;

public class FadeOutShadow : MonoBehaviour {
	
	public Animator lockAnimator; 
	
	Color startColor;
	UISprite sprite;
	// Use this for initialization
	void Start () {
		sprite = GetComponent<UISprite>();
		startColor = sprite.color;
	}
	
	// Update is called once per frame
	void Update () {
		if( lockAnimator.GetCurrentAnimatorStateInfo(0).IsName("Unlocked") ) {
			Color endColor = startColor;
			endColor.a = 0;
		
			sprite.color = Color.Lerp(startColor, endColor, lockAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime);
		}else{
			sprite.color = startColor;	
		}
	}
}
