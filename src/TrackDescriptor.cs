/*
 * Describes one playable track: where its data file lives, its name key, lap count, environment
 * and leaderboard id. The constructors cover career tracks from a dictionary or from arguments,
 * jam levels, and tracks supplied as compressed streams, and each sets a different subset of
 * fields. dataPath picks the premium, jam, downloaded or bundled location, and hasTrackData checks
 * that file on disk. Reading pathRemoteContent, which isDownloadableTrack checks and dataPath may
 * return, creates the downloaded-tracks directory if needed.
 */
using System;
using System.IO;

/// <summary>
/// This is the representation of one track that is to be loaded at a specific
/// point in the career. It is used by the Division class.
/// </summary>
public class TrackDescriptor
{
	public string nameKey;
	public string filename;
	public string environment;
	public int trackIndex;
	public byte version;
	public int laps;
	public string levelId;
	public Stream stream;
	public bool isStreamCompressed;
	public int numBackflipsRequired;
	public CareerOpponent regularCareerOpponent;
	public BoardId boardId;
	public bool isPremiumTrack;
	public bool isDownloadableTrack;
	public Drasania.Net.JamRound.Level jamLevel;
	public bool allowRockets = true;

	public TrackDescriptor()
	{
	}

	public TrackDescriptor(string filename, MutableDictionary trackDesc, int trackNumber, Division division)
	{
		trackIndex = trackNumber;
		this.filename = filename;
		// Missing entries fall back to the "redwoodforest" environment and a board id of
		// filename-version.
		environment = trackDesc["environment"].WithDefault("redwoodforest");
		version = (byte)trackDesc["version"];
		boardId = new BoardId(trackDesc["boardId"].WithDefault(filename + "-" + version));
        name = (string)trackDesc["name"];
		this.laps = trackDesc["laps"].WithDefault(0);
		// The track counts as downloadable when a downloaded copy exists or no bundled copy is
		// present.
		this.isDownloadableTrack = File.Exists(pathRemoteContent) || !File.Exists(pathLocalContent);
	}


	/// <summary>
	/// Initializes a new instance of the <see cref="TrackDescriptor"/> class.
	/// 
	///  - filename = the track file without extension
	/// </summary>
	/// <param name="filename">Filename.</param>
	public TrackDescriptor (string filename, int laps, byte trackVersion = 1)
		: this (filename, laps, filename.ToUpper () + "_TITLE", trackVersion)
	{}
	
	public TrackDescriptor (string filename, int laps, string name, byte trackVersion = 1)
			: this(filename, laps, name, null, trackVersion)
	{}

	public TrackDescriptor (string filename, int laps, string name, string environment, byte trackVersion = 1, int numBackflipsRequired = 0) 
		:this(filename, laps, name, environment, filename, trackVersion)
	{
		this.numBackflipsRequired = numBackflipsRequired;	
	}

	public TrackDescriptor (string filename, int laps, string name, string environment, string boardId, byte trackVersion = 1)
	{
		// Version 1 is written as 0 in the board id suffix, so "abc" with version 1 gets "abc-0"
		// and version 3 gets "abc-3". The field then holds trackVersion unchanged.
		version = (byte) (trackVersion == (byte)1 ? 0 : trackVersion);
		this.filename = filename;
		this.environment = environment;
		this.boardId = new BoardId(boardId + "-" + version);
		this.name = name;
		this.laps = laps;
		this.version = trackVersion;
		this.isDownloadableTrack = File.Exists(pathRemoteContent) || !File.Exists(pathLocalContent);
	}

	public TrackDescriptor(Drasania.Net.JamRound.Level level, string filename, int laps, string name, BoardId boardId, string environment)
	{
		this.filename = filename;
		this.version = 0;
		this.trackIndex = level == null ? 0 : level.index;
		this.boardId = boardId;
		this.name = name;
		this.laps = laps;
		this.jamLevel = level;
		this.isJamTrack = true;
		// Falls back to "redwoodforest" when no environment is given.
		this.environment = string.IsNullOrEmpty(environment) ? "redwoodforest" : environment;
	}

	public TrackDescriptor(string levelId, Stream stream, string name, string environment, int laps, BoardId boardId)
	{
		this.levelId = levelId;
		this.stream = stream;
		this.environment = environment;
		this.name = name;
		this.laps = laps;
		this.boardId = boardId;
		// Stream descriptors set no filename and leave isDownloadableTrack false.
		this.isStreamCompressed = true;
	}

	public TrackDescriptor(Stream stream, string name, string environment, int laps)
	{
		this.stream = stream;
		this.environment = environment;
		this.name = name;
		this.filename = name;
		this.laps = laps;
		
		this.isStreamCompressed = true;
		this.boardId = new BoardId(name);
	}

    public string name
    {
        get
        {
            // Jam and premium names are shown as stored; all other names are treated as
            // translation keys.
            if(isJamTrack || isPremiumTrack)
            {
                return nameKey;
            }

            return Language.GetTranslatedText(nameKey);
        }
        set
        {
            this.nameKey = value;
        }
    }

    /// <summary>
    /// A leaderboard exists when the board id has an id or a level id is set.
    /// </summary>
    public bool hasLeaderboard { get { return boardId.id != null || !string.IsNullOrEmpty(levelId); } }
	public bool isJamTrack { get; private set; }
	public bool hasTrackData { get { return File.Exists(dataPath); } }

	public string pathLocalContent
	{
		get { return Paths.Combine(Paths.AppContentDataPath, "Tracks", filename + ".zip"); }
	}

	public string pathRemoteContent
	{
		get
		{
			var path = Paths.DownloadedTracksPathNoCreate;

			// Versions above 1 get their own subfolder; for example, version 3 goes under
			// version-3.
			if(version > 1)
			{
				path = Path.Combine(path, "version-" + version);
			}

			Paths.MakeSureDirectoryExists(path);

			return Paths.Combine(path, filename + ".zip");
		}
	}

	public string dataPath
	{
		get 
		{ 
			if(isPremiumTrack)
			{
				return PremiumTracksPaths.GetTrackFilepath(filename);
			}
			else if(isJamTrack)
			{
				return filename;
			}
			else
			{
				// Career tracks use the downloaded zip when isDownloadableTrack is set, otherwise
				// the bundled one.
				return isDownloadableTrack ? pathRemoteContent : pathLocalContent;

            }
		}
	}

	public string ToTrackNumberName()
	{
		// Jam tracks are numbered from 1, so trackIndex 0 gives "track1". Other tracks use the
		// first non-null value among filename, levelId and name.
		if(isJamTrack)
			return "track" + (trackIndex + 1);
		if(filename != null)
			return filename;
		if(levelId != null)
			return levelId;
		if(name != null)
			return name;
		return "unknown";
	}
}
