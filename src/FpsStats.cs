using UnityEngine;

/// <summary>
/// Frame-rate statistics for one race: recording starts with the race and the summary is logged
/// when it stops. Frame times are real time, so slow motion does not count as a low frame rate.
/// </summary>
public class FpsStats
{
	private const string debugGroup = "fps";

	/// <summary>
	/// Frames slower than this rate count as slow.
	/// </summary>
	private const float slowFps = 25f;

	private bool isRecording;
	private int frames;
	private int slowFrames;
	private float totalSeconds;
	private float longestFrame;

	public void StartRecording()
	{
		isRecording = true;
		frames = 0;
		slowFrames = 0;
		totalSeconds = 0f;
		longestFrame = 0f;
	}

	public void Update(float deltaTime, float timeScale)
	{
		// Paused frames (time scale 0) say nothing about the frame rate.
		if (!isRecording || timeScale <= 0f)
		{
			return;
		}
		float frameSeconds = deltaTime / timeScale;
		if (frameSeconds <= 0f)
		{
			return;
		}
		frames++;
		totalSeconds += frameSeconds;
		longestFrame = Mathf.Max(longestFrame, frameSeconds);
		if (frameSeconds > 1f / slowFps)
		{
			slowFrames++;
		}
	}

	public void StopRecording(TrackDescriptor track, GameSystem.GameMode gameMode)
	{
		if (!isRecording)
		{
			return;
		}
		isRecording = false;
		if (frames == 0 || totalSeconds <= 0f)
		{
			return;
		}
		float averageFps = frames / totalSeconds;
		float lowestFps = longestFrame > 0f ? 1f / longestFrame : 0f;
		float slowPercent = 100f * slowFrames / frames;
		string trackName = track == null ? "(no track)" : track.filename;
		DebugLog.Log(debugGroup, DebugLog.Level.Info, "{0} {1}: {2} frames in {3:F1} s, average {4:F1} fps, lowest {5:F1} fps, {6:F1}% slow frames",
			gameMode, trackName, frames, totalSeconds, averageFps, lowestFps, slowPercent);
	}
}
