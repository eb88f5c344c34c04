/*
 * Swaps NGUI sprites and buttons to art from a jam event's atlas while that event is loaded, and
 * puts the original art back once the event is gone. Restorable holds the polling state machine.
 * The sprite and button subclasses capture the original look in their constructors and override
 * LoadEvent and Restore. Nothing changes unless callers keep calling Poll.
 */
using UnityEngine;

using Drasania.Net;

public static class EventMenuHelper
{
    public class Restorable : Pollable
    {
        // Fields
        protected CachedJamEvent cachedEvent;
        /// <summary>
        /// Holds the event's updateCount from the last load or restore, so a higher count triggers
        /// a reload.
        /// </summary>
        private int lastSeenUpdateCount;
        private System.Action onEventLoaded;
        private System.Action onRestore;


        // Properties
        public bool hasLoadedEvent { get; private set; }
        public bool hasRestored { get; private set; }


        // Public
        public Restorable(CachedJamEvent cachedEvent, System.Action onEventLoaded, System.Action onRestore)
        {
            this.cachedEvent = cachedEvent;
            this.onEventLoaded = onEventLoaded;
            this.onRestore = onRestore;
        }


        public void Poll()
        {
            // A null event never counts as updated, and ShouldLoadEvent also rejects it, so
            // nothing loads without one.
            bool shouldUpdate = cachedEvent != null && cachedEvent.updateCount > lastSeenUpdateCount;

            if(!hasLoadedEvent || shouldUpdate)
            {
                if(ShouldLoadEvent())
                {
                    lastSeenUpdateCount = cachedEvent.updateCount;
                    hasLoadedEvent = true;
                    hasRestored = false;

                    // Load Event
                    LoadEvent();

                    if(onEventLoaded != null)
                        onEventLoaded();
                }
            }


            // A restore only follows a load, and it clears hasLoadedEvent so a later event can
            // load again. A load and a restore can both happen in the same Poll.
            if(hasLoadedEvent && !hasRestored && ShouldRestore())
            {
                lastSeenUpdateCount = cachedEvent.updateCount;
                hasLoadedEvent = false;
                hasRestored = true;

                // Restore state
                Restore();

                if(onRestore != null)
                    onRestore();
            }
         }

        // Can Override
        virtual protected void LoadEvent() { }

         virtual protected void Restore() { }


        virtual protected bool ShouldLoadEvent()
		{
            JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;

            if(cachedEvent != null && cachedEvent.HasItem() && jamEventManager.IsAllEventDataLoaded(cachedEvent.Get()))
            {
                return true;
            }

			return false;
		}

        
		virtual protected bool ShouldRestore()
		{
            // A missing cache, an empty cache, or an event whose exists flag is false all count as
            // gone.
            if(cachedEvent == null || !cachedEvent.HasItem() || !cachedEvent.Get().exists)
			{
				return true;
			}
			
			return false;
		}
    }

	public class SpriteRestore : Restorable
	{
        protected UISprite sprite;
		protected UIAtlas originalAtlas;
		protected string originalSpriteName;
		protected int originalWidth;
		protected int originalHeight;
		
		protected string eventSpriteName;
		
		/// <summary>
		/// The sprite's atlas, name and size are captured here, so construct this before anything
		/// else changes the sprite.
		/// </summary>
		public SpriteRestore(CachedJamEvent cachedEvent, UISprite sprite, string eventSpriteName, System.Action onEventLoaded = null, System.Action onRestore = null) : base(cachedEvent, onEventLoaded, onRestore)
        {
            this.originalAtlas = sprite.atlas;
            this.originalWidth = sprite.width;
            this.originalHeight = sprite.height;
            this.sprite = sprite;
			this.originalSpriteName = sprite.spriteName;
			this.eventSpriteName = eventSpriteName;
		}
		
		protected override void LoadEvent()
		{
            JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
			
            UIAtlas atlas = jamEventManager.GetAtlas(cachedEvent.Get());
			UISpriteData data = atlas.GetSprite(eventSpriteName);
			
			// If the event atlas lacks the sprite, the original art stays, but Poll has still
			// marked the event as loaded.
			if(data == null)
				return;
			
			sprite.atlas = atlas;
			sprite.spriteName = eventSpriteName;
			
			// Height is kept and width follows the event sprite's aspect: a 200 by 100 sprite
			// shown 50 high becomes 100 wide. Setting the aspect source to Free lets the width be
			// set on its own.
			float ratio = (float)data.width / (float)data.height;
			
			sprite.keepAspectRatio  = UIWidget.AspectRatioSource.Free;
			sprite.width = System.Convert.ToInt32(sprite.height * ratio);
		}
		
		protected override void Restore()
		{
			sprite.atlas = originalAtlas;
			sprite.spriteName = originalSpriteName;
			
			sprite.width = originalWidth;
			sprite.height = originalHeight;
		}
	}

	public class ButtonRestore : SpriteRestore
	{
		public UIButton button;
		
		public string originalUpSpriteName;
		public string originalDownSpriteName;
		
		public string eventUpSpriteName;
		public string eventDownSpriteName;
		
		/// <summary>
		/// The button's own sprite widget is handed to SpriteRestore, with the up sprite as the
		/// event sprite.
		/// </summary>
		public ButtonRestore(CachedJamEvent cachedEvent, UIButton button, string eventUpSpriteName, string eventDownSpriteName, System.Action onEventLoaded = null, System.Action onRestore = null)
		: base(cachedEvent, button.sprite, eventUpSpriteName, onEventLoaded, onRestore)
		{
			this.button = button;
			
			originalUpSpriteName = button.normalSprite;
			originalDownSpriteName = button.pressedSprite;
			
			this.eventUpSpriteName = eventUpSpriteName;
			this.eventDownSpriteName = eventDownSpriteName;
		}
		
		protected override void LoadEvent()
		{
			JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
				
			UIAtlas atlas = jamEventManager.GetAtlas(cachedEvent.Get());

			UISpriteData upSprite = atlas.GetSprite(eventUpSpriteName);
			UISpriteData downSprite = atlas.GetSprite(eventDownSpriteName);
			
			// Swaps nothing unless both the up and down sprites exist, so the button never mixes
			// event and original states.
			if(upSprite != null && downSprite != null)
			{
				base.LoadEvent();
				
				button.normalSprite  = eventUpSpriteName;
				button.hoverSprite    = eventUpSpriteName;
				button.disabledSprite = eventUpSpriteName;
				button.pressedSprite  = eventDownSpriteName;
			}
		}
		
		protected override void Restore()
		{
			base.Restore();
			
			// Hover and disabled go back to the original normal sprite, because only the normal
			// and pressed names were captured.
			button.normalSprite  = originalUpSpriteName;
			button.hoverSprite    = originalUpSpriteName;
			button.disabledSprite = originalUpSpriteName;
			button.pressedSprite  = originalDownSpriteName;
		}
	}
}
