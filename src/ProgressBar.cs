/*
 * Scales the sprite width by a value clamped to 0..1: a starting width of 200 and a value of 0.5
 * give a width of 100.
 */
using UnityEngine;

public class Progressbar : MonoBehaviour {
	
	public UISprite progressSprite;
	
	private float maxSize;
	
	private float _value;
	
	public float value
	{
		get
		{
			return _value;
		}
		
		set
		{
			_value = Mathf.Clamp01( value );
			progressSprite.width = (int)( maxSize * _value );
		}
	}
	
	private void Awake() 
	{
		maxSize = progressSprite.width;
	}
}
