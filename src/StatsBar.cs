using UnityEngine;

/// <summary>
/// Stat bar on a 0 to 40 scale with three layers: equipped fill, owned fill (difference) and a
/// blocked part at the end that cannot be reached yet.
/// </summary>
public class StatsBar : MonoBehaviour
{
    ///Sprite that fills in and shows the current amount player owns of the rider stat
    public UISprite ownedSprite;
    ///Sprite that fills in the difference between what you own and what you can have to help visualize increase in stat
    public UISprite differenceSprite;
    ///Sprite that replaces the stat bar that player cannot have only completing certain criteria allow player to get higher on stat
    public UISprite blockerSprite;
    ///Sprite that adds a white highlight on difference portion when increase in stat happens
    public UISprite shineSprite;
    ///Title of stat bar
    public TurboLabel titleLabel;
    ///Number value of stat bar
    public TurboLabel statLabel;
    //Animator that animates on stat increase
    public Animator barAnimator;
    ///The rotatable line on stat bars
    public Transform line;

    //Amount of fill for ownedSprite as float
    private float m_ownedLevelRatio = 0;
    //Amount of fill for differenceSprite as float
    private float m_differenceRatio = 0;
    //Amount of fill for blockerSprite as float
    private float m_blockedRatio = 0;

    //target fill amount for ownedSprite
    private float ownedTarget;
    //target fill amount for differenceSprite
    private float differenceTarget;
    //target fill amount for blockerSprite
    private float blockerTarget;
    //target rotation for line prefab
    private float lineTarget;

    //start fill amount for ownedSprite
    private float ownedStart;
    //start fill amount for differenceSprite
    private float differenceStart;
    //start fill amount for blockerSprite
    private float blockerStart;
    //start fill amount for line prefab
    private float lineStart;

    //Timer to determine when lerping is over
    private float timer;
    //how long it takes to lerp between sprite values
    public float tweenDuration = 0.25f;
    //determines if the rider attributes have been changed
    private bool changed;

    private void Update()
    {
        if (timer > 0)
        {
            //reduce timer with respect to time
            timer -= Time.fixedDeltaTime;
            //clamp timer to expire at 0
            if (timer < 0)
            {
                timer = 0;
            }

            // t goes from 0 to 1 as timer goes from tweenDuration down to 0; with 0.25 duration
            // and 0.1 left, t is 0.6.
            float t = Mathf.InverseLerp(tweenDuration, 0f, timer);
                                            
            ownedSprite.fillAmount = Mathf.Lerp(ownedStart, ownedTarget, t);
            // The shine always tracks the difference fill while tweening.
            shineSprite.fillAmount = differenceSprite.fillAmount = Mathf.Lerp(differenceStart, differenceTarget, t);
            blockerSprite.fillAmount = Mathf.Lerp(blockerStart, blockerTarget, t);
            //rotate the line prefab to show the progression of the bar
            line.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(lineStart, lineTarget, t));
        }       
    }

    /// <summary>
    /// Animates the bar based on attribute increase and difference.
    /// </summary>
    /// <param name="ownedAlpha">Owned alpha.</param>
    /// <param name="differenceAlpha">Difference alpha.</param>
    /// <param name="blockerAlpha">Blocker alpha.</param>
    public void AnimateBar(float ownedAlpha, float differenceAlpha, float blockerAlpha)
    {
        //only play the animation if the rider attributes have changed
        if (!changed)
        {
            // Without a change, a new call does not restart the tween.
            return;
        }

        //Play animation if animator has loaded
        if (barAnimator.isInitialized)
        {
            barAnimator.SetTrigger("Upgrade");
        }
        //Set the stat start values
        ownedStart = ownedTarget;
        differenceStart = differenceTarget;
        blockerStart = blockerTarget;
        // The line's start angle is derived from the previous difference target rather than read
        // from the transform; a full bar is -360 degrees.
        lineStart = Mathf.Lerp(0, -360, differenceTarget);

        //set timer
        timer = tweenDuration;

        //set stat target values
        ownedTarget = ownedAlpha;
        differenceTarget = differenceAlpha;
        blockerTarget = blockerAlpha;
        // Example: differenceAlpha 0.5 rotates the line to -180 degrees.
        lineTarget = Mathf.Lerp(0, -360, differenceAlpha);

        //highlight the difference portion
        shineSprite.fillAmount = differenceTarget;

        //reset the status of rider equipment attribute change
        changed = false;      
    }


    /// <summary>
    /// Sets the stat.
    /// </summary>
    /// <param name="currentLevel">Current level.</param>
    /// <param name="maxLevel">Max level.</param>
    public void SetStat(int currentLevel, int maxLevel)
    {
        // With no equipped level given, equipped equals owned, so the difference part is empty.
        SetStat(currentLevel, maxLevel, currentLevel);

    }

    public void SetStat(int currentLevel, int maxLevel, int equippedLevel)
    {
        // Levels are capped at 40, the full length of the bar.
        currentLevel = Mathf.Min(currentLevel, 40);
        // maxLevel is never below currentLevel, so blockedRatio never overlaps the owned part.
        // Example: current 10, max 30 gives owned 0.25 and blocked 0.25.
        maxLevel = Mathf.Clamp(maxLevel, currentLevel, 40);
        equippedLevel = Mathf.Min(equippedLevel, 40);

        // Calculate the amount of the stats bar which is blocked
        float blockedRatio = 1f - (maxLevel / 40f);

        // Calculate the amount of the stats bar which is owned
        float ownedLevelRatio = currentLevel / 40f;

        // Calculate the amount of the stats bar which is equipped
        float equippedRatio = Mathf.Min(ownedLevelRatio, equippedLevel / 40f);

        // Update highlight if the stats attributes have changed
        changed |= (m_blockedRatio != blockedRatio) || (m_ownedLevelRatio != equippedRatio) || (m_differenceRatio != ownedLevelRatio);

        // The equipped ratio is stored as the owned value and the owned ratio as the difference
        // value; Animate passes them in that order.
        m_blockedRatio = blockedRatio;
        m_ownedLevelRatio = equippedRatio;
        m_differenceRatio = ownedLevelRatio;

        //set stat label
        statLabel.text = currentLevel.ToString();
    }
    /// <summary>
    /// Starts the tween toward the values from the last SetStat, and only if they changed.
    /// </summary>
    public void Animate()
    {
        AnimateBar(m_ownedLevelRatio, m_differenceRatio, m_blockedRatio);
    }
}
