/*
 * Reskins the button with event up and down sprites while its event category is active, and
 * restores the sprites cached in Start once the event ends. Update polls the event manager every
 * frame but only rewrites sprites when the state or atlas changes.
 */
using UnityEngine;

[RequireComponent(typeof(UIButton))]
public class GameEventButton : MonoBehaviour
{
	public string category;
	public string atlasName;
	public string spriteUp;
	public string spriteDown;

	UIAtlas oldAtlas;
	string oldSpriteUp;
	string oldSpriteDown;


	bool isUsingEvent = false;


	UIButton button;


	void Awake()
	{
		button = GetComponent<UIButton>();
	}


	// Use for caching old image
	// 
	void Start () 
	{
		oldAtlas = button.sprite.atlas;
		oldSpriteUp = button.normalSprite;
		oldSpriteDown = button.pressedSprite;
	}

	// Checks if Event is currently active
	//
	void Update () 
	{
		Drasania.Net.GameEventManager gameEventManager = MonoSingleton<TurboNet>.instance.gameEventManager;

		if(gameEventManager.IsEventActive(category))
		{
			UIAtlas atlas = gameEventManager.GetAtlas(category, atlasName);

			// While the event is active but its atlas is not yet available, the button keeps its
			// current look.
			if(atlas != null)
			{
				// Also reapplies the sprites when the manager returns a different atlas object.
				if(!isUsingEvent || button.sprite.atlas != atlas)
				{
					button.sprite.atlas = atlas;
					button.sprite.spriteName = spriteUp;

					button.hoverSprite = spriteUp;
					button.disabledSprite = spriteUp;
					button.normalSprite = spriteUp;
					button.pressedSprite = spriteDown;

					isUsingEvent = true;
				}
			}
		}
		else
		{
			if(isUsingEvent)
			{
				button.sprite.atlas = oldAtlas;
				button.sprite.spriteName = oldSpriteUp;

				button.hoverSprite = oldSpriteUp;
				button.disabledSprite = oldSpriteUp;
				button.normalSprite = oldSpriteUp;
				button.pressedSprite = oldSpriteDown;

				isUsingEvent = false;
			}
		}
	}
}
