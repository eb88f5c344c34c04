using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net.OM;
using UnityEngine;

/// <summary>
/// Streams the player's run into a replay file in the format Replay reads: header, sizes block,
/// player information, frame count, then per physics step the events of that step and the frame.
/// The file is reused on restarts; CloseFile writes the frame count and the header, and can pack
/// the file into the "blob" zip that is uploaded with a score.
/// </summary>
public class ReplayRecorder
{
	const string rawFileName = "player.replay";
	const string packedFileName = "player.replay.zip";
	const string packedEntryName = "blob";

	/// <summary>
	/// Seconds between two recorded poses of a crash; the replay blends between them.
	/// </summary>
	const float crashKeyFrameInterval = 1f / 15f;

	readonly PlayerBike bike;
	readonly PlayerInformation playerInformation;

	Replay.Header header = new Replay.Header();
	FileStream file;
	BinaryWriter writer;
	string trackFilename;
	bool compress;
	bool isPacked;

	readonly BikeReplayFrame frame = new BikeReplayFrame();
	readonly CrashReplayFrame crashFrame = new CrashReplayFrame();
	readonly List<ReplayEvent> pendingEvents = new List<ReplayEvent>();
	readonly Queue<ReplayEvent> freeEvents = new Queue<ReplayEvent>();
	ulong frameCount;
	float lastFrameTime;
	float crashKeyFrameTimer;

	public string rawReplayFilePath { get; private set; }
	public string packedReplayFilePath { get; private set; }

	public bool isWriteFileOpen { get { return writer != null; } }

	/// <summary>
	/// True once a closed file holds at least one frame; false again when recording restarts.
	/// </summary>
	public bool hasRecordedReplay { get; private set; }

	/// <summary>
	/// Length of the replay written by the last CloseFile.
	/// </summary>
	public long savedRecordingSize { get; private set; }

	public float finishTime
	{
		get { return header.finishTime; }
		set { header.finishTime = value; }
	}

	public long primaryScore
	{
		get { return header.primaryScore; }
		set { header.primaryScore = value; }
	}

	public long secondaryScore
	{
		get { return header.secondaryScore; }
		set { header.secondaryScore = value; }
	}

	public ReplayRecorder(PlayerBike bike, PlayerInformation playerInformation)
	{
		this.bike = bike;
		this.playerInformation = playerInformation;
		rawReplayFilePath = Path.Combine(Paths.AppTemporaryDataPath, rawFileName);
		packedReplayFilePath = Path.Combine(Paths.AppTemporaryDataPath, packedFileName);
	}

	public void OpenFileForWriting(string trackFilename, bool compress)
	{
		this.trackFilename = trackFilename ?? string.Empty;
		this.compress = compress;

		CloseStreams();
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(rawReplayFilePath));
			file = new FileStream(rawReplayFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			writer = new BinaryWriterNoAlloc(file);
		}
		catch (Exception e)
		{
			CloseStreams();
			throw new ReplayRecorderException("Could not open the replay file " + rawReplayFilePath, e);
		}
		BeginRecording();
	}

	/// <summary>
	/// Starts the recording over; a file that was closed or discarded is opened again.
	/// </summary>
	public void RestartRace()
	{
		if (trackFilename == null)
			return;

		if (!isWriteFileOpen)
		{
			OpenFileForWriting(trackFilename, compress);
			return;
		}
		BeginRecording();
	}

	void BeginRecording()
	{
		hasRecordedReplay = false;
		isPacked = false;
		frameCount = 0;
		lastFrameTime = 0;
		crashKeyFrameTimer = 0;
		ReleaseEvents();

		header = new Replay.Header();
		header.trackFilename = trackFilename;

		PlayerInformation info = playerInformation ?? PlayerInformation.CreateDefault();
		string playerInformationJson = ObjectMapper.MapToJSON(info);

		try
		{
			// The header is written twice: first to find where the blocks after it start, then
			// with their pointers.
			header.WriteHeader(writer);
			header.sizesPointer = file.Position;
			BikeReplayFrame.WriteSizes(writer);
			header.playerInformationPointer = file.Position;
			writer.Write(playerInformationJson);
			header.framePointer = file.Position;
			writer.Write(frameCount);
			long framesStart = file.Position;
			header.WriteHeader(writer);
			file.Position = framesStart;
		}
		catch (Exception e)
		{
			throw new ReplayRecorderException("Could not write the replay file " + rawReplayFilePath, e);
		}
	}

	public void SaveFrame(float replayTime, float dt)
	{
		if (!isWriteFileOpen)
			return;

		// While the clock stands still (waiting at the gate) only the first frame is kept.
		if (frameCount > 0 && replayTime <= lastFrameTime && pendingEvents.Count == 0)
			return;

		frame.CopyFromBike(bike, Mathf.Max(replayTime, lastFrameTime));
		WriteFrame();
	}

	void WriteFrame()
	{
		try
		{
			writer.Write7BitEncodedInt(pendingEvents.Count);
			for (int i = 0; i < pendingEvents.Count; i++)
			{
				ReplayEvent evt = pendingEvents[i];
				writer.Write((ushort)evt.type);
				writer.Write(evt.time);
				writer.Write7BitEncodedInt(evt.size);
				writer.Write(evt.data, 0, evt.size);
			}
			ReleaseEvents();

			frame.Write(writer);
		}
		catch (Exception e)
		{
			throw new ReplayRecorderException("Could not write the replay file " + rawReplayFilePath, e);
		}
		frameCount++;
		lastFrameTime = frame.timeSinceStart;
	}

	/// <summary>
	/// Writes the frame count and the header, and keeps the file for playback and upload.
	/// </summary>
	public void CloseFile()
	{
		if (!isWriteFileOpen)
			return;

		// Events after the last frame would be lost, so they get one more copy of that frame.
		if (pendingEvents.Count > 0 && frameCount > 0)
			WriteFrame();

		long end = file.Position;
		try
		{
			file.Position = header.framePointer;
			writer.Write(frameCount);
			header.WriteHeader(writer);
			writer.Flush();
			file.SetLength(end);
		}
		catch (Exception e)
		{
			CloseStreams();
			throw new ReplayRecorderException("Could not finish the replay file " + rawReplayFilePath, e);
		}
		CloseStreams();

		savedRecordingSize = end;
		hasRecordedReplay = frameCount > 0;

		if (compress && hasRecordedReplay)
			SaveCompressedReplay();
	}

	/// <summary>
	/// Packs the closed raw replay into packedReplayFilePath (an encrypted zip with the entry
	/// "blob").
	/// </summary>
	public void SaveCompressedReplay()
	{
		if (isPacked || !hasRecordedReplay)
			return;

		try
		{
			if (File.Exists(packedReplayFilePath))
				File.Delete(packedReplayFilePath);

			using (FileStream input = File.OpenRead(rawReplayFilePath))
			using (FileStream output = File.Create(packedReplayFilePath))
			{
				ZipUtil.PackFile(packedEntryName, input, output, (int)savedRecordingSize);
			}
		}
		catch (Exception e)
		{
			throw new ReplayRecorderException("Could not pack the replay file " + rawReplayFilePath, e);
		}
		isPacked = true;
	}

	/// <summary>
	/// Drops the recording and deletes its files. RestartRace starts a new one.
	/// </summary>
	public void Discard()
	{
		CloseStreams();
		ReleaseEvents();
		hasRecordedReplay = false;
		isPacked = false;
		savedRecordingSize = 0;
		try
		{
			if (File.Exists(rawReplayFilePath))
				File.Delete(rawReplayFilePath);
			if (File.Exists(packedReplayFilePath))
				File.Delete(packedReplayFilePath);
		}
		catch (Exception e)
		{
			Debug.LogWarning("Could not delete the replay files: " + e.Message);
		}
	}

	void CloseStreams()
	{
		if (writer != null)
		{
			try
			{
				writer.Dispose();
			}
			catch (Exception)
			{
			}
		}
		if (file != null)
		{
			file.Dispose();
		}
		writer = null;
		file = null;
	}

	#region Events

	float currentTime
	{
		get
		{
			LogicSystem logicSystem = MonoSingleton<LogicSystem>.weakInstance;
			return logicSystem != null ? Mathf.Max(logicSystem.replayTime, lastFrameTime) : lastFrameTime;
		}
	}

	ReplayEvent AddEvent(ReplayEventType type, float time)
	{
		ReplayEvent evt = freeEvents.Count > 0 ? freeEvents.Dequeue() : new ReplayEvent();
		evt.Reset();
		evt.type = type;
		evt.time = time;
		pendingEvents.Add(evt);
		return evt;
	}

	void ReleaseEvents()
	{
		for (int i = 0; i < pendingEvents.Count; i++)
		{
			freeEvents.Enqueue(pendingEvents[i]);
		}
		pendingEvents.Clear();
	}

	void AddCrashFrameEvent(ReplayEventType type, RagdollRider rider, RagdollBike ragdollBike, float time)
	{
		if (!isWriteFileOpen)
			return;

		crashFrame.CopyFromRagdoll(rider, ragdollBike);
		ReplayEvent evt = AddEvent(type, time);
		crashFrame.Write(evt.writer);
		evt.writer.Flush();
		evt.size = evt.writerLength;
	}

	public void CrashBegin(RagdollRider rider, RagdollBike ragdollBike, float time)
	{
		crashKeyFrameTimer = 0;
		AddCrashFrameEvent(ReplayEventType.CrashBegin, rider, ragdollBike, time);
	}

	public void CrashKeyFrame(RagdollRider rider, RagdollBike ragdollBike, float time, float dt)
	{
		crashKeyFrameTimer += dt;
		if (crashKeyFrameTimer < crashKeyFrameInterval)
			return;

		crashKeyFrameTimer = 0;
		AddCrashFrameEvent(ReplayEventType.CrashKeyFrame, rider, ragdollBike, time);
	}

	public void CrashEnd()
	{
		if (isWriteFileOpen)
			AddEvent(ReplayEventType.CrashEnd, currentTime);
	}

	public void TrickBegin(int trickId)
	{
		if (!isWriteFileOpen)
			return;

		ReplayEvent evt = AddEvent(ReplayEventType.TrickBegin, currentTime);
		evt.writer.Write(trickId);
		evt.writer.Flush();
		evt.size = evt.writerLength;
	}

	public void TrickEnd()
	{
		if (isWriteFileOpen)
			AddEvent(ReplayEventType.TrickEnd, currentTime);
	}

	public void Powerslide()
	{
		if (isWriteFileOpen)
			AddEvent(ReplayEventType.Powerslide, currentTime);
	}

	public void Stand()
	{
		if (isWriteFileOpen)
			AddEvent(ReplayEventType.Stand, currentTime);
	}

	public void Rocket()
	{
		if (isWriteFileOpen)
			AddEvent(ReplayEventType.UseRocket, currentTime);
	}

	/// <summary>
	/// A one-shot bike sound, played again on the ghost: sound set, index in the set, pitch and
	/// volume.
	/// </summary>
	public void PlaySound(int soundSetId, int indexInSet, float pitch, float volume)
	{
		if (!isWriteFileOpen)
			return;

		ReplayEvent evt = AddEvent(ReplayEventType.PlaySound, currentTime);
		evt.writer.Write(soundSetId);
		evt.writer.Write(indexInSet);
		evt.writer.Write(pitch);
		evt.writer.Write(volume);
		evt.writer.Flush();
		evt.size = evt.writerLength;
	}

	#endregion
}
