using System.Collections.Generic;
using System.Linq;
using VirtualItems;

/// <summary>
/// The catalogue of every virtual item: bikes with their upgrades, skins, premium and pro
/// versions, riders with their outfits, cash packs, rockets and the return reward. Items are
/// built once; ownership lives in the Wallet, the equipped bike and rider in the PublicProfile.
/// </summary>
public class VirtualItemList : MonoSingleton<VirtualItemList>
{
	public const string firstRiderId = PlayerInformation.defaultRiderId;
	public const int bikeSkinCount = 12;
	public const int firstRiderSkinCount = 32;

	// Per bike (bike1..bike7): cash price, the boss that unlocks it, the boss that unlocks its pro
	// version, the gold price of its premium version (0: none) and the factor on upgrade prices.
	private static readonly int[] bikeCashPrices = { 0, 750, 2500, 6000, 15000, 30000, 60000 };
	private static readonly string[] bikeBossRequirements = { null, "boss1", "boss2", "boss3", "boss4", "boss5", "boss6" };
	private static readonly string[] proBikeBossRequirements = { "pro_boss6", "pro_boss5", "pro_boss4", "pro_boss3", "pro_boss2", "pro_boss1", "boss6" };
	private static readonly int[] premiumBikeGoldPrices = { 0, 60, 90, 130, 180, 240, 300 };
	private static readonly int[] upgradePriceFactors = { 1, 2, 5, 12, 30, 60, 120 };
	private static readonly int[] upgradeCashPrices = { 50, 100, 200, 400 };
	private static readonly int[] proUpgradeCashPrices = { 2000, 3000 };

	// The paints the bosses ride are won by beating them.
	private static readonly Dictionary<string, string> bossBikeSkins = new Dictionary<string, string>
	{
		{ "bike2_Skin2", "boss1" }, { "bike3_Skin9", "boss2" }, { "bike4_Skin2", "boss3" },
		{ "bike5_Skin5", "boss4" }, { "bike6_Skin3", "boss5" }, { "bike7_Skin11", "boss6" },
		{ "bike6_Skin6", "pro_boss1" }, { "bike5_Skin6", "pro_boss2" }, { "bike3_Skin6", "pro_boss4" },
		{ "bike2_Skin9", "pro_boss5" }, { "bike1_Skin7", "pro_boss6" }
	};

	// The boss riders: unlocked by beating the boss, their second outfit by beating its pro version.
	private static readonly string[] bossRiderIds = { "Shrimp", "Chuck", "Wind", "Lisa", "Caine", "Loco" };
	private static readonly int[] bossRiderCashPrices = { 2000, 5000, 10000, 20000, 40000, 80000 };

	// The first rider's outfits only given away (starter packs).
	private static readonly string[] giftRiderSkinIds = { "Rider1_Skin32", "Rider1_Santa", "Rider1_Turbo" };

	public List<VirtualBikeItem> bikes { get; private set; }
	public List<VirtualRiderItem> riders { get; private set; }
	public List<VirtualCashPackItem> cashPacks { get; private set; }
	public VirtualRocketItem rockets { get; private set; }
	public VirtualRocketPackItem miniShopRocketPack { get; private set; }
	public VirtualReturnRewardItem returnRewardItem { get; private set; }

	/// <summary>
	/// The bike the track editor test-rides with; the editor picks the current bike when unset.
	/// </summary>
	public VirtualBikeItem editorBike { get; set; }
	public VirtualBikeItem bestUnlockedBikeAtRaceStart { get; set; }

	private List<VirtualItem> allItems;
	private Dictionary<string, VirtualItem> itemsById;

	public static string BikeSkinId(string bikeId, int number)
	{
		return bikeId + "_Skin" + number;
	}

	public static string RiderSkinId(string riderId, int number)
	{
		return riderId + "_Skin" + number;
	}

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
		LoadItems();
		UpdateABTestPrices();
	}

	public VirtualBikeItem firstBike { get { return bikes[0]; } }
	public VirtualBikeItem lastBike { get { return bikes[bikes.Count - 1]; } }
	public VirtualRiderItem firstRider { get { return riders[0]; } }

	/// <summary>
	/// The equipped bike, kept in the public profile.
	/// </summary>
	public VirtualBikeItem currentBike
	{
		get { return GetItem(PublicProfile.GetMe().bikeId) as VirtualBikeItem ?? firstBike; }
		set
		{
			PublicProfile me = PublicProfile.GetMe();
			me.CopyBikeInformation(value);
			me.Save(true);
		}
	}

	/// <summary>
	/// The equipped rider, kept in the public profile.
	/// </summary>
	public VirtualRiderItem currentRider
	{
		get
		{
			PlayerInformation.Rider rider = PublicProfile.GetMe().rider;
			return (rider == null ? null : GetItem(rider.id) as VirtualRiderItem) ?? firstRider;
		}
		set
		{
			PublicProfile me = PublicProfile.GetMe();
			me.CopyRiderInformation(value);
			me.Save(true);
		}
	}

	/// <summary>
	/// The first bike not owned yet, in shop order; null once every bike is owned.
	/// </summary>
	public VirtualBikeItem nextBikePurchase
	{
		get { return bikes.FirstOrDefault(bike => !bike.isOwned); }
	}

	public VirtualBikeItem bestOwnedBike
	{
		get { return bikes.LastOrDefault(bike => bike.isOwned) ?? firstBike; }
	}

	public VirtualBikeItem bestUnlockedBike
	{
		get
		{
			VirtualBikeItem best = firstBike;
			foreach (VirtualBikeItem bike in bikes)
			{
				bike.UpdateUnlockedState();
				if (bike.isUnlocked)
				{
					best = bike;
				}
			}
			return best;
		}
	}

	/// <summary>
	/// Null for an unknown or null id.
	/// </summary>
	public VirtualItem GetItem(string id)
	{
		VirtualItem item = null;
		if (id != null)
		{
			itemsById.TryGetValue(id, out item);
		}
		return item;
	}

	/// <summary>
	/// Items of type T that need the menu item requirementId completed, bikes first.
	/// </summary>
	public IEnumerable<T> GetItemsWithRequirement<T>(string requirementId) where T : VirtualItem
	{
		return allItems.OfType<T>().Where(item => item.menuItemRequirements != null && item.menuItemRequirements.Contains(requirementId));
	}

	public string GetDefaultBikeSkin(string bikeId)
	{
		string regularId = bikeId.Replace("premium_", string.Empty).Replace("pro_", string.Empty);
		VirtualBikeItem bike = GetItem(regularId) as VirtualBikeItem;
		return bike != null ? bike.defaultCustomizable.id : BikeSkinId(regularId, 1);
	}

	public string GetDefaultRiderSkin(string riderId)
	{
		VirtualRiderItem rider = GetItem(riderId) as VirtualRiderItem;
		return rider != null ? rider.defaultCustomizable.id : RiderSkinId(riderId, 1);
	}

	/// <summary>
	/// The cash packs (a pack may be taken more than once) that together give at least cash for
	/// the least gold. Empty when no cash is needed.
	/// </summary>
	public List<VirtualCashPackItem> GetCheapestCashPacksForAmount(long cash)
	{
		List<VirtualCashPackItem> result = new List<VirtualCashPackItem>();
		if (cash <= 0 || cashPacks.Count == 0)
		{
			return result;
		}

		// Amounts are counted in units of the packs' greatest common divisor, so the table stays
		// small.
		long unit = 0;
		foreach (VirtualCashPackItem pack in cashPacks)
		{
			unit = Gcd(unit, pack.cashInPackage);
		}
		int needed = (int)((cash + unit - 1) / unit);

		// cheapest[c]: least gold that gives at least c units; lastPack[c]: the pack taken last.
		long[] cheapest = new long[needed + 1];
		int[] lastPack = new int[needed + 1];
		for (int c = 1; c <= needed; c++)
		{
			cheapest[c] = long.MaxValue;
			for (int i = 0; i < cashPacks.Count; i++)
			{
				int rest = (int)System.Math.Max(0, c - cashPacks[i].cashInPackage / unit);
				long gold = cheapest[rest] + cashPacks[i].price.goldAmount;
				if (gold < cheapest[c])
				{
					cheapest[c] = gold;
					lastPack[c] = i;
				}
			}
		}

		for (int c = needed; c > 0; )
		{
			VirtualCashPackItem pack = cashPacks[lastPack[c]];
			result.Add(pack);
			c = (int)System.Math.Max(0, c - pack.cashInPackage / unit);
		}
		return result;
	}

	/// <summary>
	/// A new player gets the first bike and the first rider, each with its default skin.
	/// </summary>
	public void TakeStartItems()
	{
		bool changed = false;
		if (!firstBike.isOwned)
		{
			firstBike.Take("Start item", false);
			changed = true;
		}
		if (!firstRider.isOwned)
		{
			firstRider.Take("Start item", false);
			changed = true;
		}
		if (changed)
		{
			MonoSingleton<Wallet>.instance.Save(true);
			UpdateAllItems();
		}
	}

	/// <summary>
	/// Reads every price again from the A/B test values; upgrade prices follow their current level.
	/// </summary>
	public void UpdateABTestPrices()
	{
		foreach (VirtualItem item in allItems)
		{
			if (item is VirtualUpgradeItem)
			{
				((VirtualUpgradeItem)item).UpdateCurrentLevel();
			}
			else
			{
				item.UpdateABTestPrice();
			}
		}
	}

	/// <summary>
	/// After the wallet changed wholesale (a merge with the server): prices, upgrade levels and the
	/// equipped bike's stats in the profile.
	/// </summary>
	public void UpdateAllItems()
	{
		UpdateABTestPrices();
		foreach (VirtualBikeItem bike in bikes)
		{
			if (bike.premiumBike != null)
			{
				bike.premiumBike.RefreshBikeStats();
			}
		}
		BikeChanged(currentBike);
	}

	/// <summary>
	/// A bike's upgrades or skin changed: the equipped bike's information in the profile is
	/// refreshed, so races and uploads see it.
	/// </summary>
	public void BikeChanged(VirtualBikeItem bike)
	{
		VirtualBikeItem current = currentBike;
		if (bike != null && bike.regularBike == current)
		{
			PublicProfile me = PublicProfile.GetMe();
			me.CopyBikeInformation(current);
			me.Save(true);
		}
	}

	private void LoadItems()
	{
		allItems = new List<VirtualItem>();
		itemsById = new Dictionary<string, VirtualItem>();
		bikes = new List<VirtualBikeItem>();
		riders = new List<VirtualRiderItem>();
		cashPacks = new List<VirtualCashPackItem>();

		for (int i = 0; i < bikeCashPrices.Length; i++)
		{
			AddBike(i + 1);
		}

		AddFirstRider();
		for (int i = 0; i < bossRiderIds.Length; i++)
		{
			AddBossRider(i + 1);
		}

		cashPacks.Add(AddItem(new VirtualCashPackItem(500, 10)));
		cashPacks.Add(AddItem(new VirtualCashPackItem(3000, 50)));
		cashPacks.Add(AddItem(new VirtualCashPackItem(10000, 150)));

		rockets = AddItem(new VirtualRocketItem());
		miniShopRocketPack = AddItem(new VirtualRocketPackItem(5, 0, 250));
		returnRewardItem = AddItem(new VirtualReturnRewardItem());
	}

	private void AddBike(int number)
	{
		int index = number - 1;
		string bikeId = "bike" + number;
		string boss = bikeBossRequirements[index];
		VirtualBikeItem bike = AddItem(new VirtualBikeItem(bikeId, bikeId.ToUpper() + "_NAME", 0, bikeCashPrices[index],
			menuItemRequirements: boss == null ? new string[0] : new string[] { boss }));
		bikes.Add(bike);

		// Four cash levels, one gold level above them, and two more cash levels for the pro bike.
		int factor = upgradePriceFactors[index];
		foreach (VirtualUpgradeItem stat in bike.stats.Values)
		{
			stat.Init(1);
			foreach (int cash in upgradeCashPrices)
			{
				stat.AddPossibleUpgrade(0, cash * factor);
			}
			stat.AddPossibleUpgrade(10 + 5 * index, 0);
			foreach (int cash in proUpgradeCashPrices)
			{
				stat.AddPossibleProUpgrade(cash * (2 + index) / 2);
			}
			AddItem(stat);
		}

		for (int skin = 1; skin <= bikeSkinCount; skin++)
		{
			bike.AddCustomizable(AddItem(CreateBikeSkin(bike, skin)));
		}
		bike.defaultCustomizable = bike.customizables[0];
		bike.SortCustomizables();

		// The premium version comes with the last paint, which can't be had otherwise.
		if (premiumBikeGoldPrices[index] > 0)
		{
			VirtualBikeCustomizeItem premiumSkin = (VirtualBikeCustomizeItem)GetItem(BikeSkinId(bikeId, bikeSkinCount));
			premiumSkin.isHiddenGiftItem = true;
			bike.AddPremiumVersion(premiumBikeGoldPrices[index], premiumSkin);
			AddItem(bike.premiumBike);
		}

		AddItem(bike.AddProVersion(proBikeBossRequirements[index]));
	}

	/// <summary>
	/// Paint 1 comes with the bike. The bosses' paints are won by beating them; the others unlock
	/// with the player's level, later bikes' paints at higher levels, and the last two cost gold.
	/// </summary>
	private static VirtualBikeCustomizeItem CreateBikeSkin(VirtualBikeItem bike, int skin)
	{
		string skinId = BikeSkinId(bike.id, skin);
		string boss;
		if (skin == 1)
		{
			return new VirtualBikeCustomizeItem(skinId, bike, 0, 0, new string[0]);
		}
		if (bossBikeSkins.TryGetValue(skinId, out boss))
		{
			return new VirtualBikeCustomizeItem(skinId, bike, 0, 100 * bike.number * skin, new string[] { boss });
		}
		long level = System.Math.Min(Progression.maxLevel, 2 * bike.number + 3 * (skin - 2));
		bool isGold = skin >= bikeSkinCount - 2;
		return new VirtualBikeCustomizeItem(skinId, bike, isGold ? 15 + 5 * bike.number : 0, isGold ? 0 : 100 * bike.number * skin, new string[0], levelRequirement: level);
	}

	private void AddFirstRider()
	{
		VirtualRiderItem rider = AddItem(new VirtualRiderItem(firstRiderId, firstRiderId.ToUpper() + "_NAME", 0, 0));
		riders.Add(rider);

		for (int skin = 1; skin <= firstRiderSkinCount; skin++)
		{
			string skinId = RiderSkinId(firstRiderId, skin);
			VirtualRiderCustomizeItem item;
			if (skin == 1)
			{
				item = new VirtualRiderCustomizeItem(skinId, rider, 0, 0);
			}
			else
			{
				// One outfit per level from level 3; every fourth one costs gold.
				bool isGold = skin % 4 == 0;
				item = new VirtualRiderCustomizeItem(skinId, rider, isGold ? 10 + skin : 0, isGold ? 0 : 150 * skin,
					levelRequirement: System.Math.Min(Progression.maxLevel, skin + 1));
			}
			rider.AddCustomizable(AddItem(item));
		}
		foreach (string giftId in giftRiderSkinIds)
		{
			VirtualRiderCustomizeItem gift = GetItem(giftId) as VirtualRiderCustomizeItem ?? AddItem(new VirtualRiderCustomizeItem(giftId, rider, 0, 0));
			gift.isHiddenGiftItem = true;
			if (!rider.customizables.Contains(gift))
			{
				rider.AddCustomizable(gift);
			}
		}
		rider.defaultCustomizable = rider.customizables[0];
		rider.SortCustomizables();
	}

	private void AddBossRider(int bossNumber)
	{
		int index = bossNumber - 1;
		string riderId = bossRiderIds[index];
		string boss = "boss" + bossNumber;
		VirtualRiderItem rider = AddItem(new VirtualRiderItem(riderId, "BOSS_" + riderId.ToUpper() + "_NAME", 0, bossRiderCashPrices[index],
			menuItemRequirements: new string[] { boss }, isMale: riderId != "Lisa"));
		riders.Add(rider);

		rider.AddCustomizable(AddItem(new VirtualRiderCustomizeItem(RiderSkinId(riderId, 1), rider, 0, 0)));
		rider.AddCustomizable(AddItem(new VirtualRiderCustomizeItem(RiderSkinId(riderId, 2), rider, 0, bossRiderCashPrices[index] / 2,
			new string[] { "pro_" + boss })));
		rider.defaultCustomizable = rider.customizables[0];
	}

	private T AddItem<T>(T item) where T : VirtualItem
	{
		allItems.Add(item);
		itemsById[item.id] = item;
		return item;
	}

	private static long Gcd(long a, long b)
	{
		while (b != 0)
		{
			long t = a % b;
			a = b;
			b = t;
		}
		return a;
	}
}
