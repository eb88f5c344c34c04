// The game's own class, standing in for the device's screen capture (none here): recording never starts.
/// <summary>
/// Records race replays to a video file on devices that can capture the screen. This game has no
/// screen capture, so recording is not supported: it never starts and there is no video to show or
/// discard.
/// </summary>
public class VideoRecorder : MonoSingleton<VideoRecorder>
{
	/// <summary>
	/// Set when the followed rider crashes while a replay is shown.
	/// </summary>
	public bool crashedDuringRecording { get; set; }

	public bool isRecordingSupported
	{
		get { return false; }
	}

	public bool isRecording { get; private set; }

	public bool canRecordVideo
	{
		get { return isRecordingSupported && !isRecording; }
	}

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
	}

	public void UpdateSettings()
	{
	}

	public void StartRecording()
	{
		if (!canRecordVideo)
		{
			return;
		}
		crashedDuringRecording = false;
		isRecording = true;
	}

	public void EndRecording()
	{
		isRecording = false;
	}

	public void PreviewVideo()
	{
	}

	public void DiscardVideo()
	{
		crashedDuringRecording = false;
	}
}
