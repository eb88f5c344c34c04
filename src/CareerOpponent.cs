/// <summary>
/// A ghost raced in the career: the look of its rider and bike, its level, and the replay it
/// rides, which is stored in the track's own zip file (named after the track unless replayFilename
/// says otherwise). Career and mission ghosts carry fixed user ids so avatars and profile buttons
/// can tell them from real players.
/// </summary>
public class CareerOpponent
{
	public const string careerOpponentUserId = "career-opponent";
	public const string missionOpponentUserId = "mission-opponent";

	public string nameKey;
	public string bikeId;
	public string bikeSkinId;
	public string riderId;
	public string riderSkinId;
	public string replayFilename;
	public long level;
	public bool isMissionOpponent;

	public CareerOpponent(string bikeId, string bikeSkinId, string riderId, string riderSkinId, long level)
		: this(null, bikeId, bikeSkinId, riderId, riderSkinId, null, level)
	{
	}

	public CareerOpponent(string nameKey, string bikeId, string bikeSkinId, string riderId, string riderSkinId, string replayFilename, long level)
	{
		this.nameKey = nameKey;
		this.bikeId = bikeId;
		this.bikeSkinId = bikeSkinId;
		this.riderId = riderId;
		this.riderSkinId = riderSkinId;
		this.replayFilename = replayFilename;
		this.level = level;
	}

	public string userId
	{
		get { return isMissionOpponent ? missionOpponentUserId : careerOpponentUserId; }
	}

	/// <summary>
	/// A fresh profile on each call, so a race can change it without touching the definition.
	/// </summary>
	public Profile profile
	{
		get
		{
			Profile profile = new Profile(userId);
			profile.name = Language.GetTranslatedText(nameKey);
			profile.level = level;
			profile.bike = new PlayerInformation.Bike { id = bikeId, skinId = bikeSkinId };
			profile.rider = new PlayerInformation.Rider { id = riderId, skinId = riderSkinId };
			return profile;
		}
	}

	public OpponentDetails ToOpponentDetails(TrackDescriptor track)
	{
		string replay = string.IsNullOrEmpty(replayFilename) ? track.filename : replayFilename;
		return new OpponentDetails(profile, track.dataPath, replay);
	}

	public static bool IsCareerOpponent(string userId)
	{
		return userId == careerOpponentUserId;
	}

	public static bool IsMissionOpponent(string userId)
	{
		return userId == missionOpponentUserId;
	}

	public static bool IsAnyCareerOpponent(string userId)
	{
		return IsCareerOpponent(userId) || IsMissionOpponent(userId);
	}
}
