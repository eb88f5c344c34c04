/*
 * Show builds the popup, and Init starts the first download before the popup is pushed;
 * DownloadNext walks the tracks by the current index and skips ones already on the device. The
 * popup's Update polls the active downloader each frame. The downloader's success callback
 * advances the index and calls DownloadNext again, so the tracks go strictly one at a time. A
 * failure clears the downloader, which stops polling, and shows retry; success and back both clear
 * the stored callbacks before popping, so at most one of onSuccess and onCancel runs.
 */
using System;
using UnityEngine;

/// <summary>
/// Downloads the track files a race needs (TrackChecker), one after another, with progress. A
/// failed download can be retried; cancelling gives up. When all are there the popup closes and
/// onSuccess runs.
/// </summary>
public class DownloadTrackPopup : Popup
{
    [SerializeField]
    private TurboLabel messageLabel;

    [SerializeField]
    private TurboLabel progressLabel;

    [SerializeField]
    private UIProgressBar progressBar;

    [SerializeField]
    private GameObject retryButton;

    private TrackDescriptor[] tracks;
    /// <summary>
    /// Index of the track being downloaded; it is not moved on failure, so retry restarts the same
    /// track.
    /// </summary>
    private int current;
    private TrackDownloader downloader;
    private Action onSuccess;
    private Action onCancel;
    private bool isDone;

    public static void Show(TrackDescriptor[] tracks, Action onSuccess, Action onCancel)
    {
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        DownloadTrackPopup popup = popupSystem.CreatePopup<DownloadTrackPopup>();
        popup.Init(tracks, onSuccess, onCancel);
        popupSystem.Push(popup);
    }

    private void Init(TrackDescriptor[] tracks, Action onSuccess, Action onCancel)
    {
        this.tracks = tracks;
        this.onSuccess = onSuccess;
        this.onCancel = onCancel;
        current = 0;
        DownloadNext();
    }

    private void DownloadNext()
    {
        retryButton.SetActive(false);

        // Tracks downloaded meanwhile (by the background downloader) are skipped.
        while (current < tracks.Length && tracks[current].hasTrackData)
        {
            current++;
        }

        UpdateProgress();
        if (current >= tracks.Length)
        {
            downloader = null;
            isDone = true;
            return;
        }

        messageLabel.text = Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGTRACK");
        downloader = new TrackDownloader();
        downloader.DownloadTrack(tracks[current],
            () =>
            {
                current++;
                DownloadNext();
            },
            (errorMessage) =>
            {
                downloader = null;
                messageLabel.text = Language.GetTranslatedText("POPUP_ACTIVITY_FAILEDTODOWNLOADTRACK");
                retryButton.SetActive(true);
            });
    }

    private void UpdateProgress()
    {
        int total = tracks.Length;
        // Three tracks with current at 1 give a bar of 0.33 and the label "2/3"; when done,
        // current is 3 and the label stays "3/3". An empty array gives a full bar and "0/0".
        progressBar.value = total == 0 ? 1f : (float)current / total;
        progressLabel.text = string.Format("{0}/{1}", Mathf.Min(current + 1, total), total);
    }

    protected override void Update()
    {
        base.Update();

        if (downloader != null)
        {
            downloader.Poll();
        }

        // The popup closes once it is fully in, so the race can start from a settled popup stack.
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        if (isDone && !popupSystem.IsTransitioning() && popupSystem.Peek() == this)
        {
            // isDone is cleared at once so the pop starts only one time, even though Update keeps
            // running while the popup animates out.
            isDone = false;
            Action callback = onSuccess;
            onSuccess = null;
            onCancel = null;
            popupSystem.Pop(popup =>
            {
                if (callback != null)
                {
                    callback();
                }
            });
        }
    }

    private void OnClickRetry()
    {
        DownloadNext();
    }

    private void OnClickCancel()
    {
        OnClickBack();
    }

    public override void OnClickBack()
    {
        // Dropping the downloader stops Poll, so the pending download is no longer driven from
        // this popup.
        downloader = null;
        isDone = false;
        Action callback = onCancel;
        onSuccess = null;
        onCancel = null;
        MonoSingleton<PopupSystem>.instance.Pop(popup =>
        {
            if (callback != null)
            {
                callback();
            }
        });
    }
}
