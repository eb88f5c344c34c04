/*
 * Fading message panel. Show sets the text, fades label and background in over 0.5 s and schedules
 * Close. Hide cancels that schedule and starts the fade-out at once.
 */
using UnityEngine;

public class TrackEditorTooltip : MonoBehaviour {
    public UILabel label = null; 
    public UISprite background = null;

    private const float fadeDuration = 0.5f; 

    private void Awake() {
        //start invisible :
        TweenAlpha.Begin(label.gameObject, 0f, 0f); 
        TweenAlpha.Begin(background.gameObject, 0f, 0f);        
    } 

    public void Show(string message, float duration = 5f) {
        label.text = message; 
        
        //fade in :
        TweenAlpha.Begin(label.gameObject, fadeDuration, 1f); 
        TweenAlpha.Begin(background.gameObject, fadeDuration, 1f); 
        
        // Cancelling first lets a repeated Show restart the timer. With the default 5 s duration,
        // the fade-out begins 5.5 s after the call.
        CancelInvoke();
        Invoke ("Close", duration + fadeDuration ); 
    }
    
    public void Hide() {
		CancelInvoke (); 
        
        Close ();
    }

    private void Close() {
        //fade out :
        TweenAlpha.Begin(label.gameObject, fadeDuration, 0f); 
        TweenAlpha.Begin(background.gameObject, fadeDuration, 0f);      
    }

}
