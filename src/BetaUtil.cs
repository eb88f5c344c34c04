/*
 * Holds a beta number and static switches for free money, free XP and automatic rewarded-video
 * success.
 */
using UnityEngine;

public class BetaUtil
{
    public const int betaNumber = 6;

    public static bool freeMoney = false;
    public static bool freeXP = false;
    public static bool automaticRewardedVideoSuccess = false;
    
    private static bool wipeOldVersionProgress = false;
}
