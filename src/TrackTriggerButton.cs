/*
 * Toolbar button for a trigger type. Setup looks the type up in a fixed table of sprite names,
 * shows that sprite and enables the button. Disable hides the sprite and disables the button.
 * Select and Deselect switch between a green tint and the default colors.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using TrackItems;

public class TrackTriggerButton : MonoBehaviour {
    [SerializeField] UISprite sprite = null;
    [SerializeField] UIButton button = null; 

    /// <summary>
    /// Setup indexes this table directly, so a trigger type missing here throws
    /// KeyNotFoundException.
    /// </summary>
    static Dictionary<Type, string> triggerSprites = new Dictionary<Type, string>() {
        { typeof(SupermanTrigger), "icon_trigger" }, 
        { typeof (TutorialTriggerUp), "icon_up" }, 
        { typeof (TutorialTriggerDown), "icon_down_whoops" }, 
        { typeof (TutorialTriggerDownWhoopsEnd), "icon_down_whoops_end" }, 
        { typeof (TutorialTriggerForward), "icon_pedal" }, 
        { typeof (TutorialTriggerDownLanding), "icon_down_landing" }, 
        { typeof (TutorialTriggerBackflip), "icon_backflip" }, 
    }; 

    public void Setup(Type type) {
        sprite.spriteName = triggerSprites[type];
        button.isEnabled = true;
        sprite.enabled = true;
        Deselect();
    }

    public void Disable() {
        button.isEnabled = false;
        sprite.enabled = false;
    }

    public void Select() {
        button.defaultColor = UnityEngine.Color.green;
        button.hover = UnityEngine.Color.green;
        button.UpdateColor(true);
    }

    /// <summary>
    /// Hover goes back to the default color so the green from Select doesn't linger on mouse-over.
    /// </summary>
    public void Deselect() {
        button.ResetDefaultColor();
        button.hover = button.defaultColor;
        button.UpdateColor(true);
    }
}
