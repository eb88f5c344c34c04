/*
 * Popup shown after recording a replay video. One of three Init methods picks which result panel
 * is visible. Its buttons preview or discard the recording and then close the popup.
 */
using UnityEngine;

public class SaveReplayPopup : Popup {
    [SerializeField]
    private GameObject completedNode;
    [SerializeField]
    private GameObject recordFailedNode;
    [SerializeField]
    private GameObject convertFailedNode;

    /// <summary>
    /// Each Init variant shows exactly one of the three nodes and hides the other two.
    /// </summary>
    public void InitCompleted() {
        completedNode.SetActive(true);
        recordFailedNode.SetActive(false);
        convertFailedNode.SetActive(false);
    }

    public void InitRecordFailed() {
        completedNode.SetActive(false);
        recordFailedNode.SetActive(true);
        convertFailedNode.SetActive(false);
    }

    public void InitConvertFailed() {
        completedNode.SetActive(false);
        recordFailedNode.SetActive(false);
        convertFailedNode.SetActive(true);
    }

    public void OnClickPreview() {
        MonoSingleton<VideoRecorder>.instance.PreviewVideo();
        // The share event needs the current track descriptor, so it is only sent when a GameSystem
        // exists.
        if (MonoSingleton<GameSystem>.hasInstance)
            MonoSingleton<Analytics>.instance.SendShareVideo(MonoSingleton<GameSystem>.instance.currentTrackDescriptor, "started");
        
        AdjustSDK.shareRecordedVideo.Track();
        
        OnClickBack();
    }

    public void OnClickDiscard() {
        MonoSingleton<VideoRecorder>.instance.DiscardVideo();
        OnClickBack();
    }
}
