/*
 * Holds a player's shown identity and progress, built from several record types: public profiles,
 * user data and two kinds of highscore. The identity and bike members are properties that read and
 * write the wrapped PlayerInformation. Level, paragon and experience go through a Progression
 * created from that same object, so Profile keeps no separate copy of those values. Every
 * constructor except the one taking a PlayerInformation chains to the parameterless one first, so
 * both backing objects exist before any property setter runs.
 */
using Drasania.Net;
using static Drasania.Net.Client;
using Drasania.Net.OM;

#pragma warning disable 618
public class Profile
{
	public PlayerInformation playerInfo;
	public Progression progression;

	public string realName;
	public string twitterId;
	public string twitterHandle;
	public string facebookId;
	public bool isFriend;

	/// <summary>
	/// Starts from an empty PlayerInformation so the forwarding properties have an object to read
	/// and write.
	/// </summary>
	public Profile() : this(new PlayerInformation()) {}

	/// <summary>
	/// Defaults to 10; among these constructors only the PublicProfile one overwrites it.
	/// </summary>
	public int division = 10;

	public Profile(PlayerInformation playerInformation)
	{
		playerInfo = playerInformation;
		progression = new Progression(playerInformation);
	}

	/// <summary>
	/// Bike, rider and stats are cloned only when present; a null part leaves whatever the fresh
	/// PlayerInformation holds.
	/// </summary>
	public Profile(PublicProfile profile) : this()
	{
		userId = profile.userId;
		name = profile.name;
		realName = profile.realName;
		nation = profile.nation;
		region = profile.region;
		twitterId = profile.twitterId;
		twitterHandle = profile.twitterHandle;
		facebookId = profile.facebookId;
		isFriend = profile.isFriend;
		division = profile.division;

		level = profile.level;
		paragon = profile.paragon;
		experience = profile.experience;

		if (profile.bike != null)
			bike = profile.bike.Clone();

		if (profile.rider != null)
			rider = profile.rider.Clone();

		if (profile.bikeStats != null)
			bikeStats = profile.bikeStats.Clone();
	}

	public Profile(string userId) : this()
	{
		this.userId = userId;
	}

	public Profile(UserData data) : this()
	{
		userId = data.userId;
		name = data.name;
		twitterId = data.twitterId;
		twitterHandle = data.twitterHandle;
		facebookId = data.facebookId;
		level = data.level;
		paragon = data.paragon;
		experience = data.experience;
	}

	public Profile(Highscore score) : this()
	{
		userId = score.userId;
		name = score.username;
		realName = score.name;
		isFriend = score.isFriend;
		facebookId = score.facebookId;
		twitterId = score.twitterId;
		twitterHandle = score.twitterHandle;
	}

	/// <summary>
	/// Unlike the Highscore overload, isFriend is not set here and stays false.
	/// </summary>
	public Profile(BetterHighscore score) : this()
	{
		userId = score.userId;
		name = score.username;
		realName = score.name;
		facebookId = score.facebookId;
		twitterId = score.twitterId;
		twitterHandle = score.twitterHandle;
	}

	[Ignore]
	public PlayerInformation.Bike bike
	{
		get
		{
			return playerInfo.bike;
		}
		set
		{
			playerInfo.bike = value;
		}
	}

	[Ignore]
	public PlayerInformation.BikeStats bikeStats
	{
		get
		{
			return playerInfo.bikeStats;
		}
		set
		{
			playerInfo.bikeStats = value;
		}
	}

	[Ignore]
	public PlayerInformation.Rider rider
	{
		get
		{
			return playerInfo.rider;
		}
		set
		{
			playerInfo.rider = value;
		}
	}

	[Ignore]
	public string userId
	{
		get
		{
			return playerInfo.userId;
		}
		set
		{
			playerInfo.userId = value;
		}
	}

	[Ignore]
	public string name
	{
		get
		{
			return playerInfo.username;
		}
		set
		{
			playerInfo.username = value;
		}
	}

	[Ignore]
	public Nation nation
	{
		get
		{
			return playerInfo.nation;
		}
		set
		{
			playerInfo.nation = value;
		}
	}

	[Ignore]
	public Region region
	{
		get
		{
			return playerInfo.region;
		}
		set
		{
			playerInfo.region = value;
		}
	}

	public long level
	{
		get
		{
			return progression.level;
		}
		set
		{
			progression.level = value;
		}
	}
	
	public long paragon
	{
		get
		{
			return progression.paragon;
		}
		set
		{
			progression.paragon = value;
		}
	}

	/// <summary>
	/// Read-only because Progression derives it, so saved data cannot set it back.
	/// </summary>
	public double levelProgress
	{
		get
		{
			return progression.levelUpProgress;
		}
	}

	public long experience
	{
		get
		{
			return progression.experience;
		}
		set
		{
			progression.experience = value;
		}
	}

	public string GetNameForTwitter()
	{
		return string.IsNullOrEmpty(twitterHandle) ? name : "@" + twitterHandle;
	}

	public string GetNameForFacebook()
	{
		return string.IsNullOrEmpty(realName) ? name : realName;
	}

	/// <summary>
	/// Falls back to userId when name is null; if both are null the result is null.
	/// </summary>
	public override string ToString()
	{
		return name ?? userId;
	}
}
