/*
 * Builds fixed progression missions in a static constructor: six rocket missions and five backflip
 * missions, exposed as public static fields. Every mission requires a race_placement of at most 1,
 * and backflip missions also require at least the backflip count carried by their track. The
 * runtime runs the static constructor once, before any member is first used, so all callers share
 * the same mission and opponent objects.
 */
using UnityEngine;

using P31RestKit;

using Quests;
using Rewards;

using Missions;

public static class ProgressionMissions {
    /// <summary>
    /// Each rocket mission gets its own inline track descriptor and an opponent from
    /// RandomMissionOpponent.
    /// </summary>
    public static Mission rocketBoost1, rocketBoost2, rocketBoost3, rocketBoost4, rocketBoost5, rocketBoost6;

	/// <summary>
	/// Kept as fields because each flip mission reads its track three times: as trackDesc, for the
	/// opponent's filename, and for the backflip requirement.
	/// </summary>
	static TrackDescriptor flipTrack1, flipTrack2, flipTrack3, flipTrack4, flipTrack5;
    public static Mission flip1, flip2, flip3, flip4, flip5;

    /// <summary>
    /// Order matters here. The flip tracks must be assigned before flip1 to flip5, or reading
    /// filename and numBackflipsRequired would hit null.
    /// </summary>
    static ProgressionMissions() {
        // The six rocket missions differ only in the track's filename, its fourth argument and the
        // opponent arguments. The requirements entry adds to the Mission's existing list through
        // collection-initializer syntax rather than replacing it.
        rocketBoost1 = new Mission {
            mode = Mission.Mode.Rockets,
            icon = "collect",
            title = "MISSION_PROGRESSION_ROCKETS_TITLE",
            description = "MISSION_PROGRESSION_ROCKETS_DESCRIPTION",
            trackDesc = new TrackDescriptor("d1mission1", 1, "MISSION_PROGRESSION_ROCKETS_TITLE", "redwoodforest", 1, 0),
            opponent = CareerOpponentProfile.RandomMissionOpponent("bike3", 10L),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
			},
        };

        rocketBoost2 = new Mission {
            mode = Mission.Mode.Rockets,
            icon = "collect",
            title = "MISSION_PROGRESSION_ROCKETS_TITLE",
            description = "MISSION_PROGRESSION_ROCKETS_DESCRIPTION",
            trackDesc = new TrackDescriptor("d2mission1", 1, "MISSION_PROGRESSION_ROCKETS_TITLE", "junkyard", 1, 0),
            opponent = CareerOpponentProfile.RandomMissionOpponent("bike7", 14L),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
			},
        };

        // Shares "stadium" as its fourth track argument with rocketBoost6.
        rocketBoost3 = new Mission {
            mode = Mission.Mode.Rockets,
            icon = "collect",
            title = "MISSION_PROGRESSION_ROCKETS_TITLE",
            description = "MISSION_PROGRESSION_ROCKETS_DESCRIPTION",
            trackDesc = new TrackDescriptor("d3mission1", 1, "MISSION_PROGRESSION_ROCKETS_TITLE", "stadium", 1, 0),
            opponent = CareerOpponentProfile.RandomMissionOpponent("bike7", 16L),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
			},
        };

        // The opponent number keeps rising by 2 from rocketBoost2 onward: 14, 16, 18, 20, 22.
        rocketBoost4 = new Mission {
            mode = Mission.Mode.Rockets,
            icon = "collect",
            title = "MISSION_PROGRESSION_ROCKETS_TITLE",
            description = "MISSION_PROGRESSION_ROCKETS_DESCRIPTION",
            trackDesc = new TrackDescriptor("d4mission1", 1, "MISSION_PROGRESSION_ROCKETS_TITLE", "desert", 1, 0),
            opponent = CareerOpponentProfile.RandomMissionOpponent("bike7", 18L),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
			},
        };

        rocketBoost5 = new Mission {
            mode = Mission.Mode.Rockets,
            icon = "collect",
            title = "MISSION_PROGRESSION_ROCKETS_TITLE",
            description = "MISSION_PROGRESSION_ROCKETS_DESCRIPTION",
            trackDesc = new TrackDescriptor("d5mission1", 1, "MISSION_PROGRESSION_ROCKETS_TITLE", "favela", 1, 0),
            opponent = CareerOpponentProfile.RandomMissionOpponent("bike7", 20L),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
			},
        };

        // The last rocket mission reuses the bike7 opponent id, as every rocket mission after the
        // first does.
        rocketBoost6 = new Mission {
            mode = Mission.Mode.Rockets,
            icon = "collect",
            title = "MISSION_PROGRESSION_ROCKETS_TITLE",
            description = "MISSION_PROGRESSION_ROCKETS_DESCRIPTION",
            trackDesc = new TrackDescriptor("d6mission1", 1, "MISSION_PROGRESSION_ROCKETS_TITLE", "stadium", 1, 0),
            opponent = CareerOpponentProfile.RandomMissionOpponent("bike7", 22L),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
			},
        };

        // Only flipTrack3 passes 2 as its second argument; the other four pass 1.
        flipTrack1 = new TrackDescriptor("flip1", 1, "MISSION_PROGRESSION_BACKFLIPS_TITLE", "junkyard", 1, 2);
        flipTrack2 = new TrackDescriptor("flip2", 1, "MISSION_PROGRESSION_BACKFLIPS_TITLE", "stadium", 1, 4);
        flipTrack3 = new TrackDescriptor("flip3", 2, "MISSION_PROGRESSION_BACKFLIPS_TITLE", "desert", 1, 6);
        flipTrack4 = new TrackDescriptor("flip4", 1, "MISSION_PROGRESSION_BACKFLIPS_TITLE", "favela", 1, 7);
        flipTrack5 = new TrackDescriptor("flip5", 1, "MISSION_PROGRESSION_BACKFLIPS_TITLE", "redwoodforest", 1, 8);

        // Unlike the rocket missions, this uses RandomCareerOpponent with the track's filename.
        // The backflip threshold is read from the track, so mission and track cannot disagree on
        // it.
        flip1 = new Mission {
            mode = Mission.Mode.Backflips,
            icon = "collect",
            title = "MISSION_PROGRESSION_BACKFLIPS_TITLE",
            description = "MISSION_PROGRESSION_BACKFLIPS_DESCRIPTION",
            trackDesc = flipTrack1,
            opponent = CareerOpponentProfile.RandomCareerOpponent("bike2", 4L, flipTrack1.filename),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
				new Requirement("backflips", false, flipTrack1.numBackflipsRequired, Operator.GreaterOrEquals),
			},
        };

        // flip2 to flip5 repeat this pattern and change only the track and the opponent arguments:
        // bike3 with 6, bike4 with 8, bike5 with 10 and bike6 with 12.
        flip2 = new Mission {
            mode = Mission.Mode.Backflips,
            icon = "collect",
            title = "MISSION_PROGRESSION_BACKFLIPS_TITLE",
            description = "MISSION_PROGRESSION_BACKFLIPS_DESCRIPTION",
            trackDesc = flipTrack2,
            opponent = CareerOpponentProfile.RandomCareerOpponent("bike3", 6L, flipTrack2.filename),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
				new Requirement("backflips", false, flipTrack2.numBackflipsRequired, Operator.GreaterOrEquals),
			},
        };

        flip3 = new Mission {
            mode = Mission.Mode.Backflips,
            icon = "collect",
            title = "MISSION_PROGRESSION_BACKFLIPS_TITLE",
            description = "MISSION_PROGRESSION_BACKFLIPS_DESCRIPTION",
            trackDesc = flipTrack3,
            opponent = CareerOpponentProfile.RandomCareerOpponent("bike4", 8L, flipTrack3.filename),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
				new Requirement("backflips", false, flipTrack3.numBackflipsRequired, Operator.GreaterOrEquals),
			},
        };

        flip4 = new Mission {
            mode = Mission.Mode.Backflips,
            icon = "collect",
            title = "MISSION_PROGRESSION_BACKFLIPS_TITLE",
            description = "MISSION_PROGRESSION_BACKFLIPS_DESCRIPTION",
            trackDesc = flipTrack4,
            opponent = CareerOpponentProfile.RandomCareerOpponent("bike5", 10L, flipTrack4.filename),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
				new Requirement("backflips", false, flipTrack4.numBackflipsRequired, Operator.GreaterOrEquals),
			},
        };

        // As with the other flip missions, the placement requirement is listed first and the
        // backflip requirement second.
        flip5 = new Mission {
            mode = Mission.Mode.Backflips,
            icon = "collect",
            title = "MISSION_PROGRESSION_BACKFLIPS_TITLE",
            description = "MISSION_PROGRESSION_BACKFLIPS_DESCRIPTION",
            trackDesc = flipTrack5,
            opponent = CareerOpponentProfile.RandomCareerOpponent("bike6", 12L, flipTrack5.filename),
            requirements = {
				new Requirement("race_placement", false, 1, Operator.LessOrEquals),
				new Requirement("backflips", false, flipTrack5.numBackflipsRequired, Operator.GreaterOrEquals),
			},
        };
    }
}
