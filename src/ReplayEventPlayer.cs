/*
 * Replays recorded events on a ReplayBike, forward or in reverse. PlayEvent maps each event to an
 * action, and PlayEventReverse maps it to the inverse action, so a reversed CrashEnd begins a
 * crash and a reversed TrickEnd restarts the trick. Crash events keep two ragdoll keyframes with
 * their times. While a crash is active, shown by previousCrashFrameTime being above zero,
 * LateUpdateEvents blends between those keyframes. bike must be set before any event is played.
 */
using UnityEngine;
using System.Collections.Generic;

public class ReplayEventPlayer
{
    public ReplayBike bike;

    /// <summary>
    /// Times of the two keyframes being blended; -1 means no crash is in progress.
    /// </summary>
    float nextCrashFrameTime;
    float previousCrashFrameTime;

    /// <summary>
    /// crashFrame receives the blended pose, while previousCrashFrame and nextCrashFrame are the
    /// endpoints of the blend.
    /// </summary>
    CrashReplayFrame crashFrame = new CrashReplayFrame();
    CrashReplayFrame previousCrashFrame = new CrashReplayFrame();
    CrashReplayFrame nextCrashFrame = new CrashReplayFrame();

    public ReplayEventPlayer()
    {
    }

    /// <summary>
    /// Stops crash blending; the bike's ragdoll state is left as it is.
    /// </summary>
    public void RestartFromBeginning()
    {
        nextCrashFrameTime = -1f;
        previousCrashFrameTime = -1f;
    }

    public void PlayEvent(List<ReplayEvent> events, int index)
    {
        var replayEvent = events[index];
        switch (replayEvent.type)
        {
            case ReplayEventType.CrashBegin:
                CrashBegin(events, index, false);
                break;
            case ReplayEventType.CrashKeyFrame:
                CrashKeyFrame(events, index, false);
                break;
            case ReplayEventType.CrashEnd:
                CrashEnd(replayEvent);
                break;
            case ReplayEventType.TrickBegin:
                StartTrick(replayEvent);
                break;
            case ReplayEventType.TrickEnd:
                EndTrick(replayEvent);
                break;
            case ReplayEventType.Powerslide:
                Powerslide(replayEvent);
                break;
            case ReplayEventType.Stand:
                Stand(replayEvent);
                break;
            case ReplayEventType.UseRocket:
                UseRocket(replayEvent);
                break;
            case ReplayEventType.PlaySound:
                PlaySound(replayEvent);
                break;
        }
    }

    /// <summary>
    /// Each case runs the inverse of its forward action; rocket and sound events leave no state to
    /// undo.
    /// </summary>
    public void PlayEventReverse(List<ReplayEvent> events, int index)
    {
        var replayEvent = events[index];
        switch (replayEvent.type)
        {
            case ReplayEventType.CrashBegin:
                CrashEnd(replayEvent);
                break;
            case ReplayEventType.CrashKeyFrame:
                CrashKeyFrame(events, index, true);
                break;
            case ReplayEventType.CrashEnd:
                CrashBegin(events, index, true);
                break;
            case ReplayEventType.TrickBegin:
                EndTrick(replayEvent);
                break;
            case ReplayEventType.TrickEnd:
                StartTrick(replayEvent);
                break;
            case ReplayEventType.Powerslide:
                ReverseStand(replayEvent);
                break;
            case ReplayEventType.Stand:
                ReverseStand(replayEvent);
                break;
            case ReplayEventType.UseRocket:
                // Nothing to reverse here
                break;
            case ReplayEventType.PlaySound:
                // Nothing to reverse here
                break;
        }
    }

    /// <summary>
    /// Blends the crash pose for replayTime. Forward, keyframes at 10.0 and 10.5 with time 10.2
    /// give 0.2/0.5 = 0.4. In reverse the times swap: previous 10.5, next 10.0 and time 10.3 give
    /// -0.2/-0.5 = 0.4, still the share of the way toward nextCrashFrame. When no further keyframe
    /// exists both times are equal, so factor is 0 and the last pose holds.
    /// </summary>
    public void LateUpdateEvents(float replayTime)
    {
        if (previousCrashFrameTime > 0f)
        {
            var rider = bike.bikeNode.ragdollRider;
            var ragdollBike = bike.bikeNode.ragdollBike;
            var duration = nextCrashFrameTime - previousCrashFrameTime;
            var progress = replayTime - previousCrashFrameTime;
            var factor = Mathf.Abs(duration) < 0.0001f ? 0 : progress / duration;

            crashFrame.Lerp(previousCrashFrame, nextCrashFrame, factor).Apply(rider, ragdollBike);
        }
    }

    /// <summary>
    /// Seeds nextCrashFrame from the ragdoll's current pose, so CrashKeyFrame shifts that pose into
    /// previousCrashFrame and blending starts from where the bike already is. In reverse this runs
    /// for a CrashEnd event and scans backwards.
    /// </summary>
    private void CrashBegin(List<ReplayEvent> events, int index, bool reverse)
    {
        bike.bikeNode.isRagdollEnabled = true;

        var replayEvent = events[index];

        // Immediately show the first keyframe to eliminate any previous lerping
        var rider = bike.bikeNode.ragdollRider;
        var ragdollBike = bike.bikeNode.ragdollBike;
        nextCrashFrame.CopyFromRagdoll(rider, ragdollBike);
        nextCrashFrameTime = replayEvent.time;

        // Hack for replay recordings when I crash
        var gameSystem = MonoSingleton<GameSystem>.weakInstance;
        // Sets the recorder's crash flag when the camera follows this bike.
        if (gameSystem != null && gameSystem.bikeCamera != null && gameSystem.bikeCamera.bike == bike)
        {
            MonoSingleton<VideoRecorder>.instance.crashedDuringRecording = true;
        }

        // We need to read ahead to the next keyframe as well
        CrashKeyFrame(events, index, reverse);
    }

    /// <summary>
    /// Moves the next keyframe into previous, then looks for the following keyframe in the play
    /// direction, starting just past index.
    /// </summary>
    private void CrashKeyFrame(List<ReplayEvent> events, int index, bool reverse)
    {
        previousCrashFrame.Copy(nextCrashFrame);
        previousCrashFrameTime = nextCrashFrameTime;

        int step = reverse ? -1 : 1;
        ReadNextCrashKeyFrame(events, index + step, step);
    }

    private void ReadNextCrashKeyFrame(List<ReplayEvent> events, int index, int step)
    {
        // The scan goes in the play direction, upward or downward; it stops at the first
        // keyframe or at a crash boundary, and leaves the next frame unchanged if there is none.
        for (int i = index; i >= 0 && i < events.Count; i += step)
        {
            var replayEvent = events[i];
            if (replayEvent.type == ReplayEventType.CrashKeyFrame)
            {
                nextCrashFrame.ReadFrame(replayEvent.reader);
                nextCrashFrameTime = replayEvent.time;
                break;
            }
            else if (replayEvent.type == ReplayEventType.CrashEnd || replayEvent.type == ReplayEventType.CrashBegin)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Also handles CrashBegin in reverse. Setting both times to -1 makes LateUpdateEvents stop
    /// blending.
    /// </summary>
    private void CrashEnd(ReplayEvent replayEvent)
    {
        bike.bikeNode.isRagdollEnabled = false;
        bike.bikeNode.Reset();
        previousCrashFrameTime = -1f;
        nextCrashFrameTime = -1f;
    }

    private void StartTrick(ReplayEvent replayEvent)
    {
        // The reader shares the event buffer at an unknown position, so it is rewound first; the
        // trick payload is a single Int32 index.
        replayEvent.reader.BaseStream.Position = 0;
        int trickIndex = replayEvent.reader.ReadInt32();
        bike.bikeNode.StartTrick(trickIndex);
    }

    private void EndTrick(ReplayEvent replayEvent)
    {
        bike.bikeNode.EndTrick();
    }

    private void Powerslide(ReplayEvent replayEvent)
    {
        bike.SetStopping(true);
        bike.bikeNode.animator.SetTrigger("Race Over");
    }

    private void Stand(ReplayEvent replayEvent)
    {
        bike.SetStopping(true);
        bike.bikeNode.animator.SetBool("Standing", true);
    }

    private void UseRocket(ReplayEvent replayEvent)
    {
        bike.bikeNode.PlayRocketVisuals();
    }

    /// <summary>
    /// Undoes both Stand and Powerslide by clearing the stopping state and the Standing flag.
    /// </summary>
    private void ReverseStand(ReplayEvent replayEvent)
    {
        bike.SetStopping(false);
        bike.bikeNode.animator.SetBool("Standing", false);
    }

    private void PlaySound(ReplayEvent replayEvent)
    {
        // Payload layout: inputType and channel as Int32, then pitch and volume as Single, read
        // from the start of the buffer. PlayReplayEffect takes volume before pitch.
        replayEvent.reader.BaseStream.Position = 0;
        int inputType = replayEvent.reader.ReadInt32();
        int channel = replayEvent.reader.ReadInt32();
        float pitch = replayEvent.reader.ReadSingle();
        float volume = replayEvent.reader.ReadSingle();

        bike.soundController.PlayReplayEffect(inputType, channel, volume, pitch);
    }
}
