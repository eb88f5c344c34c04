/*
 * Animates the top bar's gold, cash and rocket counts and lays out their labels. Each currency
 * keeps a shown amount and a target: the Set and Show methods snap both, while the Update and Add
 * methods move only the target. UpdateCurrencyBar runs once per frame: it fast-forwards large
 * gaps, counts the shown amounts toward the targets and writes the labels. It then moves the cash
 * and rocket groups and the frame width to fit the text.
 */
using UnityEngine;

public class TopBarCurrency : MonoBehaviour
{
    public TurboLabel        cashLabel;
    public TurboLabel        goldLabel;
    public TurboLabel        rocketsLabel;
    public Transform         goldRoot;
    public Transform         cashRoot;
    public Transform         rocketsRoot;
    public GameObject        addCashRoot;
    public GameObject        addGoldRoot;
    public GameObject        addRocketsRoot;
    public UISprite          frameSprite;
    public UIPanel           moneyRewardPanel;
    public TopBarCashAnimation     cashRewardAnimation;
    public TopBarCurrencyAnimation goldRewardAnimation;
    public TopBarCurrencyAnimation rocketRewardAnimation;

    /// <summary>
    /// Amounts currently displayed, trailing the targets below.
    /// </summary>
    private float       goldAmount;
    private float       cashAmount;
    private float       rocketsAmount;

    private float       targetGoldAmount;
    private float       targetCashAmount;
    private float       targetRocketsAmount;

    /// <summary>
    /// Extra spacing between groups, from 0 to 20 depending on the widescreen factor.
    /// </summary>
    private float extraPadding;

    void Start()
    {
        // We add extra padding because we are scaling the bar
        // to fit widescreen devices
        float widescreenFactor = Platform.CalcWidescreenFactor();
        extraPadding = Mathf.Lerp(0, 20, widescreenFactor);
    }

    public void SetWalletCurrency()
    {
        goldAmount = targetGoldAmount = Wallet.instance.GetBalance(Currency.Gold);
        cashAmount = targetCashAmount = Wallet.instance.GetBalance(Currency.Cash);
        SetRockets(VirtualItemList.instance.rockets.amount);
    }

    public void SetRockets(float targetAmount)
    {
        rocketsAmount = targetRocketsAmount = targetAmount;
    }

    public void UpdateBalance(Currency currencyType, float targetAmount)
    {
        // Every currency other than Cash is treated as gold.
        if (currencyType == Currency.Cash)
            targetCashAmount = targetAmount;
        else
            targetGoldAmount = targetAmount;
    }

    public void ShowBalance(Currency currencyType, float targetAmount)
    {
        if (currencyType == Currency.Cash)
            cashAmount = targetCashAmount = targetAmount;
        else
            goldAmount = targetGoldAmount = targetAmount;
    }

    public void UpdateRockets(float targetAmount)
    {
        targetRocketsAmount = targetAmount;
        // The target never exceeds the rockets actually owned.
        targetRocketsAmount = Mathf.Min(VirtualItemList.instance.rockets.amount, targetRocketsAmount);
    }

    public void AddGold(float amount)
    {
        targetGoldAmount += amount;
        // Clamped to the wallet balance: with a balance of 500, a target of 450 and AddGold(100),
        // the target becomes 500.
        targetGoldAmount = Mathf.Min(Wallet.instance.GetBalance(Currency.Gold), targetGoldAmount);
    }

    public void AddCash(float amount)
    {
        targetCashAmount += amount;
        targetCashAmount = Mathf.Min(Wallet.instance.GetBalance(Currency.Cash), targetCashAmount);
    }

    public void AddRockets(float amount)
    {
        // Unlike gold and cash, no clamp is applied.
        targetRocketsAmount += amount;
    }

    public void UpdateCurrencyBar()
    {
        // Counting speed is 800 units per second of unscaled time, so counting continues while the
        // time scale is 0.
        float deltaAmount = Time.unscaledDeltaTime * 800.0f;

        // Check if there is too much of a delta and fast forward them
        FastForwardCount();

        // Quickly count the amount up / down
        cashAmount = Mathf.MoveTowards(cashAmount, targetCashAmount, deltaAmount);
        goldAmount = Mathf.MoveTowards(goldAmount, targetGoldAmount, deltaAmount);
        rocketsAmount = Mathf.MoveTowards(rocketsAmount, targetRocketsAmount, deltaAmount);

        // Display as integer
        string cashString = Mathf.CeilToInt(cashAmount).ToString();
        string goldString = Mathf.CeilToInt(goldAmount).ToString();
        string rocketsString = rocketsAmount > 999 ? "999+" : Mathf.CeilToInt(rocketsAmount).ToString();

        // Labels are written only when their text changes.
        if (cashLabel.text != cashString)
            cashLabel.text = cashString;

        if (goldLabel.text != goldString)
            goldLabel.text = goldString;

        if (rocketsLabel.text != rocketsString)
            rocketsLabel.text = rocketsString;

        // Each character counts as 17 units of width.
        float goldIs     = goldLabel.text.Length * 17;
        float cashIs     = cashLabel.text.Length * 17;
        float rocketsIs  = rocketsLabel.text.Length * 17;

        Vector3 goldPos  = goldRoot.localPosition;
        // Gold stays put; cash sits left of it by the gold text width plus 65 and padding, and
        // rockets sit left of cash by the cash width plus 70 and padding. With gold showing "1234"
        // and no padding, cash sits 133 left of gold.
        Vector3 cashPos  = goldPos - new Vector3(goldIs + 65f + extraPadding, 0);
        Vector3 rocketsPos = cashPos - new Vector3(cashIs + 70f + extraPadding, 0);

        cashRoot.localPosition   = Vector3.MoveTowards(cashRoot.localPosition, cashPos, deltaAmount);
        rocketsRoot.localPosition = Vector3.MoveTowards(rocketsRoot.localPosition, rocketsPos, deltaAmount);

        // Width of the frame
        var totalWidth = 100 + cashIs + goldIs +extraPadding * 2 + rocketsIs + 100;
        // The frame width moves at twice the counting speed toward 200 plus the three text widths
        // plus twice the padding.
        frameSprite.width = Mathf.RoundToInt(Mathf.MoveTowards(frameSprite.width, totalWidth, deltaAmount * 2f));
    }

    void FastForwardCount()
    {
        // Check if there is too much of a delta and fast forward them
        float cashDelta = targetCashAmount - cashAmount;

        // A gap over 1000 jumps to 500 from the target: counting from 0 to 5000 starts at 4500 and
        // then takes about 0.6 seconds at 800 per second.
        if (Mathf.Abs(cashDelta) > 1000)
            cashAmount = targetCashAmount - Mathf.Sign(cashDelta) * 500;

        float goldDelta = targetGoldAmount - goldAmount;

        if (Mathf.Abs(goldDelta) > 1000)
            goldAmount = targetGoldAmount - Mathf.Sign(goldDelta) * 500;

        float rocketDelta = targetRocketsAmount - rocketsAmount;

        if (Mathf.Abs(rocketDelta) > 1000)
            rocketsAmount = targetRocketsAmount - Mathf.Sign(rocketDelta) * 500;
    }
}
