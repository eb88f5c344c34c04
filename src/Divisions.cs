/*
 * Holds the game's career layout as one lazily built singleton: a tutorial, six regular divisions
 * and six pro divisions, each a fixed list of tracks paired with a career opponent. The `instance`
 * getter creates the object and calls LoadDivisions, which puts the static Division fields into
 * one ordered list, initializes each one and splits them into regular and pro lists.
 * UpdateCurrentDivision must run before `currentDivision` means anything, and lastPlayedDivision,
 * the track counts and GetTrack all read that same ordered list. Track numbers, division indices
 * and the regular/pro split all depend on the order LoadDivisions uses. Wipe only drops the
 * singleton, so the next access rebuilds the lists around the same static Division objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
/// <summary>
/// Career catalogue and progress queries; reach it through `instance`, because the public
/// constructor leaves every list null until LoadDivisions runs.
/// </summary>
public class Divisions {
    public Divisions() { }
    /// <summary>
    /// Every division in career order, tutorial first, then the six regular divisions, then the six
    /// pro divisions; index-based code in this class relies on this order.
    /// </summary>
    public List<Division> divisions;
    /// <summary>
    /// Divisions whose isProDivision flag is false, in career order; unlike
    /// numCompletedRegularTracks, this list does not leave out the tutorial.
    /// </summary>
    public List<Division> regularDivisions;
    public List<Division> proDivisions;

    /// <summary>
    /// First division in `divisions` that is not completed, as set by UpdateCurrentDivision; it
    /// stays null until that method runs, and it is also null once every division is complete.
    /// </summary>
    public Division currentDivision;
    /// <summary>
    /// A null currentDivision counts as "everything finished" and returns the last division, which
    /// is also the result before UpdateCurrentDivision has run. If the current division has no
    /// completed track yet, the player last raced in the division before it. Because divisionIndex
    /// is used as a position in `divisions`, it has to match list order. For example, division3
    /// (index 3) with zero completed tracks gives divisions[2], which is division2. The tutorial at
    /// index 0 is clamped by Mathf.Max to divisions[0], so it returns itself.
    /// </summary>
    public Division lastPlayedDivision {
        get {
            if(currentDivision == null) {
                return divisions.Last();
            } else if(currentDivision.CountCompletedTracks() == 0) {
                return divisions[Mathf.Max(0, currentDivision.divisionIndex - 1)];
            }
            return currentDivision;
        }
    }

    /// <summary>
    /// Backing field for the lazy singleton; Wipe resets it to null so the next `instance` read
    /// builds a fresh object.
    /// </summary>
    private static Divisions m_instance;
    /// <summary>
    /// Built on first access. LoadDivisions runs right after construction, so callers never see
    /// empty lists. There is no locking, so the first access is expected on a single thread.
    /// </summary>
    public static Divisions instance {
        get {
            if(m_instance == null) {
                m_instance = new Divisions();
                m_instance.LoadDivisions();
            }
            return m_instance;
        }
    }
    /// <summary>
    /// Reading `instance` is enough to force creation and loading; the assignment only stores the
    /// same object again.
    /// </summary>
    public static void EnsureExistance() {
        if(m_instance == null) {
            m_instance = instance;
        }
    }

    /// <summary>
    /// Picks a division uniformly, since Random.Range with int arguments excludes the upper bound,
    /// so any of the divisions can come up, including the tutorial and the pro ones. The track
    /// within that division is chosen by the division's own randomTrack.
    /// </summary>
    public TrackDescriptor randomTrack {
        get {
            Division randomDivision = divisions[UnityEngine.Random.Range(0, divisions.Count)];
            return randomDivision.randomTrack;
        }
    }

    /// <summary>
    /// Asks the main menu list which career item is current and reads the track from it. A
    /// DivisionItem gives its division's current track with the pro flag taken from that division.
    /// A BossItem gives the boss's track and its isProBoss flag. A null item or any other item type
    /// falls through, so isProMode is set to true and null is returned; callers must check for null
    /// before using the track.
    /// </summary>
    public TrackDescriptor GetCurrentCareerTrack(out bool isProMode) {
        MainMenuItem item = MonoSingleton<MainMenuItemList>.instance.GetCurrentCareerItem();
        if(item != null) {
            if (item is DivisionItem) {
                Division division = ((DivisionItem)item).division;
                isProMode = division.isProDivision;
                return division.currentTrack;
            } else if(item is BossItem) {
                BossItem boss = ((BossItem)item);
                isProMode = boss.isProBoss;
                return boss.trackDesc;
            }
        }
        // An out parameter must be assigned on every path, so this fallback sets it even when
        // there is no track.
        isProMode = true;
        return null;
    }

    /// <summary>
    /// Rebuilds the lists from the static Division fields. Because those fields are static, a
    /// second call, for example after Wipe, reuses the same Division objects and calls Initialize
    /// on them again.
    /// </summary>
    public void LoadDivisions() {
        // The order here defines career order, the global track numbering in GetTrack, and the
        // positions that lastPlayedDivision looks up by divisionIndex; the indices passed to the
        // constructors below run 0 to 12 in this same order.
        divisions = new List<Division> {
            tutorial,
            division1,
            division2,
            division3,
            division4,
            division5,
            division6,
            proDivision1,
            proDivision2,
            proDivision3,
            proDivision4,
            proDivision5,
            proDivision6
        };
        // Each division is initialized before anything reads its tracks or completion state,
        // including the FindAll filters below if the flag depends on that.
        foreach(Division division in divisions) {
            division.Initialize();
        }
        // The split is by the isProDivision flag alone; only the pro field initializers below set
        // it to true.
        regularDivisions = new List<Division>(divisions.FindAll(d => d.isProDivision == false));
        proDivisions = new List<Division>(divisions.FindAll(d => d.isProDivision == true));
    }
    /// <summary>
    /// Scans in career order and keeps the first unfinished division, so progress is strictly
    /// linear: a finished later division is never chosen while an earlier one is open. If every
    /// division is completed, currentDivision ends up null.
    /// </summary>
    public void UpdateCurrentDivision() {
        currentDivision = null;
        for(int i = 0; i<divisions.Count; i++) {
            if(divisions[i].isCompleted == false) {
                currentDivision = divisions[i];
                break;
            }
        }
    }
    /// <summary>
    /// Sums the track counts of every division, tutorial and pro divisions included, so it matches
    /// the numbering range GetTrack accepts.
    /// </summary>
    public int numTracks {
        get {
            int numTracks = 0;
            for (int i = 0; i < divisions.Count; i++) {
                numTracks += divisions[i].tracks.Count;
            }
            return numTracks;
        }
    }
    /// <summary>
    /// Count of all loaded divisions, tutorial and pro included.
    /// </summary>
    public int numDivisions { get { return divisions.Count; } }
    /// <summary>
    /// Maps a zero-based global track number to a track by walking divisions in career order and
    /// subtracting each division's track count until the number falls inside one. For example, if
    /// the tutorial and division1 each hold five tracks, as their RaceInfo arrays list, then number
    /// 7 skips the tutorial (7 becomes 2) and returns division1's track at index 2. A number equal
    /// to or above numTracks returns null. The number is expected to be non-negative.
    /// </summary>
    public TrackDescriptor GetTrack(int trackNumber) {
        for(int i = 0; i<divisions.Count; i++) {
            Division d = divisions[i];
            if(trackNumber < d.tracks.Count) {
                return d.tracks[trackNumber];
            } else {
                trackNumber -= d.tracks.Count;
            }
        }
        return null;
    }
    /// <summary>
    /// Completed tracks across every division, tutorial and pro included; each division does its
    /// own counting through CountCompletedTracks.
    /// </summary>
    public int numCompletedTracks {
        get {
            int count = 0;
            for(int i = 0; i<divisions.Count; i++) {
                int trackCount = divisions[i].CountCompletedTracks();
                count += trackCount;
            }
            return count;
        }
    }
    /// <summary>
    /// Counts regular-division progress only: pro divisions are filtered out by flag and the
    /// tutorial by reference.
    /// </summary>
    public int numCompletedRegularTracks {
        get {
            int count = 0;
            // This local shadows the regularDivisions field and, unlike that field, leaves out the
            // tutorial.
            var regularDivisions = divisions.Where(d => d.isProDivision == false && d != tutorial);
            foreach (Division d in regularDivisions) {
                count += d.CountCompletedTracks();
            }
            return count;
        }
    }
    /// <summary>
    /// Counts only divisions flagged as pro; the tutorial and regular divisions are not included.
    /// </summary>
    public int numCompletedProTracks {
        get {
            int count = 0;
            var proDivisions = divisions.Where(d => d.isProDivision == true);
            foreach(Division d in proDivisions) {
                count += d.CountCompletedTracks();
            }
            return count;
        }
    }
    /// <summary>
    /// Only clears the singleton reference. The static Division objects, and any state they hold,
    /// survive until the next `instance` access reloads and reinitializes them.
    /// </summary>
    public void Wipe() {
        m_instance = null;
    }
    #region division data
    /// <summary>
    /// Each Division takes a name key, its index in career order, an environment, and its race
    /// list. Static field initializers run once per type load, so these objects are shared by every
    /// Divisions instance. In each CreateTrack call the arguments are file name, lap count,
    /// opponent, per-track environment (null here, so the division's environment applies) and track
    /// version; the tutorial's first two tracks pass version 2.
    /// </summary>
    public static Division tutorial = new Division("MENU_DIVISION_TUTORIAL_NAME", 0, "redwoodforest", new Division.RaceInfo[]
        {
            CreateTrack("tutorial_1", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 1, string.Empty), null, 2),
            CreateTrack("tutorial_2", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 1, string.Empty), null, 2),
            CreateTrack("tutorial_3", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 1, string.Empty), null, 1),
            CreateTrack("tutorial_4", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 1, string.Empty), null, 1),
            CreateTrack("tutorial_5", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 1, string.Empty), null, 1),
        });

    /// <summary>
    /// Regular opponents are built by CareerOpponentProfile.RandomCareerOpponent from a bike id and
    /// a number. Across the regular divisions that number rises from 1 to 12, with two values per
    /// division from division1 onward.
    /// </summary>
    public static Division division1 = new Division("MENU_DIVISION_FOREST_NAME", 1, "redwoodforest", new Division.RaceInfo[]
        {
            CreateTrack("div1_1", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 1, string.Empty), null, 1),
            CreateTrack("div1_2", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 2, string.Empty), null, 1),
            CreateTrack("div1_3", 2, CareerOpponentProfile.RandomCareerOpponent("bike1", 2, string.Empty), null, 1),
            CreateTrack("div1_4", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 2, string.Empty), null, 1),
            CreateTrack("div1_5", 1, CareerOpponentProfile.RandomCareerOpponent("bike1", 2, string.Empty), null, 1)
        });

    /// <summary>
    /// div2_4 and div2_10 pass track version 3 in their last argument while the rest of this
    /// division uses 1; the matching pro tracks in proDivision2 pass the same version.
    /// </summary>
    public static Division division2 = new Division("MENU_DIVISION_JUNKYARD_NAME", 2, "junkyard", new Division.RaceInfo[]
        {
            CreateTrack("div2_1", 1, CareerOpponentProfile.RandomCareerOpponent("bike2", 3, string.Empty), null, 1),
            CreateTrack("div2_2", 3, CareerOpponentProfile.RandomCareerOpponent("bike2", 3, string.Empty), null, 1),
            CreateTrack("div2_3", 1, CareerOpponentProfile.RandomCareerOpponent("bike2", 3, string.Empty), null, 1),
            CreateTrack("div2_4", 2, CareerOpponentProfile.RandomCareerOpponent("bike2", 3, string.Empty), null, 3),
            CreateTrack("div2_5", 2, CareerOpponentProfile.RandomCareerOpponent("bike2", 3, string.Empty), null, 1),
            CreateTrack("div2_6", 1, CareerOpponentProfile.RandomCareerOpponent("bike2", 3, string.Empty), null, 1),
            CreateTrack("div2_7", 1, CareerOpponentProfile.RandomCareerOpponent("bike2", 4, string.Empty), null, 1),
            CreateTrack("div2_8", 2, CareerOpponentProfile.RandomCareerOpponent("bike2", 4, string.Empty), null, 1),
            CreateTrack("div2_9", 2, CareerOpponentProfile.RandomCareerOpponent("bike2", 4, string.Empty), null, 1),
            CreateTrack("div2_10", 1, CareerOpponentProfile.RandomCareerOpponent("bike2", 4, string.Empty), null, 3),
            CreateTrack("div2_11", 1, CareerOpponentProfile.RandomCareerOpponent("bike2", 4, string.Empty), null, 1),
            CreateTrack("div2_12", 3, CareerOpponentProfile.RandomCareerOpponent("bike2", 4, string.Empty), null, 1)
        });

    public static Division division3 = new Division("MENU_DIVISION_STADIUM_NAME", 3, "stadium", new Division.RaceInfo[]
        {
            CreateTrack("div3_1", 1, CareerOpponentProfile.RandomCareerOpponent("bike3", 5, string.Empty), null, 1),
            CreateTrack("div3_2", 2, CareerOpponentProfile.RandomCareerOpponent("bike3", 5, string.Empty), null, 1),
            CreateTrack("div3_3", 1, CareerOpponentProfile.RandomCareerOpponent("bike3", 5, string.Empty), null, 1),
            CreateTrack("div3_4", 2, CareerOpponentProfile.RandomCareerOpponent("bike3", 5, string.Empty), null, 1),
            CreateTrack("div3_5", 2, CareerOpponentProfile.RandomCareerOpponent("bike3", 5, string.Empty), null, 1),
            CreateTrack("div3_6", 3, CareerOpponentProfile.RandomCareerOpponent("bike3", 5, string.Empty), null, 1),
            CreateTrack("div3_7", 2, CareerOpponentProfile.RandomCareerOpponent("bike3", 6, string.Empty), null, 1),
            CreateTrack("div3_8", 1, CareerOpponentProfile.RandomCareerOpponent("bike3", 6, string.Empty), null, 1),
            CreateTrack("div3_9", 2, CareerOpponentProfile.RandomCareerOpponent("bike3", 6, string.Empty), null, 1),
            CreateTrack("div3_10", 1, CareerOpponentProfile.RandomCareerOpponent("bike3", 6, string.Empty), null, 1),
            CreateTrack("div3_11", 1, CareerOpponentProfile.RandomCareerOpponent("bike3", 6, string.Empty), null, 1),
            CreateTrack("div3_12", 1, CareerOpponentProfile.RandomCareerOpponent("bike3", 6, string.Empty), null, 1)
        });

    public static Division division4 = new Division("MENU_DIVISION_DESERT_NAME", 4, "desert", new Division.RaceInfo[]
        {
            CreateTrack("div4_1", 2, CareerOpponentProfile.RandomCareerOpponent("bike4", 7, string.Empty), null, 1),
            CreateTrack("div4_2", 1, CareerOpponentProfile.RandomCareerOpponent("bike4", 7, string.Empty), null, 1),
            CreateTrack("div4_3", 2, CareerOpponentProfile.RandomCareerOpponent("bike4", 7, string.Empty), null, 1),
            CreateTrack("div4_4", 2, CareerOpponentProfile.RandomCareerOpponent("bike4", 7, string.Empty), null, 1),
            CreateTrack("div4_5", 3, CareerOpponentProfile.RandomCareerOpponent("bike4", 7, string.Empty), null, 1),
            CreateTrack("div4_6", 2, CareerOpponentProfile.RandomCareerOpponent("bike4", 7, string.Empty), null, 1),
            CreateTrack("div4_7", 1, CareerOpponentProfile.RandomCareerOpponent("bike4", 8, string.Empty), null, 1),
            CreateTrack("div4_8", 1, CareerOpponentProfile.RandomCareerOpponent("bike4", 8, string.Empty), null, 1),
            CreateTrack("div4_9", 1, CareerOpponentProfile.RandomCareerOpponent("bike4", 8, string.Empty), null, 1),
            CreateTrack("div4_10", 2, CareerOpponentProfile.RandomCareerOpponent("bike4", 8, string.Empty), null, 1),
            CreateTrack("div4_11", 1, CareerOpponentProfile.RandomCareerOpponent("bike4", 8, string.Empty), null, 1),
            CreateTrack("div4_12", 2, CareerOpponentProfile.RandomCareerOpponent("bike4", 8, string.Empty), null, 1)
        });

    public static Division division5 = new Division("MENU_DIVISION_FAVELA_NAME", 5, "favela", new Division.RaceInfo[]
        {
            CreateTrack("div5_1", 1, CareerOpponentProfile.RandomCareerOpponent("bike5", 9, string.Empty), null, 1),
            CreateTrack("div5_2", 2, CareerOpponentProfile.RandomCareerOpponent("bike5", 9, string.Empty), null, 1),
            CreateTrack("div5_3", 1, CareerOpponentProfile.RandomCareerOpponent("bike5", 9, string.Empty), null, 1),
            CreateTrack("div5_4", 3, CareerOpponentProfile.RandomCareerOpponent("bike5", 9, string.Empty), null, 1),
            CreateTrack("div5_5", 2, CareerOpponentProfile.RandomCareerOpponent("bike5", 9, string.Empty), null, 1),
            CreateTrack("div5_6", 1, CareerOpponentProfile.RandomCareerOpponent("bike5", 9, string.Empty), null, 1),
            CreateTrack("div5_7", 1, CareerOpponentProfile.RandomCareerOpponent("bike5", 10, string.Empty), null, 1),
            CreateTrack("div5_8", 2, CareerOpponentProfile.RandomCareerOpponent("bike5", 10, string.Empty), null, 1),
            CreateTrack("div5_9", 2, CareerOpponentProfile.RandomCareerOpponent("bike5", 10, string.Empty), null, 1),
            CreateTrack("div5_10", 2, CareerOpponentProfile.RandomCareerOpponent("bike5", 10, string.Empty), null, 1),
            CreateTrack("div5_11", 5, CareerOpponentProfile.RandomCareerOpponent("bike5", 10, string.Empty), null, 1),
            CreateTrack("div5_12", 2, CareerOpponentProfile.RandomCareerOpponent("bike5", 10, string.Empty), null, 1)
        });

    /// <summary>
    /// The division-level environment is null, so each track names its own environment in the
    /// fourth argument, cycling through the environments of the earlier divisions.
    /// </summary>
    public static Division division6 = new Division("MENU_DIVISION_MIXED_NAME", 6, null, new Division.RaceInfo[]
       {
            CreateTrack("div6_1", 1, CareerOpponentProfile.RandomCareerOpponent("bike6", 11, string.Empty), "redwoodforest", 1),
            CreateTrack("div6_2", 1, CareerOpponentProfile.RandomCareerOpponent("bike6", 11, string.Empty), "junkyard", 1),
            CreateTrack("div6_3", 3, CareerOpponentProfile.RandomCareerOpponent("bike6", 11, string.Empty), "stadium", 1),
            CreateTrack("div6_4", 1, CareerOpponentProfile.RandomCareerOpponent("bike6", 11, string.Empty), "desert", 1),
            CreateTrack("div6_5", 3, CareerOpponentProfile.RandomCareerOpponent("bike6", 11, string.Empty), "favela", 1),
            CreateTrack("div6_6", 2, CareerOpponentProfile.RandomCareerOpponent("bike6", 11, string.Empty), "redwoodforest", 1),
            CreateTrack("div6_7", 2, CareerOpponentProfile.RandomCareerOpponent("bike6", 12, string.Empty), "junkyard", 1),
            CreateTrack("div6_8", 1, CareerOpponentProfile.RandomCareerOpponent("bike6", 12, string.Empty), "stadium", 1),
            CreateTrack("div6_9", 2, CareerOpponentProfile.RandomCareerOpponent("bike6", 12, string.Empty), "desert", 1),
            CreateTrack("div6_10", 1, CareerOpponentProfile.RandomCareerOpponent("bike6", 12, string.Empty), "favela", 1),
            CreateTrack("div6_11", 2, CareerOpponentProfile.RandomCareerOpponent("bike6", 12, string.Empty), "stadium", 1),
            CreateTrack("div6_12", 1, CareerOpponentProfile.RandomCareerOpponent("bike6", 12, string.Empty), "favela", 1)
       });

    /// <summary>
    /// Pro divisions reuse the regular track file names with a different opponent. CreateProTrack's
    /// last two arguments are the pro number, which goes into the opponent's replay file name, and
    /// the track version. The object initializer sets isProDivision, which is what puts these
    /// divisions into proDivisions and numCompletedProTracks.
    /// </summary>
    public static Division proDivision1 = new Division("MENU_DIVISION_FOREST_PRO_NAME", 7, "redwoodforest", new Division.RaceInfo[]
        {
            CreateProTrack("div1_1", 1, CareerOpponentProfile.RandomCareerOpponent("bike7", 13, string.Empty), null, 1, 1),
            CreateProTrack("div1_2", 1, CareerOpponentProfile.RandomCareerOpponent("bike7", 13, string.Empty), null, 1, 1),
            CreateProTrack("div1_3", 2, CareerOpponentProfile.RandomCareerOpponent("bike7", 13, string.Empty), null, 1, 1),
            CreateProTrack("div1_4", 1, CareerOpponentProfile.RandomCareerOpponent("bike7", 13, string.Empty), null, 1, 1),
            CreateProTrack("div1_5", 1, CareerOpponentProfile.RandomCareerOpponent("bike7", 13, string.Empty), null, 1, 1)
        })
    { isProDivision = true };

    /// <summary>
    /// Matches division2's layout, including version 3 for div2_4 and div2_10. Opponent numbers
    /// here continue the pro range, which runs from 13 to 19 across the pro divisions.
    /// </summary>
    public static Division proDivision2 = new Division("MENU_DIVISION_JUNKYARD_PRO_NAME", 8, "junkyard", new Division.RaceInfo[]
        {
            CreateProTrack("div2_1", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 13, string.Empty), null, 1, 1),
            CreateProTrack("div2_2", 3, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 1),
            CreateProTrack("div2_3", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 1),
            CreateProTrack("div2_4", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 3),
            CreateProTrack("div2_5", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 1),
            CreateProTrack("div2_6", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 1),
            CreateProTrack("div2_7", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 1),
            CreateProTrack("div2_8", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 1),
            CreateProTrack("div2_9", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 14, string.Empty), null, 1, 1),
            CreateProTrack("div2_10", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 15, string.Empty), null, 1, 3),
            CreateProTrack("div2_11", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 15, string.Empty), null, 1, 1),
            CreateProTrack("div2_12", 3, CareerOpponentProfile.RandomCareerOpponent("pro_bike6", 15, string.Empty), null, 1, 1)
        })
    { isProDivision = true };

    public static Division proDivision3 = new Division("MENU_DIVISION_STADIUM_PRO_NAME", 9, "stadium", new Division.RaceInfo[]
        {
            CreateProTrack("div3_1", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 15, string.Empty), null, 1, 1),
            CreateProTrack("div3_2", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 15, string.Empty), null, 1, 1),
            CreateProTrack("div3_3", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 15, string.Empty), null, 1, 1),
            CreateProTrack("div3_4", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 15, string.Empty), null, 1, 1),
            CreateProTrack("div3_5", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 15, string.Empty), null, 1, 1),
            CreateProTrack("div3_6", 3, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 15, string.Empty), null, 1, 1),
            CreateProTrack("div3_7", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 15, string.Empty), null, 1, 1),
            CreateProTrack("div3_8", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 16, string.Empty), null, 1, 1),
            CreateProTrack("div3_9", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 16, string.Empty), null, 1, 1),
            CreateProTrack("div3_10", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 16, string.Empty), null, 1, 1),
            CreateProTrack("div3_11", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 16, string.Empty), null, 1, 1),
            CreateProTrack("div3_12", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike5", 16, string.Empty), null, 1, 1),
        })
    { isProDivision = true };

    public static Division proDivision4 = new Division("MENU_DIVISION_DESERT_PRO_NAME", 10, "desert", new Division.RaceInfo[]
        {
            CreateProTrack("div4_1", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 16, string.Empty), null, 1, 1),
            CreateProTrack("div4_2", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 16, string.Empty), null, 1, 1),
            CreateProTrack("div4_3", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 16, string.Empty), null, 1, 1),
            CreateProTrack("div4_4", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 16, string.Empty), null, 1, 1),
            CreateProTrack("div4_5", 3, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 16, string.Empty), null, 1, 1),
            CreateProTrack("div4_6", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 16, string.Empty), null, 1, 1),
            CreateProTrack("div4_7", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 17, string.Empty), null, 1, 1),
            CreateProTrack("div4_8", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 17, string.Empty), null, 1, 1),
            CreateProTrack("div4_9", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 17, string.Empty), null, 1, 1),
            CreateProTrack("div4_10", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 17, string.Empty), null, 1, 1),
            CreateProTrack("div4_11", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 17, string.Empty), null, 1, 1),
            CreateProTrack("div4_12", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike4", 17, string.Empty), null, 1, 1)
        })
    { isProDivision = true };

    public static Division proDivision5 = new Division("MENU_DIVISION_FAVELA_PRO_NAME", 11, "favela", new Division.RaceInfo[]
        {
            CreateProTrack("div5_1", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 17, string.Empty), null, 1, 1),
            CreateProTrack("div5_2", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 17, string.Empty), null, 1, 1),
            CreateProTrack("div5_3", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 17, string.Empty), null, 1, 1),
            CreateProTrack("div5_4", 3, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 17, string.Empty), null, 1, 1),
            CreateProTrack("div5_5", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1),
            CreateProTrack("div5_6", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1),
            CreateProTrack("div5_7", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1),
            CreateProTrack("div5_8", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1),
            CreateProTrack("div5_9", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1),
            CreateProTrack("div5_10", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1),
            CreateProTrack("div5_11", 5, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1),
            CreateProTrack("div5_12", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike3", 18, string.Empty), null, 1, 1)
        })
    { isProDivision = true };

    /// <summary>
    /// As with division6, the environment is set per track rather than for the whole division.
    /// </summary>
    public static Division proDivision6 = new Division("MENU_DIVISION_MIXED_PRO_NAME", 12, null, new Division.RaceInfo[]
       {
            CreateProTrack("div6_1", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 18, string.Empty), "redwoodforest", 1, 1),
            CreateProTrack("div6_2", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 18, string.Empty), "junkyard", 1, 1),
            CreateProTrack("div6_3", 3, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "stadium", 1, 1),
            CreateProTrack("div6_4", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "desert", 1, 1),
            CreateProTrack("div6_5", 3, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "favela", 1, 1),
            CreateProTrack("div6_6", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "redwoodforest", 1, 1),
            CreateProTrack("div6_7", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "junkyard", 1, 1),
            CreateProTrack("div6_8", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "stadium", 1, 1),
            CreateProTrack("div6_9", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "desert", 1, 1),
            CreateProTrack("div6_10", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "favela", 1, 1),
            CreateProTrack("div6_11", 2, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "stadium", 1, 1),
            CreateProTrack("div6_12", 1, CareerOpponentProfile.RandomCareerOpponent("pro_bike2", 19, string.Empty), "favela", 1, 1)
       })
    { isProDivision = true };

    /// <summary>
    /// Builds the opponent directly from bike, rider, skin ids and a level, then wraps it with a
    /// TrackDescriptor. The title key is the upper-cased file name plus "_TITLE", so "div2_4" gives
    /// "DIV2_4_TITLE". trackVersion is passed to the constructor and also assigned to `version`. On
    /// regular tracks the opponent is also stored on the descriptor as regularCareerOpponent.
    /// </summary>
    private static Division.RaceInfo CreateTrack(string trackFilename, int laps, string bikeId, string bikeSkinId, string riderId, string riderSkinId, long level, string environment = null, byte trackVersion = 1) {
        CareerOpponent opponent = new CareerOpponent(bikeId, bikeSkinId, riderId, riderSkinId, level);
        return new Division.RaceInfo(new TrackDescriptor(trackFilename, laps, trackFilename.ToUpper() + "_TITLE", environment, trackVersion, 0) { regularCareerOpponent = opponent, version = trackVersion }, opponent);
    }

    /// <summary>
    /// Pro counterpart of the overload above: the opponent gets a fixed name key and a replay file
    /// name made of the track file name, "_pro" and proNumber, so "div3_5" with proNumber 1 gives
    /// "div3_5_pro1". Unlike the regular version, it does not set regularCareerOpponent on the
    /// descriptor; the opponent is passed only to RaceInfo.
    /// </summary>
    private static Division.RaceInfo CreateProTrack(string trackFilename, int laps, string bikeId, string bikeSkinId, string riderId, string riderSkinId, long level, string environment = null, int proNumber = 1, byte trackVersion = 1) {
        CareerOpponent opponent = new CareerOpponent("GENERAL_STEVE_OPPONENT_NAME", bikeId, bikeSkinId, riderId, riderSkinId, trackFilename + "_pro" + proNumber, level);
        return new Division.RaceInfo(new TrackDescriptor(trackFilename, laps, trackFilename.ToUpper() + "_TITLE", environment, trackVersion, 0) { version = trackVersion }, opponent);
    }
    /// <summary>
    /// Variant used by the division tables: it takes an already built opponent, and both the
    /// descriptor's regularCareerOpponent and the RaceInfo refer to that same object.
    /// </summary>
    private static Division.RaceInfo CreateTrack(string trackFilename, int laps, CareerOpponent opponent, string environment = null, byte trackVersion = 1) {
        return new Division.RaceInfo(new TrackDescriptor(trackFilename, laps, trackFilename.ToUpper()+"_TITLE", environment, trackVersion, 0) { regularCareerOpponent = opponent, version = trackVersion }, opponent);
    }

    /// <summary>
    /// Writes the replay file name onto the opponent it receives, so the opponent passed in is
    /// changed; each table entry passes its own RandomCareerOpponent result. The descriptor does
    /// not get regularCareerOpponent, which separates pro entries from regular ones built for the
    /// same file name.
    /// </summary>
    private static Division.RaceInfo CreateProTrack(string trackFilename, int laps, CareerOpponent opponent, string environment = null, int proNumber = 1, byte trackVersion = 1) {
        opponent.replayFilename = trackFilename + "_pro" + proNumber;
        return new Division.RaceInfo(new TrackDescriptor(trackFilename, laps, trackFilename.ToUpper()+"_TITLE", environment, trackVersion, 0) { version = trackVersion}, opponent);
    }
    #endregion
}
