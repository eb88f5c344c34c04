/*
 * Turns race events, purchases and progress checks into named counters and flags stored through
 * TurboVariables. A race runs as NewLevel (reset per-race state, record race info, count an
 * attempt), then FinishRace; Restarted stands in for NewLevel when the player retries. Stunts
 * added with RegisterStunts go into a static list that AwardStunts summarises. Per-race results go
 * to temp variables, while lifetime counters, streaks, and day and round tracking go to persistent
 * variables. The quickplay streak depends on an unfinished-race flag that AddAttempt sets and
 * FinishRace clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using UnityEngine;
using VirtualItems;

public static class GameAchievements
{
    /// <summary>
    /// Storage keys for the tracked values. The methods below pass the same strings as literals
    /// instead of these constants, so editing a value here changes no stored key.
    /// </summary>
    public const string regularTracksCompleted = "regular_tracks_completed";

    public const string proTracksCompleted = "pro_tracks_completed";

    public const string timeAttackBeatYourself = "time_attack_beat_yourself";

    /// <summary>
    /// The constant name and the stored key differ. FinishRace writes the leaderboard win count
    /// under this key.
    /// </summary>
    public const string leaderboardRacesWon = "win_leaderboard_race";

    public const string riderSkinsPurchased = "rider_skins_purchased";

    public const string bikeSkinsPurchased = "bike_skins_purchased";

    public const string fullyUpgradedBikes = "fully_upgraded_bikes";

    public const string completeEverything = "complete_everything";

    public const string totalBackflips = "total_backflips";

    public const string threeDoubleBackflipsWin = "three_double_backflips";

    public const string frontFlipWin = "front_flip_win";

    public const string tripleBackflipWin = "triple_backflip_win";

    public const string quadrupleBackflipWin = "quadruple_backflip_win";

    public const string fiveBacklipsWin = "five_backflips_win";

    public const string crashWin = "crash_win";

    public const string crashTwiceWin = "crash_twice_win";

    public const string endGateCollisionWin = "end_gate_collision_win";

    public const string fiveSecondAirtimeWin = "five_second_airtime";

    public const string consecutiveQuickplayWinsNoRestart = "consecutive_quickplay_wins_no_restart";

    public const string getSocial = "get_social";

    public const string unlockBackflips = "hasUnlockedBackflips";

    public const string sharedReplays = "shared_replays";

    public const string incentivizedAdsWatched = "incentivized_ads_watched";

    public const string reachedLevel40 = "reach_level_40";

    public const string jamRacesWon = "jam_races_won";

    public const string jamAttempts = "jam_total_attempts";

    public const string jamAttemptsInCurrentRound = "jam_attempts_in_current_round";

    public const string jamMostAttemptsOnOneTrack = "jam_attempts_on_one_track";

    public const string jamHasReachedDivision5 = "jam_has_reached_division_5";

    public const string jamHasReachedDivision1 = "jam_has_reached_division_1";

    public const string jamFinishedTop10OnOneTrack = "jam_finished_top_10_on_one_track";

    public const string jamHasRacedFriend = "jam_has_raced_friend";

    public const string jamNumBeatenFriends = "jam_num_beaten_friends";

    public const string jamHasBeatenOneFriendInJam25Times = "jam_has_beaten_one_friend_in_jam_25_times";

    public const string jamConsecutiveRoundWins = "jam_consecutive_round_wins";

    public const string jamFinishedTop10PercentWithLessThan100Attempts = "jam_finished_top_10_percent_with_less_than_100_attempts";

    /// <summary>
    /// Private keys used for bookkeeping between calls. jamNumTimesBeatenFriend is a prefix that
    /// FinishRace completes with the opponent's user id.
    /// </summary>
    private const string jamLastPlayedRound = "jam_last_played_round";

    private const string jamLastPlayedRoundTrackIds = "jam_last_round_track_ids";

    private const string jamNumTimesBeatenFriend = "jam_num_times_beaten_";

    private const string jamBeatenFriends = "jam_beaten_friends";

    private const string jamLastWonRound = "jam_last_won_round";

    private const string unfinishedQuickplayRace = "unfinished_quickplay_race";

    /// <summary>
    /// Stunts of the current race: cleared by BeginNewRace, appended by RegisterStunts and
    /// summarised by AwardStunts. The capacity of 32 only presizes the list; more entries still
    /// fit.
    /// </summary>
    private static List<Stunt> stunts = new List<Stunt>(32);

    /// <summary>
    /// Backflips in the current race, kept as a temp variable that RegisterStunts raises. It reads
    /// 0 when no temp value is present.
    /// </summary>
    public static int numBackflips
    {
        get
        {
            TurboVariables turboVariables = TurboVariables.instance;
            return turboVariables.GetTempVariable("backflips", 0);
        }
    }

    /// <summary>
    /// Order matters: the temp variables and stunt list are reset before RecordRaceInfo writes this
    /// race's info, and the attempt is counted last.
    /// </summary>
    public static void NewLevel()
    {
        BeginNewRace();
        RecordRaceInfo();
        AddAttempt();
    }

    /// <summary>
    /// Each playing_* flag is forced false while a replay is being watched. playing_social looks
    /// only at the first opponent, and the Any() check keeps First() from throwing when there are
    /// no opponents.
    /// </summary>
    private static void RecordRaceInfo()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        GameSystem gameSystem = GameSystem.instance;
        bool isWatchingReplay = gameSystem.isWatchingReplay;
        turboVariables.SetTempVariable("track_name", GameSystem.instance.currentTrackDescriptor.nameKey);
        turboVariables.SetTempVariable("game_mode", GameSystem.instance.gameMode.ToString().ToUpper());
        turboVariables.SetTempVariable("playing_country", !isWatchingReplay && gameSystem.settings.isPlayingNationOrRegion);
        turboVariables.SetTempVariable("playing_social", !isWatchingReplay && gameSystem.opponents.Any() && gameSystem.opponents.First().profile.isFriend);
        turboVariables.SetTempVariable("playing_jam", !isWatchingReplay && (gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam));
    }

    /// <summary>
    /// Starts per-race state over by calling WipeTempVariables and emptying the stunt list.
    /// Persistent counters are left alone.
    /// </summary>
    private static void BeginNewRace()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        turboVariables.WipeTempVariables();
        stunts.Clear();
    }

    /// <summary>
    /// Copies the count from Divisions instead of incrementing, so repeated calls store the same
    /// value.
    /// </summary>
    public static void UpdateCompletedRegularTracks()
    {
        int numCompletedRegularTracks = Divisions.instance.numCompletedRegularTracks;
        TurboVariables.instance.SetPersistentVariable("regular_tracks_completed", numCompletedRegularTracks);
    }

    public static void UpdateCompletedProTracks()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        int numCompletedProTracks = Divisions.instance.numCompletedProTracks;
        TurboVariables.instance.SetPersistentVariable("pro_tracks_completed", numCompletedProTracks);
    }

    /// <summary>
    /// The key to set comes from the division's own data, so each division flags its own
    /// completion.
    /// </summary>
    public static void CareerDivisionFinished(DivisionItem divisionItem)
    {
        Division division = divisionItem.division;
        TurboVariables.instance.SetPersistentVariable(division.requirementVariable, true);
    }

    public static void BossTrackFinished(BossItem bossItem)
    {
        TurboVariables.instance.SetPersistentVariable(bossItem.completedVariable, true);
    }

    public static void FinishRace(bool won, float playerTime)
    {
        GameSystem gameSystem = GameSystem.instance;
        TurboVariables turboVariables = TurboVariables.instance;
        // A win counts only when there was at least one opponent. With zero opponents, won becomes
        // false for everything below, including the temp won flag.
        won &= gameSystem.opponents.Length > 0;
        turboVariables.SetTempVariable("rocketsUsed", LogicSystem.instance.rocketsUsed);
        turboVariables.SetTempVariable("finish_time", playerTime);
        turboVariables.SetTempVariable("won", won);

        // Leaderboard wins are counted in Jam, GumblerJam and ReplayAttack modes.
        if (won && (gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam || gameSystem.gameMode == GameSystem.GameMode.ReplayAttack))
        {
            int leaderboardWins = turboVariables.GetPersistentVariable("win_leaderboard_race", 0);
            turboVariables.SetPersistentVariable("win_leaderboard_race", leaderboardWins+1);
        }

        if (won && gameSystem.gameMode == GameSystem.GameMode.ReplayAttack && gameSystem.settings.isPlayingAgainstMyself)
            turboVariables.SetPersistentVariable("time_attack_beat_yourself", true);

        if (gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam)
        {
            // Local day of the year (1 to 365 or 366), taken from server time when available. Both
            // the daily win count and the consecutive-day streak compare against it.
            int dayYear = TimeUtil.serverTimeIfAvailable.ToLocalTime().DayOfYear;

            if (won)
            {
                int lastWinDay = turboVariables.GetPersistentVariable("last_jam_win_day", 0);
                int winsToday = turboVariables.GetPersistentVariable("jam_race_wins_today", 0);
                // The daily win count restarts unless the last win day is today, one day ahead of
                // today, or day 1 while today is day 365 or later. last_jam_win_day is rewritten
                // only on a restart, so it marks the first win of the current count. Example: last
                // win day 40, today 42 → count restarts at 1 and 42 is stored.
                if (lastWinDay != dayYear && lastWinDay != dayYear + 1 && (dayYear < 365 || lastWinDay != 1))
                {
                    winsToday = 0;
                    turboVariables.SetPersistentVariable("last_jam_win_day", dayYear);
                }
                turboVariables.SetPersistentVariable("jam_race_wins_today", winsToday + 1);
                int roundNumber = (int)TurboNet.instance.jamManager.jamRound.roundNumber;
                // Defaulting to int.MinValue means a first win matches lastWonRound + 1 only if
                // the round number is int.MinValue + 1, so the streak normally starts at 1.
                int lastWonRound = turboVariables.GetPersistentVariable("jam_last_won_round", int.MinValue);
                int consecutiveRoundWins = turboVariables.GetPersistentVariable("jam_consecutive_round_wins", 0);
                // A second win in the same round leaves the streak alone. Example: last won round
                // 7, a win in round 8 → streak +1; a win in round 10 → streak back to 1.
                if (roundNumber != lastWonRound)
                {
                    if (roundNumber == lastWonRound + 1)
                    {
                        consecutiveRoundWins++;
                    }
                    else
                    {
                        consecutiveRoundWins = 1;
                    }
                    turboVariables.SetPersistentVariable("jam_consecutive_round_wins", consecutiveRoundWins);
                    turboVariables.SetPersistentVariable("jam_last_won_round", roundNumber);
                }
                int jamWins = turboVariables.GetPersistentVariable("jam_races_won", 0);
                turboVariables.SetPersistentVariable("jam_races_won", jamWins + 1);
            }

            int lastRaceDay = turboVariables.GetPersistentVariable("last_jam_race_day", 0);
            int consecutiveDays = turboVariables.GetPersistentVariable("jam_races_consecutive_days", 0);
            // Consecutive-day streak for jam races, won or not. Yesterday, or a wrap from day 365
            // or later to day 1, extends it. A stored day one ahead of today (including day 1 seen
            // from day 365 or later) is out of order, so nothing is stored. Any other gap restarts
            // at 1. Example: stored 100, today 101 → streak +1 and 101 stored.
            if (lastRaceDay != dayYear)
            {
                bool isOutOfOrder = false;
                if (lastRaceDay == dayYear - 1 || (lastRaceDay >= 365 && dayYear == 1))
                {
                    consecutiveDays++;
                }
                else if (lastRaceDay == dayYear + 1 || (dayYear >= 365 && lastRaceDay == 1))
                {
                    isOutOfOrder = true;
                }
                else
                {
                    consecutiveDays = 1;
                }
                if (!isOutOfOrder)
                {
                    turboVariables.SetPersistentVariable("last_jam_race_day", dayYear);
                    turboVariables.SetPersistentVariable("jam_races_consecutive_days", consecutiveDays);
                }
            }

            // Friend tracking applies only when there is an opponent and the player follows that
            // user id.
            if (gameSystem.opponent != null)
            {
                string userId = gameSystem.opponent.profile.userId;
                bool isFollowing = TurboNet.instance.followings.GetUser(userId) != null;
                if (isFollowing)
                {
                    turboVariables.SetPersistentVariable("jam_has_raced_friend", true);
                    if (won)
                    {
                        // Per-friend win count under the prefix plus user id. Reaching 25 for any
                        // one friend sets the flag, which nothing here clears.
                        string beatenKey = "jam_num_times_beaten_" + userId;
                        int timesBeaten = turboVariables.GetPersistentVariable(beatenKey, 0);
                        timesBeaten++;
                        turboVariables.SetPersistentVariable(beatenKey, timesBeaten);
                        if (timesBeaten >= 25)
                        {
                            turboVariables.SetPersistentVariable("jam_has_beaten_one_friend_in_jam_25_times", true);
                        }
                        // The beaten-friends list is maintained only while the
                        // jam_beat_five_friends achievement is still locked.
                        bool isUnlocked = AchievementSystem.instance.allAchievements["jam_beat_five_friends"].isUnlocked;
                        if (!isUnlocked)
                        {
                            // Stored as comma-separated user ids. Appending with a leading comma
                            // gives values like ",a" when starting empty, and RemoveEmptyEntries
                            // drops the empty piece on split. Example: stored ",a", beating b →
                            // list [a, b], 2 stored as the count, ",a,b" stored as the list.
                            string beatenFriends = turboVariables.GetPersistentVariable("jam_beaten_friends", string.Empty);
                            List<string> list = new List<string>();
                            if (!string.IsNullOrEmpty(beatenFriends))
                            {
                                list.AddRange(beatenFriends.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                            }
                            if (!list.Contains(userId))
                            {
                                list.Add(userId);
                                int value = list.Count;
                                turboVariables.SetPersistentVariable("jam_num_beaten_friends", value);
                                turboVariables.SetPersistentVariable("jam_beaten_friends", beatenFriends + "," + userId);
                            }
                        }
                    }
                }
            }
        }
        // A crash into the end gate is taken out of the crash count, so it does not also earn
        // crash_win. Example: 2 crashes, one on the end gate → 1 counted → crash_win only.
        // CheckFinishLineCrashAndWin sets its own end-gate flag here as a side effect.
        if (won)
        {
            int numCrashes = LogicSystem.instance.numCrashes;
            bool crashedOnEndGate = CheckFinishLineCrashAndWin();
            if (crashedOnEndGate)
            {
                numCrashes--;
            }
            bool crashedOnce = numCrashes > 0;
            bool crashedTwice = numCrashes >= 2;
            if (crashedOnce)
            {
                turboVariables.SetTempVariable("crash_win", true);
            }
            if (crashedTwice)
            {
                turboVariables.SetTempVariable("crash_twice_win", true);
            }
        }

        // The quickplay streak grows only on a win with no restarts in this race; a loss or a
        // restarted win resets it to 0. Clearing unfinished_quickplay_race marks that this race
        // reached the end, so the next AddAttempt keeps the streak.
        if (gameSystem.gameMode == GameSystem.GameMode.Quickplay)
        {
            bool hasRestarted = gameSystem.restartsThisRace > 0;
            if (won && !hasRestarted)
            {
                int consecutiveWins = turboVariables.GetPersistentVariable("consecutive_quickplay_wins_no_restart", 0);
                turboVariables.SetPersistentVariable("consecutive_quickplay_wins_no_restart", ++consecutiveWins);
            }
            else
            {
                turboVariables.SetPersistentVariable("consecutive_quickplay_wins_no_restart", 0);
            }
            turboVariables.SetPersistentVariable("unfinished_quickplay_race", false);
        }
    }

    /// <summary>
    /// Sets the end-gate flag when the player won against at least one opponent and crashed on the
    /// end gate. It returns the crash state whether or not the player won, so FinishRace can adjust
    /// its crash count.
    /// </summary>
    public static bool CheckFinishLineCrashAndWin()
    {
        GameSystem gameSystem = GameSystem.instance;
        bool hasWon = gameSystem.didPlayerWin && gameSystem.opponents.Length > 0;
        bool crashedOnEndGate = gameSystem.playerBike.crashedOnEndGate;
        if (hasWon && crashedOnEndGate)
        {
            TurboVariables.instance.SetTempVariable("end_gate_collision_win", true);
        }
        return crashedOnEndGate;
    }

    /// <summary>
    /// Only a win awards stunt flags. The local numBackflips sums this race's stunts and hides the
    /// property of the same name. Any stunt with 2 or more backflips counts as a double, so triples
    /// count too. Example: stunts of 2, 3 and 1 backflips → 2 doubles and a total of 6 → the triple
    /// and five-backflip flags are set, but not three-doubles.
    /// </summary>
    public static void AwardStunts(bool won)
    {
        TurboVariables turboVariables = TurboVariables.instance;
        if (won)
        {
            int numBackflips = 0;
            stunts.ForEach(delegate(Stunt stunt)
            {
                numBackflips += stunt.backflips;
            });
            int doubleBackflips = stunts.Count((Stunt s) => s.backflips >= 2);
            bool hasFrontflip = stunts.Exists((Stunt stunt) => stunt.frontflips > 0);
            bool hasTripleBackflip = stunts.Exists((Stunt stunt) => stunt.backflips >= 3);
            bool hasQuadrupleBackflip = stunts.Exists((Stunt stunt) => stunt.backflips >= 4);
            bool hasFiveBackflips = numBackflips >= 5;
            bool hasLongAirtime = LogicSystem.instance.maxAirtime >= 5f;
            if (doubleBackflips >= 3)
            {
                turboVariables.SetTempVariable("three_double_backflips", true);
            }
            if (hasTripleBackflip)
            {
                turboVariables.SetTempVariable("triple_backflip_win", true);
            }
            if (hasQuadrupleBackflip)
            {
                turboVariables.SetTempVariable("quadruple_backflip_win", true);
            }
            if (hasFiveBackflips)
            {
                turboVariables.SetTempVariable("five_backflips_win", true);
            }
            if (hasFrontflip)
            {
                turboVariables.SetTempVariable("front_flip_win", true);
            }
            if (hasLongAirtime)
            {
                turboVariables.SetTempVariable("five_second_airtime", true);
            }
        }
    }

    /// <summary>
    /// Resets per-race state like NewLevel does, but counts an attempt only if the run being left
    /// crossed the finish line or reached 5 on the race clock. It also resets the quickplay streak
    /// and clears the bike's end-gate crash flag, so that flag does not carry into the next run.
    /// </summary>
    public static void Restarted()
    {
        BeginNewRace();
        RecordRaceInfo();
        if (LogicSystem.instance.hasCrossedFinishLine || LogicSystem.instance.raceClock >= 5f)
        {
            AddAttempt();
        }
        if (GameSystem.instance.gameMode == GameSystem.GameMode.Quickplay)
        {
            TurboVariables.instance.SetPersistentVariable("consecutive_quickplay_wins_no_restart", 0);
        }
        if (GameSystem.instance.playerBike != null)
        {
            GameSystem.instance.playerBike.crashedOnEndGate = false;
        }
        AchievementSystem achievementSystem = AchievementSystem.instance;
        // Saves through AchievementSystem, whereas the other methods here call
        // TurboVariables.SaveIfDirty.
        achievementSystem.SaveIfDirty();
    }

    /// <summary>
    /// Each attempt in leaderboard, Jam or GumblerJam play adds to social_attempts. Jam attempts
    /// are also counted in total, per round and per track, and the method ends with SaveIfDirty.
    /// </summary>
    private static void AddAttempt()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        GameSystem gameSystem = GameSystem.instance;
        if (gameSystem.settings.isPlayingOnLeaderboard || gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam)
        {
            int socialAttempts = turboVariables.GetPersistentVariable("social_attempts", 0);
            turboVariables.SetPersistentVariable("social_attempts", socialAttempts + 1);
        }
        if (gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam)
        {
            int totalAttempts = turboVariables.GetPersistentVariable("jam_total_attempts", 0);
            turboVariables.SetPersistentVariable("jam_total_attempts", totalAttempts + 1);
            int roundAttempts = turboVariables.GetPersistentVariable("jam_attempts_in_current_round", 0);
            int lastPlayedRound = turboVariables.GetPersistentVariable("jam_last_played_round", 0);
            int roundNumber = (int)TurboNet.instance.jamManager.jamRound.roundNumber;
            // lastPlayedRound defaults to 0, so the first jam attempt counts as a new round unless
            // the round number is 0.
            bool isNewRound = lastPlayedRound != roundNumber;
            if (isNewRound)
            {
                roundAttempts = 0;
                turboVariables.SetPersistentVariable("jam_last_played_round", roundNumber);
            }
            turboVariables.SetPersistentVariable("jam_attempts_in_current_round", roundAttempts + 1);
            int mostAttemptsOnOneTrack = turboVariables.GetPersistentVariable("jam_attempts_on_one_track", 0);
            // On a new round, the per-track counters of the previous round's tracks are removed,
            // this round's board ids are stored for the next rollover, and the most-attempts
            // figure starts over. Example: stored ids "x,y" → keys x_attempts and y_attempts are
            // removed.
            if (isNewRound)
            {
                string lastTrackIds = turboVariables.GetPersistentVariable("jam_last_round_track_ids", (string)null);
                if (!string.IsNullOrEmpty(lastTrackIds))
                {
                    string[] trackIds = lastTrackIds.Split(',');
                    foreach (string key in trackIds)
                    {
                        turboVariables.RemovePersistentVariable(key + "_attempts");
                    }
                }
                Drasania.Net.JamRound.Level[] levels = TurboNet.instance.jamManager.jamRound.levels;
                string[] levelIds = new string[levels.Length];

                for (int j = 0; j < levels.Length; j++)
                    levelIds[j] = levels[j].boardId.id;
                
                string value = string.Join(",", levelIds);
                turboVariables.SetPersistentVariable("jam_last_round_track_ids", value);
                mostAttemptsOnOneTrack = 0;
            }
            // The per-track key is the board id plus _attempts, and the stored maximum only rises
            // within a round. Example: this track reaches 3 while the max is 5 → 5 stays; reaching
            // 6 stores 6.
            string attemptsKey = gameSystem.currentTrackDescriptor.jamLevel.boardId.id + "_attempts";
            int trackAttempts = turboVariables.GetPersistentVariable(attemptsKey, 0) + 1;
            turboVariables.SetPersistentVariable(attemptsKey, trackAttempts);
            turboVariables.SetPersistentVariable("jam_attempts_on_one_track", Mathf.Max(mostAttemptsOnOneTrack, trackAttempts));
        }
        // If the flag is still set from an earlier quickplay attempt, that race never reached
        // FinishRace, so the streak resets before the flag is set for this race.
        if (gameSystem.gameMode == GameSystem.GameMode.Quickplay)
        {
            bool hasUnfinishedRace = turboVariables.GetPersistentVariable("unfinished_quickplay_race", false);
            if (hasUnfinishedRace)
            {
                turboVariables.SetPersistentVariable("consecutive_quickplay_wins_no_restart", 0);
            }
            turboVariables.SetPersistentVariable("unfinished_quickplay_race", true);
        }
        turboVariables.SaveIfDirty();
    }

    public static void LoginTurboNet()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        turboVariables.SetPersistentVariable("get_social", true);
        turboVariables.SaveIfDirty();
    }

    /// <summary>
    /// Adds the stunt to the per-race list, to the lifetime backflip total, and to the per-race
    /// temp count read through numBackflips.
    /// </summary>
    public static void RegisterStunts(int backflips, int frontflips)
    {
        stunts.Add(new Stunt(backflips, frontflips));
        TurboVariables turboVariables = TurboVariables.instance;
        int total = turboVariables.GetPersistentVariable("total_backflips", 0);
        turboVariables.SetPersistentVariable("total_backflips", total + backflips);
        turboVariables.SetTempVariable("backflips", numBackflips + backflips);
    }

    public static void ShareReplay()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        int shared = turboVariables.GetPersistentVariable("shared_replays", 0);
        turboVariables.SetPersistentVariable("shared_replays", shared + 1);
        turboVariables.SaveIfDirty();
    }

    public static void IncentivizedAdWatched()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        int watched = turboVariables.GetPersistentVariable("incentivized_ads_watched", 0);
        turboVariables.SetPersistentVariable("incentivized_ads_watched", watched + 1);
        turboVariables.SaveIfDirty();
    }

    /// <summary>
    /// A missing rank defaults to long.MaxValue, so it never counts as top 10; any one track at
    /// rank 10 or better sets the flag. Lower division numbers pass the checks: division 3 sets
    /// only the division 5 flag, and division 1 sets both.
    /// </summary>
    public static void CheckEndOfJamRoundStats(BoardRank[] levelBoardRanks, int percentile, int userAttempts, JamDivision jamDivision)
    {
        TurboVariables turboVariables = TurboVariables.instance;
        BoardRank[] array = levelBoardRanks;
        foreach (BoardRank boardRank in array)
        {
            long rank = boardRank.rank.GetValueOrDefault(long.MaxValue);
            if (rank <= 10)
            {
                turboVariables.SetPersistentVariable("jam_finished_top_10_on_one_track", true);
            }
        }
        if (userAttempts < 100 && percentile <= 10)
        {
            turboVariables.SetPersistentVariable("jam_finished_top_10_percent_with_less_than_100_attempts", true);
        }
        if (jamDivision.division <= 5)
        {
            turboVariables.SetPersistentVariable("jam_has_reached_division_5", true);
        }
        if (jamDivision.division == 1)
        {
            turboVariables.SetPersistentVariable("jam_has_reached_division_1", true);
        }
        turboVariables.SaveIfDirty();
    }

    /// <summary>
    /// Counts owned customizables across owned riders, minus one per rider, and overwrites the
    /// stored value. Example: owned riders with 3 and 1 owned customizables → 2 + 0 = 2.
    /// </summary>
    public static void UpdatePurchasedRiderSkins()
    {
        int purchased = 0;

        VirtualRiderItem[] ownedRiders = (from item in VirtualItemList.instance.riders
                                          where item.isOwned
                                          select item).ToArray();
        
        foreach (VirtualRiderItem virtualRiderItem in ownedRiders)
        {
            purchased += virtualRiderItem.customizables.Count(p => p.isOwned) - 1;
        }
        TurboVariables.instance.SetPersistentVariable("rider_skins_purchased", purchased);
    }

    /// <summary>
    /// Uses the same counting as rider skins, applied to owned bikes.
    /// </summary>
    public static void UpdatePurchasedBikeSkins()
    {
        int purchased = 0;

        VirtualBikeItem[] ownedBikes = (from bikeItem in VirtualItemList.instance.bikes
                                        where bikeItem.isOwned
                                        select bikeItem).ToArray();

        foreach (VirtualBikeItem virtualBikeItem in ownedBikes)
        {
            purchased += virtualBikeItem.customizables.Count(p => p.isOwned) - 1;
        }
        TurboVariables.instance.SetPersistentVariable("bike_skins_purchased", purchased);
    }

    /// <summary>
    /// Counts every bike that is fully upgraded; ownership is not checked here.
    /// </summary>
    public static void UpdateBikeUpgrades()
    {
        int value = VirtualItemList.instance.bikes.Count(bikeItem => bikeItem.isFullyUpgraded);
        TurboVariables.instance.SetPersistentVariable("fully_upgraded_bikes", value);
    }

    /// <summary>
    /// Sets complete_everything once no MissionItem is left in the main menu list and there is no
    /// current division or boss. Nothing here sets it back to false.
    /// </summary>
    public static void UpdateMenuItemProgress()
    {
        bool noMissionsLeft = MainMenuItemList.instance.items.OfType<MissionItem>().Count() == 0;
        bool noDivisionLeft = Divisions.instance.currentDivision == null;
        bool noBossLeft = GameProgress.instance.currentBoss == null;
        if (noDivisionLeft && noBossLeft && noMissionsLeft)
        {
            TurboVariables.instance.SetPersistentVariable("complete_everything", true);
        }
    }

    /// <summary>
    /// Checks hasInstance first, so it does nothing when no TurboVariables instance exists.
    /// Otherwise it clears the flag and saves with Save(false).
    /// </summary>
    public static void AttemptToResetUnfinishedQuickplayRace()
    {
        if (TurboVariables.hasInstance)
        {
            TurboVariables.instance.SetPersistentVariable("unfinished_quickplay_race", false);
            TurboVariables.instance.Save(false);
        }
    }

    public static void ReachLevel40()
    {
        TurboVariables turboVariables = TurboVariables.instance;
        turboVariables.SetPersistentVariable("reach_level_40", true);
        turboVariables.SaveIfDirty();
    }

    /// <summary>
    /// The flip counts of one stunt, each stored in a byte.
    /// </summary>
    private struct Stunt
    {
        public byte backflips;

        public byte frontflips;

        public Stunt(int backflips, int frontflips)
        {
            this.backflips = (byte)backflips;
            this.frontflips = (byte)frontflips;
        }
    }
}
