/*
 * Swaps the sprite to an event atlas and sprite name while its category is active, and restores
 * the look cached in Start afterwards. It only writes when the state or atlas changes.
 */
using UnityEngine;

[RequireComponent(typeof(UISprite))]
public class GameEventSprite : MonoBehaviour
{
	public string category;
	public string atlasName;
	public string spriteName;

	UIAtlas oldAtlas;
	string oldSpriteName;

	bool isUsingEvent = false;


	UISprite sprite;
	
	
	void Awake()
	{
		sprite = GetComponent<UISprite>();
	}
	
	// Use for caching old image
	// 
	void Start () 
	{
		oldAtlas = sprite.atlas;
		oldSpriteName = sprite.spriteName;
	}

	// Checks if Event is currently active
	//
	void Update () 
	{
		Drasania.Net.GameEventManager gameEventManager = MonoSingleton<TurboNet>.instance.gameEventManager;
		
		if(gameEventManager.IsEventActive(category))
		{
			var atlas = gameEventManager.GetAtlas(category, atlasName);
			
			// If the atlas is not available yet, the current sprite is left as it is until a later
			// frame finds it.
			if(atlas != null)
			{
				if(!isUsingEvent || atlas != sprite.atlas)
				{
					sprite.atlas = atlas;
					sprite.spriteName = spriteName;
						
					isUsingEvent = true;
				}
			}
		}
		else
		{
			if(isUsingEvent)
			{
				sprite.atlas = oldAtlas;
				sprite.spriteName = oldSpriteName;
					
				isUsingEvent = false;
			}
		}
	}
}
