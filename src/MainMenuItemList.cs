/*
 * Builds, orders and serves the main menu's entries. LoadItems constructs every item with its
 * rewards and requirement ids. AddItem files each item into a lookup by id and into a full list,
 * and also into the visible list unless it is hidden or removed. Reset clears all three
 * collections, reloads them, sets up requirements on visible items whose state is below Removed,
 * gives each visible item a sort key and sorts, then sets up each item's state again. Which
 * shop-related entries show depends on game progress, authentication, install age, wallet
 * ownership and a random pick. GetItem and GetCurrentCareerItem read the results, and RemoveItem
 * only drops an entry from the visible list.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Rewards;
using Turbo.Bundles;

/// <summary>
/// Other code reaches the shared instance through MonoSingleton&lt;MainMenuItemList&gt;.instance,
/// as MissionCard.Setup does to resolve a mission's division id.
/// </summary>
public class MainMenuItemList : MonoSingleton<MainMenuItemList>
{
    public static MainMenuItem   activeMainMenuItem;

    /// <summary>
    /// Entries shown in the menu. AddItem appends those that are neither hidden nor removed, in
    /// load order, and SortItems then reorders the list in place by menuSortOrder; RemoveItem can
    /// shrink it between resets.
    /// </summary>
    public List<MainMenuItem>    items { get; private set; }
    /// <summary>
    /// Every item LoadItems constructed, hidden or not, in construction order. Within this class
    /// only Reset empties it.
    /// </summary>
    public List<MainMenuItem>    allItems { get; private set; }

    /// <summary>
    /// Every constructed item keyed by id, hidden ones included, so GetItem still resolves a
    /// division id whose item is not shown, such as a pro division before boss6 is completed.
    /// </summary>
    private Dictionary<string, MainMenuItem>    itemsById;

    /// <summary>
    /// The three collections must exist before Reset runs, because Reset begins by clearing them.
    /// </summary>
    protected override void         Init()
    {
        items           = new List<MainMenuItem>();
        allItems        = new List<MainMenuItem>();
        itemsById       = new Dictionary<string, MainMenuItem>();

        Reset();
    }

    /// <summary>
    /// Rebuilds the whole menu. Order matters: requirements are set up only after every item
    /// exists, and sorting needs itemsById filled because a mission's key looks up its next
    /// division by id. SetupState then runs again on each visible item after SetupRequirements,
    /// whereas AddItem's earlier call ran before any requirements were set up.
    /// </summary>
    public void         Reset()
    {
        items.Clear();
        allItems.Clear();
        itemsById.Clear();
        LoadItems();
        SetupRequirements();
        SortItems();
        // Only visible items are set up again here; hidden ones keep the state AddItem gave them.
        foreach(var item in items)
        {
            item.SetupState();
        }
    }

    /// <summary>
    /// Calls SetupRequirements only on visible items whose state compares below StateEnum.Removed,
    /// so items at Removed or any later enum value are skipped.
    /// </summary>
    private void        SetupRequirements()
    {
        foreach(var item in items)
        {
            if(item.state < StateEnum.Removed)
                item.SetupRequirements();
        }
    }

    /// <summary>
    /// Gives each visible item a menuSortOrder from four bands, then sorts ascending. Locked items,
    /// or every item when the debug unlockAllMenuItems flag is on, take 2000 plus position.
    /// Left-aligned items take their type offset plus position. Unlocked items flagged
    /// shouldBeRemoved take 500 plus offset plus position. All others take 1000 plus offset plus
    /// position.
    /// </summary>
    private void        SortItems()
    {
        // Running position in the current list, bumped once per item whatever the branch. Two
        // items in the same band with the same offset therefore never tie, and their load order
        // survives the unstable List.Sort.
        int countItems = 0;
        foreach(var menuItem in items)
        {
            // With unlockAllMenuItems on, this branch catches every item, so every key is 2000
            // plus position and the menu keeps load order. Example: a locked boss at position 7
            // gets 2007.
            if(!menuItem.isUnlocked || DebugSettings.instance.unlockAllMenuItems)
            {
                menuItem.menuSortOrder = 2000 + countItems++;
            }
            else if (ShouldAlignItemLeft(menuItem))
            {
                // Left-aligned items get no band offset, so they lead. Example: an unlocked
                // ShopItem at position 2 gets 200 + 2 = 202. EditorItem has no case in
                // GetSortOrderByType and falls back to 1000, so at position 5 it gets 1005. That
                // places it after the other left items but ahead of 1000-band items, whose keys
                // start at 1250 plus position.
                menuItem.menuSortOrder = GetSortOrderByType(menuItem) + countItems++;
            }
            else if (menuItem.shouldBeRemoved)
            {
                // Unlocked items marked shouldBeRemoved sit 500 lower than their ordinary place.
                // Example: such a DivisionItem at position 4 gets 500 + 300 + 4 = 804, ahead of an
                // ordinary division at 1300 or more.
                menuItem.menuSortOrder = 500 + GetSortOrderByType(menuItem) + countItems++;
            }
            else
            {
                // Ordinary unlocked items. Example: a QuickplayItem at position 9 gets 1000 + 600
                // + 9 = 1609.
                menuItem.menuSortOrder = 1000 + GetSortOrderByType(menuItem) + countItems++;
            }
        }
            
        // Lower keys come first, so left-aligned entries lead and locked entries, at 2000 plus
        // position, trail.
        items.Sort( (a, b) => a.menuSortOrder - b.menuSortOrder);
    }

    /// <summary>
    /// Constructs the full catalogue in a fixed order, which becomes the list order SortItems
    /// counts through. Requirement ids form a chain that alternates division and boss: tutorial,
    /// division1, boss1, division2, boss2 and so on through division6 and boss6, then
    /// pro_division1, pro_boss1, up to pro_boss6. Side entries such as time attack, quickplay, jam
    /// and the missions each require one step of that chain.
    /// </summary>
    private void        LoadItems()
    {
        DebugSettings debugSettings         = DebugSettings.instance;
        // Debug entries are added first under their own ids. Neither passes requirement ids,
        // unlike the regular jam, which needs boss2.
        if (debugSettings.forceShowPermanentItems)
        {
            AddItem(new JamItem(id:"debug_jam",
                                winRewards:new RewardSet("Played Jam")
                                .AddReward(new ExperienceReward(250), ApplyCondition.FirstWin)));
            AddItem(new TimeAttackItem(id:"debug_time_attack"));
        }

        // With shops hidden, login and premium are hidden along with the shop itself.
        bool    areShopsHidden              = MonoSingleton<GameProgress>.instance.areShopsHidden;
        bool    hidePremium                 = areShopsHidden || !Premium.shouldShowMainMenuCard;
        // Login is also hidden once the player is already authenticated.
        bool    hideLogin                   = areShopsHidden || MonoSingleton<TurboNet>.instance.IsAuthenticated();

        TimeSpan    timeSinceFirstInstall   = MonoSingleton<PrivateProfile>.instance.GetTimeSinceFirstInstall();
        // New visitor means first install at most 24 hours ago: 23.5 hours counts, 24.1 does not.
        bool    isNewVisitor                = timeSinceFirstInstall.TotalHours <= 24;

        var     wallet                      = MonoSingleton<Wallet>.instance;
        // A new visitor who does not own the starter pack sees the starter pack card, and the next
        // two lines force login and premium hidden.
        bool    isEligibleForStarterPack    = (isNewVisitor && !wallet.isStarterPackOwned);

        hidePremium     |= isEligibleForStarterPack;
        hideLogin       |= isEligibleForStarterPack;

        // While login is still allowed, login and premium are never both shown. If premium is
        // already hidden, login stays. Otherwise Random.value, which lies between 0 and 1,
        // decides: above 0.5 shows login and hides premium, anything else shows premium and hides
        // login. Because this runs on every Reset, the pick can change between rebuilds.
        if(!hideLogin)
        {
            if(hidePremium || UnityEngine.Random.value > 0.5f)
            {
                hidePremium = true;
            }
            else
            {
                hideLogin = true;
            }
        }

        // Premium tracks stay hidden only while no week is unlocked, premium is not owned and no
        // premium subscription was bought; any one of these shows the item.
        bool    hidePremiumTracks           = PremiumTracksManager.instance.unlockedWeeks.Count == 0 && 
                                              !Premium.hasPremium &&
                                              !wallet.HasBoughtSubscription("premium");

        // These entries are controlled through AddItem's hidden flag rather than requirement ids.
        // EditorItem gets no flag, so only its own removed state keeps it out.
        AddItem(new LoginItem(),                null,   hideLogin);
        AddItem(new PremiumItem(),              null,   hidePremium);
        AddItem(new ShopItem(),                 null,   areShopsHidden);
        AddItem(new PremiumTracksItem(),        null,   hidePremiumTracks);
        AddItem(new StarterPackItem(),          null,   !isEligibleForStarterPack);
        AddItem(new EditorItem());

        // Tutorial is built without requirement ids, making it the root of the career chain.
        DivisionItem tutorialItem = new DivisionItem(id:"tutorial",
                                    division:Divisions.tutorial,
                                    divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(10, 0), ApplyCondition.FirstWin),
                                    trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 30), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(200), ApplyCondition.FirstWin));
        // Track index 4 gets its own set, with a zero money reward and the same 200 experience.
        tutorialItem.SetTrackWinReward(index:4, 
                                        trackWinRewards:new RewardSet("Completed {0}")
                                            .AddReward(new MoneyReward(0, 0), ApplyCondition.FirstWin)
                                            .AddReward(new ExperienceReward(200), ApplyCondition.FirstWin));
        AddItem(tutorialItem);

        DivisionItem div1Item = new DivisionItem(id:"division1",
                                    division:Divisions.division1,
                                    divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 140), ApplyCondition.FirstWin),
                                    trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 70), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(380), ApplyCondition.FirstWin),
                                    requirements:"tutorial");
        // Tracks 0, 1 and 2 get sets that differ from the constructor's default only in money: 50,
        // 50 and 60 instead of 70. Experience stays at 380.
        div1Item.SetTrackWinReward(index:0, trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 50), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(380), ApplyCondition.FirstWin));
        div1Item.SetTrackWinReward(index:1, trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 50), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(380), ApplyCondition.FirstWin));
        div1Item.SetTrackWinReward(index:2, trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 60), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(380), ApplyCondition.FirstWin));
        AddItem(div1Item);

        // Each mission names the division it belongs to, which MissionCard uses for its title
        // prefix, and the next division, which GetSortOrderByType uses. Every mission here passes
        // null loseRewards, so losing grants nothing.
        AddItem(new MissionItem(id:"d1mission1",
                                mission:ProgressionMissions.rocketBoost1,
                                winRewards:new RewardSet(string.Empty)
                                .AddReward(new ExperienceReward(1000), ApplyCondition.FirstWin)
                                .AddReward(new MoneyReward(0, 110), ApplyCondition.FirstWin),
                                loseRewards:null,
                                divisionItemId:"division1",
                                nextDivisionItemId:"division2",
                                requirements:"division1"));

        // Time attack opens with the tutorial, quickplay below opens with division1.
        AddItem(new TimeAttackItem(id:"time_attack",
                                     requirements:"tutorial"));


        // The constant names run one ahead of their ids: bossId2 is boss1, bossId7 is boss6 and
        // bossId13 is pro_boss6. Go by the string, not the constant name, when wiring
        // requirements.
        const string bossId2 = "boss1";
        AddItem(new BossItem(id:bossId2,
                            picture:"boss-shrimp",
                            trackDescriptor:new TrackDescriptor(bossId2, 2, "BOSS_SHRIMP_NAME",  "redwoodforest", 1),
                            opponent:new CareerOpponent(null, "bike2", "bike2_Skin2", "Shrimp", "Shrimp_Skin1", bossId2, 3),
                            bossWinRewards:new RewardSet(string.Empty)
                                    .AddReward(new MoneyReward(0, 300), ApplyCondition.FirstWin)
                                    .AddReward(new ExperienceReward(500), ApplyCondition.FirstWin),
                            requirements:"division1"));

        AddItem(new QuickplayItem(id:"quickplay",
                                    requirements:"division1"));

        // division2 requires boss1, so from here each division waits on the preceding boss.
        AddItem(new DivisionItem(id:"division2",
                                division:Divisions.division2,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 200), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 70), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(600), ApplyCondition.FirstWin),
                                requirements:"boss1"));
        
        AddItem(new MissionItem(id:"d2mission1",
                            mission:ProgressionMissions.rocketBoost2,
                            winRewards:new RewardSet(string.Empty)
                            .AddReward(new ExperienceReward(600), ApplyCondition.FirstWin)
                            .AddReward(new MoneyReward(0, 125), ApplyCondition.FirstWin),
                            loseRewards:null,
                            divisionItemId:"division2",
                            nextDivisionItemId:"division3",
                            requirements:"division2"));
                            
        AddItem(new MissionItem(id:"flip1",
                            mission:ProgressionMissions.flip1,
                            winRewards:new RewardSet(string.Empty)
                            .AddReward(new ExperienceReward(600), ApplyCondition.FirstWin)
                            .AddReward(new MoneyReward(0, 125), ApplyCondition.FirstWin),
                            loseRewards:null,
                            divisionItemId:"division2",
                            nextDivisionItemId:"division3",
                            requirements:"division2"));


        const string bossId3 = "boss2";
        AddItem(new BossItem(id:bossId3,
                        picture:"boss-chuck",
                        trackDescriptor:new TrackDescriptor(bossId3, 1, "BOSS_CHUCK_NAME",  "junkyard", 1),
                        opponent:new CareerOpponent(null, "bike3", "bike3_Skin9", "Chuck", "Chuck_Skin1", bossId3, 5),
                        bossWinRewards:new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 500), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(1000), ApplyCondition.FirstWin),
                        requirements:"division2"));

        // The regular jam needs boss2, held in bossId3.
        AddItem(new JamItem(id:"jam",
                            winRewards:new RewardSet("Played Jam")
                            .AddReward(new ExperienceReward(250), ApplyCondition.FirstWin),
                            requirements:bossId3));


        AddItem(new DivisionItem(id:"division3",
                                division:Divisions.division3,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 300), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 120), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(900), ApplyCondition.FirstWin),
                                requirements:bossId3));

        // From division3 on, missions require the boss that unlocks their division rather than the
        // division id itself, so they open together with that division.
        AddItem(new MissionItem(id:"d3mission1",
                            mission:ProgressionMissions.rocketBoost3,
                            winRewards:new RewardSet(string.Empty)
                            .AddReward(new ExperienceReward(900), ApplyCondition.FirstWin)
                            .AddReward(new MoneyReward(0, 300), ApplyCondition.FirstWin),
                            loseRewards:null,
                            divisionItemId:"division3",
                            nextDivisionItemId:"division4",
                            requirements:bossId3));

        AddItem(new MissionItem(id:"flip2",
                            mission:ProgressionMissions.flip2,
                            winRewards:new RewardSet(string.Empty)
                            .AddReward(new ExperienceReward(900), ApplyCondition.FirstWin)
                            .AddReward(new MoneyReward(0, 300), ApplyCondition.FirstWin),
                            loseRewards:null,
                            divisionItemId:"division3",
                            nextDivisionItemId:"division4",
                            requirements:bossId3));


        const string bossId4 = "boss3";
        AddItem(new BossItem(id:bossId4,
                        picture:"boss-wind",
                        trackDescriptor:new TrackDescriptor(bossId4, 2, "BOSS_WIND_NAME", "stadium", 1),
                        opponent:new CareerOpponent(null, "bike4", "bike4_Skin2", "Wind", "Wind_Skin1", bossId4, 7),
                        bossWinRewards:new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(1700), ApplyCondition.FirstWin),
                        requirements:"division3"));

        AddItem(new DivisionItem(id:"division4",
                                division:Divisions.division4,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 400), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 200), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1100), ApplyCondition.FirstWin),
                                requirements:bossId4));
        
        AddItem(new MissionItem(id:"d4mission1",
                                mission:ProgressionMissions.rocketBoost4,
                                winRewards:new RewardSet(string.Empty)
                                .AddReward(new ExperienceReward(1100), ApplyCondition.FirstWin)
                                .AddReward(new MoneyReward(0, 750), ApplyCondition.FirstWin),
                                loseRewards:null,
                                divisionItemId:"division4",
                                nextDivisionItemId:"division5",
                                requirements:bossId4));

        AddItem(new MissionItem(id:"flip3",
                                mission:ProgressionMissions.flip3,
                                winRewards:new RewardSet(string.Empty)
                                .AddReward(new ExperienceReward(1100), ApplyCondition.FirstWin)
                                .AddReward(new MoneyReward(0, 750), ApplyCondition.FirstWin),
                                loseRewards:null,
                                divisionItemId:"division4",
                                nextDivisionItemId:"division5",
                                requirements:bossId4));


        const string bossId5 = "boss4";
        AddItem(new BossItem(id:bossId5,
                        picture:"boss-lisa",
                        trackDescriptor:new TrackDescriptor(bossId5, 2, "BOSS_LISA_NAME", "desert", 1),
                        opponent:new CareerOpponent(null, "bike5", "bike5_Skin5", "Lisa", "Lisa_Skin1", bossId5, 9),
                        bossWinRewards:new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 2500), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(2300), ApplyCondition.FirstWin),
                        requirements:"division4"));

        AddItem(new DivisionItem(id:"division5",
                                division:Divisions.division5,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 1200), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 390), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1300), ApplyCondition.FirstWin),
                                requirements:bossId5));
        
        AddItem(new MissionItem(id:"d5mission1",
                                mission:ProgressionMissions.rocketBoost5,
                                winRewards:new RewardSet(string.Empty)
                                .AddReward(new ExperienceReward(1300), ApplyCondition.FirstWin)
                                .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin),
                                loseRewards:null,
                                divisionItemId:"division5",
                                nextDivisionItemId:"division6",
                                requirements:bossId5));

        AddItem(new MissionItem(id:"flip4",
                                mission:ProgressionMissions.flip4,
                                winRewards:new RewardSet(string.Empty)
                                .AddReward(new ExperienceReward(1300), ApplyCondition.FirstWin)
                                .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin),
                                loseRewards:null,
                                divisionItemId:"division5",
                                nextDivisionItemId:"division6",
                                requirements:bossId5));


        const string bossId6 = "boss5";
        AddItem(new BossItem(id:bossId6,
                        picture:"boss-caine",
                        trackDescriptor:new TrackDescriptor(bossId6, 2, "BOSS_CAINE_NAME", "favela", 1),
                        opponent:new CareerOpponent(null, "bike6", "bike6_Skin3", "Caine", "Caine_Skin1", bossId6, 11),
                        bossWinRewards:new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 5000), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(2900), ApplyCondition.FirstWin),
                        requirements:"division5"));

        AddItem(new DivisionItem(id:"division6",
                                division:Divisions.division6,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 1500), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 930), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1450), ApplyCondition.FirstWin),
                                requirements:bossId6));
        
        // The last regular missions name pro_division1 as their next division, which feeds the pro
        // check in GetSortOrderByType.
        AddItem(new MissionItem(id:"d6mission1",
                                mission:ProgressionMissions.rocketBoost6,
                                winRewards:new RewardSet(string.Empty)
                                .AddReward(new ExperienceReward(1450), ApplyCondition.FirstWin)
                                .AddReward(new MoneyReward(0, 1300), ApplyCondition.FirstWin),
                                loseRewards:null,
                                divisionItemId:"division6",
                                nextDivisionItemId:"pro_division1",
                                requirements:bossId6));

        AddItem(new MissionItem(id:"flip5",
                                mission:ProgressionMissions.flip5,
                                winRewards:new RewardSet(string.Empty)
                                .AddReward(new ExperienceReward(1450), ApplyCondition.FirstWin)
                                .AddReward(new MoneyReward(0, 1300), ApplyCondition.FirstWin),
                                loseRewards:null,
                                divisionItemId:"division6",
                                nextDivisionItemId:"pro_division1",
                                requirements:bossId6));


        // Among the regular bosses, only boss6's win rewards include a virtual item. Completing
        // boss6 also lets every pro entry below into the visible list.
        const string bossId7 = "boss6";
        AddItem(new BossItem(id:bossId7,
                        picture:"boss-loco",
                        trackDescriptor:new TrackDescriptor(bossId7, 2, "BOSS_LOCO_NAME", "stadium", 1),
                        opponent:new CareerOpponent(null, "bike7", "bike7_Skin11", "Loco", "Loco_Skin1", bossId7, 13),
                        bossWinRewards:new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 10000), ApplyCondition.FirstWin)
                                .AddReward(new VirtualItemReward(virtualItemId:"pro_bike7", quantity:1), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(3350), ApplyCondition.FirstWin),
                        requirements:"division6"));

        // Every pro entry passes hideUntilCompleted boss6. Each one is still built, keyed and kept
        // in allItems, but it stays out of the visible list until GameProgress reports boss6
        // completed.
        AddItem(new DivisionItem(id:"pro_division1",
                                division:Divisions.proDivision1,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 2000), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1550), ApplyCondition.FirstWin),
                                requirements:bossId7),
                hideUntilCompleted:bossId7);

        // Pro bosses are built positionally. The track descriptor reuses the regular boss id, here
        // boss1 through bossId2, while the opponent takes that id plus _pro1. The trailing string
        // names the pro division just before the boss in the chain.
        const string bossId8 = "pro_boss1";
        AddItem(new BossItem(bossId8,
                        "boss-shrimp-pro",
                        new TrackDescriptor(bossId2, 2, "BOSS_SHRIMP_PRO_NAME",  "redwoodforest", 1),
                        new CareerOpponent(null, "pro_bike6", "bike6_Skin6", "Shrimp", "Shrimp_Skin2", bossId2 + "_pro1", 13),
                        new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 10000), ApplyCondition.FirstWin)
                                .AddReward(new VirtualItemReward(virtualItemId:"pro_bike6", quantity:1), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(4650), ApplyCondition.FirstWin),
                        null,
                        true,
                        "pro_division1"),
                hideUntilCompleted:bossId7);

        AddItem(new DivisionItem(id:"pro_division2",
                                division:Divisions.proDivision2,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 2000), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1650), ApplyCondition.FirstWin),
                                requirements:bossId8),
                hideUntilCompleted:bossId7);


        const string bossId9 = "pro_boss2";
        AddItem(new BossItem(bossId9,
                        "boss-chuck-pro",
                        new TrackDescriptor(bossId3, 1, "BOSS_CHUCK_PRO_NAME",  "junkyard", 1),
                        new CareerOpponent(null, "pro_bike5", "bike5_Skin6", "Chuck", "Chuck_Skin2", bossId3 + "_pro1", 15),
                        new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 10000), ApplyCondition.FirstWin)
                                .AddReward(new VirtualItemReward(virtualItemId:"pro_bike5", quantity:1), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(5000), ApplyCondition.FirstWin),
                        null,
                        true,
                        "pro_division2"),
                hideUntilCompleted:bossId7);

        AddItem(new DivisionItem(id:"pro_division3",
                                division:Divisions.proDivision3,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 2000), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1750), ApplyCondition.FirstWin),
                                requirements:bossId9),
                hideUntilCompleted:bossId7);


        const string bossId10 = "pro_boss3";
        AddItem(new BossItem(bossId10,
                        "boss-wind-pro",
                        new TrackDescriptor(bossId4, 2, "BOSS_WIND_PRO_NAME", "stadium", 1),
                        new CareerOpponent(null, "pro_bike4", "bike4_Skin2", "Wind", "Wind_Skin2", bossId4 + "_pro1", 16),
                        new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 10000), ApplyCondition.FirstWin)
                                .AddReward(new VirtualItemReward(virtualItemId:"pro_bike4", quantity:1), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(5250), ApplyCondition.FirstWin),
                        null,
                        true,
                        "pro_division3"),
                hideUntilCompleted:bossId7);

        AddItem(new DivisionItem(id:"pro_division4",
                                division:Divisions.proDivision4,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 2000), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1850), ApplyCondition.FirstWin),
                                requirements:bossId10),
                hideUntilCompleted:bossId7);
        
        
        const string bossId11 = "pro_boss4";
        AddItem(new BossItem(bossId11,
                        "boss-lisa-pro",
                        new TrackDescriptor(bossId5, 2, "BOSS_LISA_PRO_NAME", "desert", 1),
                        new CareerOpponent(null, "pro_bike3", "bike3_Skin6", "Lisa", "Lisa_Skin2", bossId5 + "_pro1", 17),
                        new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 10000), ApplyCondition.FirstWin)
                                .AddReward(new VirtualItemReward(virtualItemId:"pro_bike3", quantity:1), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(5550), ApplyCondition.FirstWin),
                        null,
                        true,
                        "pro_division4"),
                hideUntilCompleted:bossId7);


        AddItem(new DivisionItem(id:"pro_division5",
                                division:Divisions.proDivision5,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 2000), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(1900), ApplyCondition.FirstWin),
                                requirements:bossId11),
                hideUntilCompleted:bossId7);


        const string bossId12 = "pro_boss5";
        AddItem(new BossItem(bossId12,
                        "boss-caine-pro",
                        new TrackDescriptor(bossId6, 2, "BOSS_CAINE_PRO_NAME", "favela", 1),
                        new CareerOpponent(null, "pro_bike2", "bike2_Skin9", "Caine", "Caine_Skin2", bossId6 + "_pro1", 18),
                        new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 10000), ApplyCondition.FirstWin)
                                .AddReward(new VirtualItemReward(virtualItemId:"pro_bike2", quantity:1), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(5700), ApplyCondition.FirstWin),
                        null,
                        true,
                        "pro_division5"),
                hideUntilCompleted:bossId7);

        AddItem(new DivisionItem(id:"pro_division6",
                                division:Divisions.proDivision6,
                                divisionWinRewards:new RewardSet("Completed Division")
                                                            .AddReward(new MoneyReward(0, 2000), ApplyCondition.FirstWin),
                                trackWinRewards:new RewardSet("Completed {0}")
                                                            .AddReward(new MoneyReward(0, 1000), ApplyCondition.FirstWin)
                                                            .AddReward(new ExperienceReward(2000), ApplyCondition.FirstWin),
                                requirements:bossId12),
                hideUntilCompleted:bossId7);
                                        
        // Final entry. Its money reward is 20000, where every other pro boss gives 10000.
        const string bossId13 = "pro_boss6";
        AddItem(new BossItem(bossId13,
                        "boss-loco-pro",
                        new TrackDescriptor(bossId7, 2, "BOSS_LOCO_PRO_NAME", "stadium", 1),
                        new CareerOpponent(null, "pro_bike1", "bike1_Skin7", "Loco", "Loco_Skin2", bossId7 + "_pro1", 20),
                        new RewardSet(string.Empty)
                                .AddReward(new MoneyReward(0, 20000), ApplyCondition.FirstWin)
                                .AddReward(new VirtualItemReward(virtualItemId:"pro_bike1", quantity:1), ApplyCondition.FirstWin)
                                .AddReward(new ExperienceReward(6000), ApplyCondition.FirstWin),
                        null,
                        true,
                        "pro_division6"),
                hideUntilCompleted:bossId7);
    }

    /// <summary>
    /// Looks up any constructed item by id, visible or hidden. Returns null for an unknown id;
    /// TryGetValue throws ArgumentNullException for a null id.
    /// </summary>
    public MainMenuItem GetItem(string id)
    {
        MainMenuItem menuItem = null;
        itemsById.TryGetValue(id, out menuItem);
        return menuItem;
    }

    /// <summary>
    /// Returns the first DivisionItem or BossItem in the sorted visible list, or null when none is
    /// visible. By SortItems' keys, an unlocked division sits at 1300 plus its position, or 800
    /// plus it when flagged shouldBeRemoved. A locked one sits at 2000 plus its position.
    /// </summary>
    public MainMenuItem GetCurrentCareerItem()
    {
        var list = items;
        for(int i = 0; i < list.Count; i++)
        {
            var item = list[i];
            if (item is DivisionItem)
            {
                return item;
            }

            if (item is BossItem)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Registers one item: it goes into itemsById and allItems whatever its visibility. It joins
    /// the visible list only when not passed hidden, not waiting on an unfinished
    /// hideUntilCompleted item and not removed. Returns whether it became visible.
    /// </summary>
    private bool        AddItem(MainMenuItem menuItem, string hideUntilCompleted = null, bool hidden = false)
    {
        // isRemoved is read only after SetupState has run on the new item.
        menuItem.SetupState();
        // Dictionary.Add throws ArgumentException on a repeated id, before the item reaches
        // allItems or the visible list.
        itemsById.Add(menuItem.id, menuItem);
        allItems.Add(menuItem);

        // A null or empty hideUntilCompleted leaves hidden as passed. Otherwise an unfinished
        // named item forces hidden, while a finished one never clears a hidden flag passed in.
        if(!string.IsNullOrEmpty(hideUntilCompleted))
        {
            if(!MonoSingleton<GameProgress>.instance.IsItemCompleted(hideUntilCompleted))
                hidden = true;
        }

        if(hidden || menuItem.isRemoved)
            return false;

        items.Add(menuItem);

        return true;
    }

    /// <summary>
    /// Drops the item from the visible list only. allItems and itemsById keep it, so GetItem still
    /// finds it until the next Reset rebuilds everything.
    /// </summary>
    public void RemoveItem(MainMenuItem menuItem)
    {
        items.Remove(menuItem);
    }

    /// <summary>
    /// Left-aligned types skip the band offsets in SortItems. EditorItem is among them even though
    /// GetSortOrderByType has no case for it.
    /// </summary>
    private bool    ShouldAlignItemLeft(MainMenuItem menuItem)
    {
        return menuItem is LoginItem || 
                menuItem is PremiumItem || 
                menuItem is ShopItem ||
                menuItem is EditorItem || 
                menuItem is StarterPackItem;
    }

    /// <summary>
    /// Type offset within a band. The checks run in order, the first matching type wins, and any
    /// other type gets 1000.
    /// </summary>
    private int     GetSortOrderByType(MainMenuItem menuItem)
    {
        if (menuItem is LoginItem || menuItem is PremiumItem)
        {
            return 0;
        }

        if(menuItem is StarterPackItem)
        {
            return 100;
        }

        if (menuItem is ShopItem)
        {
            return 200;
        }

        if (menuItem is DivisionItem)
        {
            return 300;
        }

        if (menuItem is BossItem)
        {
            return 500;
        }

        if (menuItem is QuickplayItem)
        {
            return 600;
        }

        // A new jam takes offset 250, just ahead of divisions and missions at 300 in the same
        // band. An older one takes 700, after quickplay at 600.
        if (menuItem is JamItem)
        {
            if(menuItem.isNew)
                return 250;
            return 700;
        }

        if (menuItem is TimeAttackItem)
        {
            return 800;
        }

        // Example: d1mission1 points at division2. If GameProgress reports division2 played and it
        // is not a pro division, the mission gets 900, after time attack at 800. Otherwise it gets
        // 300, level with divisions.
        if (menuItem is MissionItem)
        {
            // nextDivisionItemId must name a registered DivisionItem; hidden ones count, since
            // itemsById holds every item.
            DivisionItem divItem = GetItem((menuItem as MissionItem).nextDivisionItemId) as DivisionItem;
            bool isDivisionPlayed = MonoSingleton<GameProgress>.instance.IsPlayed(divItem);

            bool shouldBeMainDivisionMission = !divItem.division.isProDivision && isDivisionPlayed;
            return (shouldBeMainDivisionMission) ? 900 : 300;
        }

        // EditorItem and any unlisted type land here.
        return 1000;
    }
}
