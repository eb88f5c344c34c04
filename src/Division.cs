using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One career division: its tracks in order, the ghost raced on each, and the player's progress
/// through them, which lives in GameProgress under the division's id. The current track is the
/// first one not yet completed.
/// </summary>
public class Division
{
	/// <summary>
	/// One race of the division: the track and the ghost raced on it.
	/// </summary>
	public class RaceInfo
	{
		public TrackDescriptor track;
		public CareerOpponent opponent;

		public RaceInfo(TrackDescriptor track, CareerOpponent opponent)
		{
			this.track = track;
			this.opponent = opponent;
		}
	}

	private readonly string titleKey;
	private readonly string environment;

	public int divisionIndex { get; private set; }
	public bool isProDivision { get; set; }
	public List<TrackDescriptor> tracks { get; private set; }
	public List<CareerOpponent> opponents { get; private set; }
	public int currentTrackIndex { get; private set; }
	public bool areAttemptsDirty { get; private set; }

	/// <summary>
	/// The environment is used by the tracks that do not name their own (a mixed division names
	/// none and leaves it to each track).
	/// </summary>
	public Division(string titleKey, int divisionIndex, string environment, RaceInfo[] races)
	{
		this.titleKey = titleKey;
		this.divisionIndex = divisionIndex;
		this.environment = environment;
		tracks = new List<TrackDescriptor>();
		opponents = new List<CareerOpponent>();
		foreach (RaceInfo race in races)
		{
			tracks.Add(race.track);
			opponents.Add(race.opponent);
		}
	}

	/// <summary>
	/// The tutorial is "division0", the pro divisions continue after the regular ones.
	/// </summary>
	public string id
	{
		get { return "division" + divisionIndex; }
	}

	public string title
	{
		get { return Language.GetTranslatedText(titleKey); }
	}

	/// <summary>
	/// Persistent game variable set when the division is completed.
	/// </summary>
	public string requirementVariable
	{
		get { return id + "_completed"; }
	}

	public bool isCompleted
	{
		get { return CountCompletedTracks() >= tracks.Count; }
	}

	public TrackDescriptor currentTrack
	{
		get { return tracks[currentTrackIndex]; }
	}

	public CareerOpponent currentOpponent
	{
		get { return opponents[currentTrackIndex]; }
	}

	public TrackDescriptor randomTrack
	{
		get { return tracks[Random.Range(0, tracks.Count)]; }
	}

	/// <summary>
	/// Numbers the tracks and hands the division's environment to those without one. Reads no
	/// progress, since it runs while GameProgress may still be loading.
	/// </summary>
	public void Initialize()
	{
		for (int i = 0; i < tracks.Count; i++)
		{
			tracks[i].trackIndex = i;
			if (string.IsNullOrEmpty(tracks[i].environment))
			{
				tracks[i].environment = environment;
			}
		}
		currentTrackIndex = 0;
	}

	public int CountCompletedTracks()
	{
		return MonoSingleton<GameProgress>.instance.progress.CountCompletedTracks(this);
	}

	public bool IsTrackCompleted(TrackDescriptor track)
	{
		return track != null && IsTrackCompleted(track.filename);
	}

	public bool IsTrackCompleted(string filename)
	{
		GameProgress.DivisionProgress divisionProgress;
		GameProgress.TrackProgress trackProgress;
		return MonoSingleton<GameProgress>.instance.progress.divisions.TryGetValue(id, out divisionProgress)
			&& divisionProgress.tracks.TryGetValue(filename, out trackProgress)
			&& trackProgress.isCompleted;
	}

	/// <summary>
	/// The stored progress of a track, created when missing.
	/// </summary>
	public GameProgress.TrackProgress GetTrackProgress(TrackDescriptor track)
	{
		Dictionary<string, GameProgress.DivisionProgress> divisions = MonoSingleton<GameProgress>.instance.progress.divisions;
		GameProgress.DivisionProgress divisionProgress;
		if (!divisions.TryGetValue(id, out divisionProgress))
		{
			divisionProgress = new GameProgress.DivisionProgress();
			divisions[id] = divisionProgress;
		}
		GameProgress.TrackProgress trackProgress;
		if (!divisionProgress.tracks.TryGetValue(track.filename, out trackProgress))
		{
			trackProgress = new GameProgress.TrackProgress();
			divisionProgress.tracks[track.filename] = trackProgress;
		}
		return trackProgress;
	}

	/// <summary>
	/// Marks the current track completed and moves on to the next one not yet completed.
	/// </summary>
	public void CompleteCurrentTrack(bool saveNow)
	{
		GetTrackProgress(currentTrack).isCompleted = true;
		RefreshCurrentTrackIndex();
		if (saveNow)
		{
			MonoSingleton<GameProgress>.instance.Save(true);
		}
	}

	/// <summary>
	/// The first track not completed; the last track once all are completed.
	/// </summary>
	public void RefreshCurrentTrackIndex()
	{
		currentTrackIndex = tracks.Count - 1;
		for (int i = 0; i < tracks.Count; i++)
		{
			if (!IsTrackCompleted(tracks[i]))
			{
				currentTrackIndex = i;
				break;
			}
		}
	}

	/// <summary>
	/// Track attempts changed; the race saves the progress when the app is paused.
	/// </summary>
	public void SetAttemptsDirty()
	{
		areAttemptsDirty = true;
	}
}
