using UnityEngine;

/// <summary>
/// Dresses the generic career ghost ("Steve") and the mission ghost ("Ace"): the first rider in a
/// random outfit on the given bike in a random paint. Higher levels draw from more outfits and
/// paints, as a player of that level would have unlocked them.
/// </summary>
public static class CareerOpponentProfile
{
	public const string careerOpponentNameKey = "GENERAL_STEVE_OPPONENT_NAME";
	public const string missionOpponentNameKey = "GENERAL_ACE_OPPONENT_NAME";

	public static CareerOpponent RandomCareerOpponent(string bikeId, long level, string replayFilename)
	{
		return new CareerOpponent(careerOpponentNameKey, bikeId, RandomBikeSkin(bikeId, level), VirtualItemList.firstRiderId, RandomRiderSkin(level), replayFilename, level);
	}

	public static CareerOpponent RandomMissionOpponent(string bikeId, long level)
	{
		return new CareerOpponent(missionOpponentNameKey, bikeId, RandomBikeSkin(bikeId, level), VirtualItemList.firstRiderId, RandomRiderSkin(level), null, level)
		{
			isMissionOpponent = true
		};
	}

	private static string RandomBikeSkin(string bikeId, long level)
	{
		// Pro and premium bikes wear the paints of the bike they are made from.
		string baseBikeId = bikeId.Replace("pro_", string.Empty).Replace("premium_", string.Empty);
		int skins = Mathf.Clamp((int)level, 1, VirtualItemList.bikeSkinCount);
		return VirtualItemList.BikeSkinId(baseBikeId, Random.Range(1, skins + 1));
	}

	private static string RandomRiderSkin(long level)
	{
		int skins = Mathf.Clamp((int)level + 1, 1, VirtualItemList.firstRiderSkinCount);
		return VirtualItemList.RiderSkinId(VirtualItemList.firstRiderId, Random.Range(1, skins + 1));
	}
}
