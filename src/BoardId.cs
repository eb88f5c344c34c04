using System.Collections.Generic;
using Drasania.Net;

/// <summary>
/// A leaderboard id and the ids of its variants. A score is posted on the base board, its all-time
/// board, and the national and regional boards of the player's nation and region:
/// "track-3", "track-3@alltime", "track-3@n=SE" and "track-3@n=SE@r=stockholm".
/// The rocket board of a track is a base board of its own ("track-3@rockets").
/// </summary>
public class BoardId
{
	const string AllTimeSuffix = "@alltime";
	const string RocketSuffix = "@rockets";
	const string NationPart = "@n=";
	const string RegionPart = "@r=";

	public string id;

	public BoardId(string id)
	{
		this.id = id;
	}

	public BoardId rocketId
	{
		get
		{
			if (id != null && id.EndsWith(RocketSuffix))
				return this;
			return new BoardId(id + RocketSuffix);
		}
	}

	public bool IsNation()
	{
		return id != null && id.Contains(NationPart) && !id.Contains(RegionPart);
	}

	public bool IsRegion()
	{
		return id != null && id.Contains(RegionPart);
	}

	public string GetNationalId(Nation nation)
	{
		if (nation == null)
			return null;
		return id + NationPart + nation.id;
	}

	public string GetRegionalId(Nation nation, Region region)
	{
		if (nation == null || region == null)
			return null;
		return GetNationalId(nation) + RegionPart + region.id;
	}

	/// <summary>
	/// Base board first (LocalScores keys a score by it), then the all-time board, then the
	/// national and regional boards when a nation (and region) is given.
	/// </summary>
	public List<string> GetBoardIdList(Nation nation, Region region)
	{
		var ids = new List<string> { id, id + AllTimeSuffix };
		if (nation != null)
		{
			ids.Add(GetNationalId(nation));
			if (region != null)
				ids.Add(GetRegionalId(nation, region));
		}
		return ids;
	}

	public List<string> GetBoardIdList(PublicProfile profile)
	{
		return profile == null ? GetBoardIdList(null, null) : GetBoardIdList(profile.nation, profile.region);
	}

	/// <summary>
	/// Names in the same order as GetBoardIdList: "Name", "Name (all time)", "Name Sweden",
	/// "Name Stockholm".
	/// </summary>
	public List<string> GetBoardNameList(string name, Nation nation, Region region)
	{
		var names = new List<string> { name, name + " (all time)" };
		if (nation != null)
		{
			names.Add(name + " " + nation.name);
			if (region != null)
				names.Add(name + " " + region.name);
		}
		return names;
	}

	public override string ToString()
	{
		return id;
	}
}
