/*
 * Animates the XP reward panel: it pops the panel in, fills the earned XP bar level by level until
 * the target level and XP are reached, then shrinks it toward a target position and reports
 * completion. Animate stores all state and starts the sequence. A delayed DelayFill turns on the
 * per-frame fill in Update, and when the fill ends Update schedules Minimize, which calls
 * onFinish.
 */
using UnityEngine;

public class EndScreenExpReward : MonoBehaviour
{
    public UILabel xpIncreaseLabel;
    public UILabel levelLabel; 

    public UISprite currentXpBar;
    public UISprite earnedXpBar;

    private Vector3 moveTo;

    private int newLevel;
    private int curLevel;
    private float curXP;
    private float newXP;

    private System.Action onFinish;

    private bool isFilling;

    public void Animate(Vector3 moveTo, int curLevel, int newLevel, float curXP, float newXP, int addedXPAmount, System.Action onFinish)
    {
        this.moveTo = moveTo;
        this.curLevel = curLevel;
        this.newLevel = newLevel;
        this.curXP = curXP;
        this.newXP = newXP;
        this.onFinish = onFinish;

        gameObject.SetActive(true);
        
        levelLabel.text = curLevel.ToString();

        // XP increase
        xpIncreaseLabel.text = "+" + Language.GetTranslatedText("MENU_ENDSCREENMENU_REWARDS_XP", addedXPAmount);

        // Update xp bar
        currentXpBar.fillAmount = XPBarValue(curXP);
        earnedXpBar.fillAmount = XPBarValue(curXP);


        // Prepare to enlarge
        transform.localPosition = new Vector3(0, transform.localPosition.y);
        // Starting at zero scale lets the 0.25 s tween grow the panel to full size, and the fill
        // begins 0.5 s after the call.
        transform.localScale = Vector3.zero;

        TweenScale.Begin(gameObject, 0.25f, Vector3.one);

        Invoke("DelayFill", 0.5f);
    }

    private void DelayFill()
    {
        isFilling = true;
    }

    private void Minimize()
    {
        TweenScale.Begin(gameObject, 0.25f, Vector3.one * 0.5f);
        TweenPosition.Begin(gameObject, 0.25f, moveTo);

        if( onFinish != null )
        {
            onFinish();
        }
    }

    /// <summary>
    /// XP is a 0 to 1 fraction of a level mapped onto the 0.175 to 0.825 fill range, so 0.5 gives
    /// 0.5 and 1 gives 0.825.
    /// </summary>
    private float XPBarValue(float xp)
    {
        // The bar is calculated inside the image, since there is static value left on both side
        return Mathf.Lerp(0.175f, 0.825f, xp);
    }

    private void Update()
    {
        if (isFilling)
        {
            // Speed, in level fractions per second, treats level plus fraction as one number and
            // is clamped to 0.2 to 2; e.g. level 3 at 0.5 to level 5 at 0.25 gives 1.75.
            float speed = Mathf.Clamp(Mathf.Abs(newLevel + newXP - (curLevel + curXP)), 0.2f, 2f);

            if (curLevel < newLevel)
            {
                if (curXP < 1f)
                {
                    curXP += Time.deltaTime * speed;
                    earnedXpBar.fillAmount = XPBarValue(curXP);
                }
                else
                {
                    // On passing a full level both bars reset to empty, and any fraction above 1
                    // from the last step is dropped.
                    curXP = 0;
                    if (curLevel < newLevel)
                        curLevel++;

                    levelLabel.text = curLevel.ToString();

                    // Update xp bar
                    currentXpBar.fillAmount = XPBarValue(0);
                    earnedXpBar.fillAmount = XPBarValue(0);
                }
            }
            else
            {
                if (curXP < newXP)
                {
                    curXP += Time.deltaTime * speed;
                }
                else
                {
                    // Snapping to newXP removes the last step's overshoot before the bar is drawn.
                    curXP = newXP;
                    isFilling = false;
                    Invoke("Minimize", 0.5f);
                }

                earnedXpBar.fillAmount = XPBarValue(curXP);
            }
        }
    }
}
