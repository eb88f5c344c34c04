using System;
using Random = System.Random;

public static class Premium {
    /// <summary>
    /// 604800 seconds, one week; a "no thanks" on a premium card hides that card for this long.
    /// </summary>
    const float nagSeconds = 1f * 7f * 24f * 60f * 60f;

    public const string subscriptionId = "premium";

    public const float cashAndXpBonus = .5f;


    /// <summary>
    /// When set, this replaces the server time for the bonus track day, the next unlock date and
    /// the current week.
    /// </summary>
    public static DateTime? testLocalTimeNow = null; // Server-local

    public static DayOfWeek bonusTrackDay {
        get {
            return m_bonusTrackDay;
        }
    }

    public static DateTime firstBonusTrackDay {
        get {
            // Server-local
            return m_firstBonusTrackDay;
        }
        // Setting this also changes the weekday bonus tracks fall on, so the two values always
        // agree.
        set {
            m_firstBonusTrackDay = value;
            m_bonusTrackDay = m_firstBonusTrackDay.DayOfWeek;
        }
    }
    static DateTime m_firstBonusTrackDay = new DateTime (2017, 11, 27, 0, 0, 0, DateTimeKind.Local);
    /// <summary>
    /// Static initializers run in text order, so this reads m_firstBonusTrackDay after it has been
    /// assigned above.
    /// </summary>
    static DayOfWeek m_bonusTrackDay = m_firstBonusTrackDay.DayOfWeek;

    /// <summary>
    /// The debug switch comes first so that premium can be forced on without a subscription in the
    /// wallet.
    /// </summary>
    public static bool hasPremium { get {
            if (DebugSettings.instance.activatePremium) {
                return true;
            }
            return Wallet.instance.IsSubscribed (subscriptionId);
        }
    }
    public static string localizedPremiumTimeRemaining { get { TimeSpan remainingSubscriptionTime = Wallet.instance.GetRemainingSubscriptionTime (subscriptionId); return TimeUtil.GetLocalizedWeeksDaysHours (remainingSubscriptionTime); } }

    // Main menu
    public static bool shouldShowMainMenuCard { get {
            if (hasPremium) return false;
            DateTime now = DateTime.UtcNow;
            DateTime nagTime = PrivateProfile.instance.premiumNoThanksMain;
            // The card shows again once the last "no thanks" (UTC) is older than nagSeconds.
            return !TimeUtil.IsUpToDate (now, nagTime, nagSeconds);
        } }
    public static bool shouldShowJamCard { get {
            if (hasPremium) return false;
            DateTime now = DateTime.UtcNow;
            DateTime nagTime = PrivateProfile.instance.premiumNoThanksJam;
            return !TimeUtil.IsUpToDate (now, nagTime, nagSeconds);
        } }
    public static bool shouldShowMiniShopCard { get { return !hasPremium; } }

    public static void ClickNoThanksMain () {
        PrivateProfile prof = PrivateProfile.instance;
        prof.premiumNoThanksMain = DateTime.UtcNow;
        prof.Save(false);
    }
    public static void ClickNoThanksJam () {
        PrivateProfile prof = PrivateProfile.instance;
        prof.premiumNoThanksJam = DateTime.UtcNow;
        prof.Save(false);
    }






    // Note: the server returns a time without time zone (it returns local server time, yikes)
    //  As soon as you recieve this time, you should convert it into local machine time (turn it into a Kind=Local DateTime)
    public static DateTime localTimeNow { get { return testLocalTimeNow.HasValue ? testLocalTimeNow.Value : TimeUtil.serverLocalTimeIfAvailable; } }
    public static bool isBonusTrackDay { get {
            DateTime now = localTimeNow;
            // Before the first bonus track day, no day counts, even one on the matching weekday.
            if (now < firstBonusTrackDay) {
                return false;
            }
            DayOfWeek dayOfWeek = now.DayOfWeek;
            return dayOfWeek == bonusTrackDay;
        }
    }
    public static DateTime nextBonusTrackUnlockDate {
        get {
            var now = localTimeNow;
            if (now < firstBonusTrackDay) {
                return firstBonusTrackDay;
            }
            // TimeSpan.Days truncates, so a partial day counts as the day it falls in.
            int daysFromFirstBonusTrackDay = (now - firstBonusTrackDay).Days;
            // Rounds up to the next week boundary; with 7-day weeks, 10 days past the start gives
            // 7 + 7 * (10 / 7) = 14, so the first day plus 14 days.
            int numberOfDaysUntileNextWeek = WEEK.DURATION_DAYS + (WEEK.DURATION_DAYS * (daysFromFirstBonusTrackDay / WEEK.DURATION_DAYS));
            return firstBonusTrackDay.AddDays (numberOfDaysUntileNextWeek);
        }
    }

    public static int currentBonusTrackWeek {
        get {
            // Use accuracte time when available. But fall back to local cached time as a last resort.
            var nowToUse = (testLocalTimeNow ?? TimeUtil.serverLocalTimeAccurate);
            // A test time overrides the server time; with neither, the week last saved by
            // PremiumTracksManager is used.
            if (nowToUse.HasValue) { // Not null
                return DateToBonusTrackWeek (nowToUse.Value);
            } else { // Null
                // Default to last seen value.
                return PremiumTracksManager.instance.lastSeenBonusTrackWeek;
            }
        }
    }

    /// <summary>
    /// Note this does not take into account whether or not the week is locked or unlocked. It just maps a date to a week number.
    /// 0 = days before first bonus track
    /// 1 = first bonus track week.
    /// 2 = second bonus track week.
    /// etc.
    /// </summary>
    /// <param name="date">Date.</param>
    public static int DateToBonusTrackWeek (DateTime date) {
        if (date < firstBonusTrackDay) {
            return 0;
        }
        int daysFromFirstBonusTrackDay = (date - firstBonusTrackDay).Days;
        // With 7-day weeks, days 0 to 6 map to week 1 and day 7 to week 2.
        int weekIndex = 1 + (daysFromFirstBonusTrackDay / WEEK.DURATION_DAYS);
        return weekIndex;
    }
}
