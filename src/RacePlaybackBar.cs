/*
 * Starts and stops video recording from a playback bar and hides the bar's UI while recording. A
 * click toggles recording; the start call runs one frame after the UI root is deactivated. Once
 * recording has run for at least a second, any key or mouse button held ends it. Every action is
 * skipped while the bar is hidden or no GameSystem exists.
 */
using System;
using System.Collections;
using UnityEngine;

public class RacePlaybackBar : ClickTarget
{
	private void Start()
	{
		// The HUD debug setting holds only until Update runs; from then on, UI visibility follows
		// the recording state every frame.
		this.isUIHidden = !DebugSettings.instance.showHud;
		this.recordingEnabledRoot.SetActive(MonoSingleton<VideoRecorder>.instance.isRecordingSupported);
		this.recordingDisabledRoot.SetActive(!MonoSingleton<VideoRecorder>.instance.isRecordingSupported);
	}

	private void Update()
	{
		if (!MonoSingleton<GameSystem>.hasInstance || this.isHidden)
		{
			return;
		}
		if (this.isRecording)
		{
			// Input.anyKey also counts mouse buttons. The one-second floor, equal to
			// minRecordingTime, keeps input just after starting from ending the recording at once.
			if (Time.time - this.recordingStartTime >= 1f && Input.anyKey)
			{
				this.StopRecording();
			}
		}
		this.isUIHidden = this.isRecording;
	}

	public bool isHidden { get; set; }

	private bool isUIHidden
	{
		get
		{
			return this.m_isUIHidden;
		}
		set
		{
			// Touches uiRoot only when the value changes, so assigning it every frame in Update
			// does not re-toggle the object.
			if (value != this.m_isUIHidden)
			{
				this.m_isUIHidden = value;
				this.uiRoot.SetActive(!this.m_isUIHidden);
			}
		}
	}

	public void StopRecording()
	{
		if (!MonoSingleton<GameSystem>.hasInstance || this.isHidden)
		{
			return;
		}
		this.isRecording = false;
		if (MonoSingleton<VideoRecorder>.instance.isRecording)
		{
			MonoSingleton<VideoRecorder>.instance.EndRecording();
		}
	}

	private void OnClickRecord()
	{
		if (this.isHidden)
		{
			return;
		}
		if (!MonoSingleton<GameSystem>.hasInstance)
		{
			return;
		}
		if (this.isRecording)
		{
			this.StopRecording();
		}
		else if (MonoSingleton<VideoRecorder>.instance.canRecordVideo)
		{
			this.isRecording = true;
			this.recordingStartTime = Time.time;
			this.isUIHidden = true;
			base.StartCoroutine(this.DoNextFrame(new Action(MonoSingleton<VideoRecorder>.instance.StartRecording)));
		}
	}

	private void OnPressRecord(bool pressed)
	{
	}

	private IEnumerator DoNextFrame(Action action)
	{
		yield return new WaitForFrames(1);
		if (action != null)
		{
			action();
		}
		yield break;
	}

	public GameObject uiRoot;

	public GameObject recordingEnabledRoot;

	public GameObject recordingDisabledRoot;

	private bool m_isUIHidden;

	private float recordingStartTime;

	private bool isRecording;

	private const float minRecordingTime = 1f;
}
