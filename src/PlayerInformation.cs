using Drasania.Net;
using Drasania.Net.OM;

/// <summary>
/// Who rode and on what: name, country, level, bike, its upgrades and the rider with their skins.
/// Written into every replay with the ObjectMapper (public fields only), and held by each Profile.
/// </summary>
public class PlayerInformation
{
	public const string defaultBikeId = "bike1";
	public const string defaultRiderId = "Rider1";

	public class Bike
	{
		public string id;
		// A null skin means the bike's default skin.
		public string skinId;

		public Bike Clone()
		{
			return (Bike)MemberwiseClone();
		}

		public static Bike FromVirtualBike(VirtualItems.VirtualBikeItem bike, VirtualItems.VirtualBikeCustomizeItem skin)
		{
			return new Bike { id = bike.id, skinId = skin != null ? skin.id : null };
		}
	}

	public class BikeStats
	{
		public int pedalUpgrades;
		public int pumpUpgrades;
		public int jumpUpgrades;

		public BikeStats Clone()
		{
			return (BikeStats)MemberwiseClone();
		}

		public static BikeStats FromVirtualBike(VirtualItems.VirtualBikeItem bike)
		{
			return new BikeStats
			{
				pedalUpgrades = bike.pedal.currentLevel,
				pumpUpgrades = bike.pump.currentLevel,
				jumpUpgrades = bike.jump.currentLevel,
			};
		}
	}

	public class Rider
	{
		public string id;
		public string skinId;

		public Rider Clone()
		{
			return (Rider)MemberwiseClone();
		}

		public static Rider FromVirtualRider(VirtualItems.VirtualRiderItem rider, VirtualItems.VirtualRiderCustomizeItem skin)
		{
			return new Rider { id = rider.id, skinId = skin != null ? skin.id : null };
		}
	}

	public string userId;
	public string username;
	// Countries are stored by id; the Nation and Region objects are looked up from those.
	public string nationId;
	public string regionId;
	public long level = Progression.minLevel;
	public long experience;
	public Bike bike;
	public BikeStats bikeStats;
	public Rider rider;

	[Ignore]
	public Nation nation
	{
		get { return string.IsNullOrEmpty(nationId) ? null : Nation.GetNation(nationId); }
		set
		{
			string id = value != null ? value.id : null;
			// A region belongs to one nation, so a new nation drops it.
			if (id != nationId)
			{
				regionId = null;
			}
			nationId = id;
		}
	}

	[Ignore]
	public Region region
	{
		get
		{
			Nation n = nation;
			return (n == null || string.IsNullOrEmpty(regionId)) ? null : n.GetRegion(regionId);
		}
		set { regionId = value != null ? value.id : null; }
	}

	/// <summary>
	/// Information for a rider nobody chose: the first bike and rider with their default skins.
	/// </summary>
	public static PlayerInformation CreateDefault()
	{
		var info = new PlayerInformation();
		info.RepairMissingData();
		return info;
	}

	/// <summary>
	/// Fills what an old replay or profile lacks, so bike, stats and rider are never null and a
	/// missing skin becomes the default skin (the skinner needs a skin id).
	/// </summary>
	public void RepairMissingData()
	{
		if (bike == null || string.IsNullOrEmpty(bike.id))
		{
			bike = new Bike { id = defaultBikeId };
		}
		if (string.IsNullOrEmpty(bike.skinId))
		{
			bike.skinId = MonoSingleton<VirtualItemList>.instance.GetDefaultBikeSkin(bike.id);
		}
		if (bikeStats == null)
		{
			bikeStats = new BikeStats();
		}
		if (rider == null || string.IsNullOrEmpty(rider.id))
		{
			rider = new Rider { id = defaultRiderId };
		}
		if (string.IsNullOrEmpty(rider.skinId))
		{
			rider.skinId = MonoSingleton<VirtualItemList>.instance.GetDefaultRiderSkin(rider.id);
		}
		if (level < Progression.minLevel)
		{
			level = Progression.minLevel;
		}
	}
}
