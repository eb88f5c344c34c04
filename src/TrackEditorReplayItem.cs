/*
 * One replay row in the track editor menu. Init shows the row number, the formatted finish time
 * and the lock icon. The click handlers report lock toggles and deletions back to the menu.
 */
using UnityEngine;

public class TrackEditorReplayItem : MonoBehaviour {
    public Replay replay = null; 
    public UILabel label = null;
    public UISprite lockedIcon = null; 
    public UISprite background = null; 
    private TrackEditorMenu menu = null; 

    public void Init(int number, Replay replay, TrackEditorMenu menu, bool isLocked) {
        this.replay = replay; 
        this.menu = menu; 

        label.text = "#" + number + " " + RaceTimeUtil.FormatTime(replay.finishTime ); 
        lockedIcon.gameObject.SetActive(isLocked ); 
    }

    public void OnClickToggleLocked() {
        // The icon's active state is the row's only record of the lock, so flipping it gives the
        // new value.
        bool isLocked = !lockedIcon.gameObject.activeSelf ; 
        lockedIcon.gameObject.SetActive(isLocked ); 
        menu.SetReplayLocked(replay, isLocked ); 
    }

    public void OnClickDelete() {
        menu.DeleteReplay (replay ); 
    }
}
