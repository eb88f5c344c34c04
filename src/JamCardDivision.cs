/*
 * Shows the player's jam division, clamped to 1–10, with a forecast of whether their board rank
 * moves them up, keeps them, or moves them down. Lower numbers are higher divisions: division 1
 * can only drop to 2, and division 10 can only rise to 9. UpdateCard picks one of three states:
 * not played, unknown rank, or a ranked bar. Divisions 1 and 10 use a two-segment bar with one
 * threshold line, and the others a three-segment bar with two lines. An arrow is placed along the
 * bar from the normalized rank and tinted from red to green, and Start puts the threshold lines
 * where the arrow meets a division boundary.
 */
using Drasania.Net;
using UnityEngine;

/// <summary>
/// A jam menu card for jam division, prefix H.
/// </summary>
public class JamCardDivision : JamCardBase
{
    [SerializeField]
    private TurboLabel divisionLabel;

    [SerializeField]
    private TurboLabel forecastLabel;

    [SerializeField]
    private TurboLabel instructionLabel;

    [SerializeField]
    private GameObject bar3;

    [SerializeField]
    private UISprite bar3Background;

    [SerializeField]
    private UISprite bar3Arrow;

    /// <summary>
    /// Three labels, filled as [division + 1, division, division - 1].
    /// </summary>
    [SerializeField]
    private TurboLabel[] bar3Numbers;

    [SerializeField]
    private GameObject[] bar3Crowns;

    [SerializeField]
    private TurboLabel bar3LowPercent;

    [SerializeField]
    private TurboLabel bar3HighPercent;

    [SerializeField]
    private Transform bar3LowLine;

    [SerializeField]
    private Transform bar3HighLine;

    [SerializeField]
    private GameObject bar2;

    [SerializeField]
    private UISprite bar2Background;

    [SerializeField]
    private UISprite bar2Arrow;

    /// <summary>
    /// [0] holds the larger division number and [1] the smaller, e.g. 2 and 1 for division 1.
    /// </summary>
    [SerializeField]
    private TurboLabel[] bar2Numbers;

    [SerializeField]
    private GameObject[] bar2Crowns;

    [SerializeField]
    private TurboLabel bar2Percent;

    [SerializeField]
    private Transform bar2Line;

    /// <summary>
    /// The arrow is arrowColorRed at normalized bar position 0 and arrowColorGreen at 1, blended in
    /// between.
    /// </summary>
    [SerializeField]
    private Color arrowColorRed;

    [SerializeField]
    private Color arrowColorGreen;

    /// <summary>
    /// Lines sit at 1/3 and 2/3 of the three-segment bar and at 1/2 of the two-segment bar. With
    /// the arrow mapping in SetRank, these are the ranks where the forecast changes: for division
    /// 5, the 1/3 line is rank 0.5 and the 2/3 line is rank 0.4.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        Vector3 p0 = bar3LowLine.localPosition;
        Vector3 p1 = bar3HighLine.localPosition;
        Vector3 p2 = bar2Line.localPosition;

        p0.x = GetBarPosition(bar3Background, 1f / 3f);
        p1.x = GetBarPosition(bar3Background, 2f / 3f);
        p2.x = GetBarPosition(bar2Background, 1f / 2f);

        bar3LowLine.localPosition = p0;
        bar3HighLine.localPosition = p1;
        bar2Line.localPosition = p2;
    }

    #region Public Functions
    public void UpdateCard(BoardId boardId, bool hasPlayed)
    {
        JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
        JamDivision jamDivision = jamManager.jamDivision;
        int division = jamDivision.division;
        division = Mathf.Clamp(division, 1, 10);
        divisionLabel.text = division.ToString();

        // For an unplayed card, SetRank(division, 1, empty) still lays out the bar with the arrow
        // clamped to the 0 end in full red. SetNotPlayed then overwrites both labels.
        if(!hasPlayed)
        {
            SetRank(division, 1f, string.Empty);
            SetNotPlayed(division);
            return;
        }

        CachedBoardRanks cachedRanks = jamManager.GetCachedBoardRanks(boardId.id);
        BoardRankList ranklist = cachedRanks.Get();

        // The rank is treated as unknown when the cached list is missing, or when the division was
        // computed for an earlier round than the current jam round.
        if(ranklist == null || jamDivision.roundNumber < jamManager.jamRound.roundNumber)
        {
            SetUnknownRank(division);
            return;
        }

        BoardRank userRank = ranklist.GetRankByBoardId(boardId.id);
        // A null normalized rank also shows the unknown state. Otherwise the rank is a fraction
        // where smaller is better, as the comparisons in SetRank show.
        float? normalizedRank = userRank.CalcNormalizedRank();

        if (normalizedRank == null)
        {
            SetUnknownRank(division);
            return;
        }

        float rank = normalizedRank.Value;
        string rankPercent = userRank.GetPercentString(string.Empty);
        SetRank(division, rank, rankPercent);
    }
    #endregion

    #region Private Functions
    private void SetNotPlayed(int division)
    {
        forecastLabel.gameObject.SetActive(true);
        forecastLabel.text = Language.GetTranslatedText("MENU_JAM_NOT_PLAYED_ALL", division.ToString());

        // Division 10 has no division below it, so its text names division 9 with the
        // bottom-specific key. Every other division names division + 1.
        if (division == 10)
        {
            instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_NOT_PLAYED_BOTTOM", (division - 1).ToString());
        }
        else
        {
            instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_NOT_PLAYED", (division + 1).ToString());
        }
    }

    /// <summary>
    /// Hides the forecast, the instruction and both bars, leaving the division label as the only
    /// text.
    /// </summary>
    private void SetUnknownRank(int division)
    {
        forecastLabel.gameObject.SetActive(false);
        instructionLabel.gameObject.SetActive(false);
        bar2.SetActive(false);
        bar3.SetActive(false);
    }

    /// <summary>
    /// Both bars are hidden first, so exactly one is visible afterwards. The layout is chosen by
    /// division: the edge divisions get two segments, the rest get three.
    /// </summary>
    private void SetRank(int division, float rank, string rankPercent)
    {
        forecastLabel.gameObject.SetActive(true);
        instructionLabel.gameObject.SetActive(true);
        bar2.SetActive(false);
        bar3.SetActive(false);

        // Show 2 bar division UI and texts
        if (division == 1 || division == 10)
        {
            bar2.SetActive(true);

            int divisionTop;
            int divisionBottom;

            if (division == 1)
            {
                divisionTop = division + 1;
                divisionBottom = division;
            }
            else
            {
                divisionTop = division;
                divisionBottom = division - 1;
            }

            bar2Numbers[0].text = divisionTop.ToString();
            bar2Numbers[1].text = divisionBottom.ToString();

            // The percent label shows divisionBottom × 10: "10%" for division 1 and "90%" for
            // division 10.
            int thresholdInteger = (divisionBottom * 100) / 10;
            bar2Percent.text = thresholdInteger + "%";

            // The arrow runs from threshold at the 0 end to maxRank at the 1 end. Division 1 maps
            // rank 0.2 to 0 and 0.0 to 1, so the midline is rank 0.1 (minRank). Division 10 maps
            // 1.0 to 0 and 0.8 to 1, so its midline is 0.9.
            float threshold = divisionTop / 10f;
            float minRank = divisionBottom / 10f;
            float maxRank = (divisionBottom - 1) / 10f;

            SetArrowPosition(bar2Background, bar2Arrow, rank, threshold, maxRank);

            // With no percent string, only the instruction is set, to the not-ranked text, and the
            // forecast label keeps its earlier text.
            if (string.IsNullOrEmpty(rankPercent))
            {
                instructionLabel.text = Language.GetTranslatedText("MENU_JAM_NOT_RANKED");
            }
            else if (division == 1)
            {
                // Division 1 stays when the rank is at most 0.1, including exactly 0.1, and drops
                // to 2 above it.
                if (rank <= minRank)
                {
                    // Still on top division
                    forecastLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_FORECAST_STAY", division.ToString());
                    instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_TOP", rankPercent, division.ToString());
                }
                else
                {
                    // You play poorly and go down to lower division (2)
                    forecastLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_FORECAST_DOWN", (division + 1).ToString());
                    instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_DOWN", rankPercent, (division + 1).ToString());
                }
            }
            else
            {
                // Division 10 rises to 9 only when the rank is strictly below 0.9; exactly 0.9
                // stays.
                if (rank < minRank)
                {
                    // You play well and go up to upper division (9)
                    forecastLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_FORECAST_UP", (division - 1).ToString());
                    instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_UP", rankPercent, (division - 1).ToString());
                }
                else
                {
                    // Still on bottom division
                    forecastLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_FORECAST_STAY", division.ToString());
                    instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_STAY", rankPercent, division.ToString());
                }
            }
        }
        // Show 3 bar division UI and texts
        else
        {
            bar3.SetActive(true);

            bar3Numbers[0].text = (division + 1).ToString();
            bar3Numbers[1].text = division.ToString();
            bar3Numbers[2].text = (division - 1).ToString();

            // For division 5, the labels read "50%" and "40%", and the thresholds are 0.6, 0.5,
            // 0.4 and 0.3.
            int threshold1Integer = (division * 100) / 10;
            int threshold2Integer = ((division - 1) * 100) / 10;
            bar3LowPercent.text = threshold1Integer + "%";
            bar3HighPercent.text = threshold2Integer + "%";

            float threshold1 = (division + 1) / 10f;
            float threshold2 = division / 10f;
            float minRank = (division - 1) / 10f;
            float maxRank = (division - 2) / 10f;

            // Example: rank 0.45 at division 5 gives InverseLerp(0.6, 0.3, 0.45) = 0.5. That puts
            // the arrow between the two lines, half-way between red and green, and since 0.4 <
            // 0.45 ≤ 0.5 it gives the stay forecast.
            SetArrowPosition(bar3Background, bar3Arrow, rank, threshold1, maxRank);

            // Bands for division d: a rank at or below (d - 1)/10 rises, one at or below d/10
            // stays, and anything higher drops.
            if (rank <= minRank)
            {
                // Go up to higher division
                forecastLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_FORECAST_UP", (division - 1).ToString());
                instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_UP", rankPercent, (division - 1).ToString());
            }
            else if (rank <= threshold2)
            {
                // Stay on current division
                forecastLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_FORECAST_STAY", division.ToString());
                instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_STAY", rankPercent, division.ToString());
            }
            else
            {
                // Go down to lower division
                forecastLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_FORECAST_DOWN", (division + 1).ToString());
                instructionLabel.text = Language.GetTranslatedText("MENU_JAM_DIVISION_INSTRUCTION_DOWN", rankPercent, (division + 1).ToString());
            }
        }
    }

    private void SetArrowPosition(UISprite bar, UISprite arrow, float rank, float minRank, float maxRank)
    {
        // The worse rank is passed as the start of the range, so better ranks move the arrow
        // toward the 1 end. Clamp01 pins ranks outside the range to the bar ends; for example,
        // rank 1 sits at 0.
        float normalizedPosition = Mathf.Clamp01(Mathf.InverseLerp(minRank, maxRank, rank));

        Vector3 arrowPosition = arrow.transform.localPosition;
        arrowPosition.x = GetBarPosition(bar, normalizedPosition);
        arrow.transform.localPosition = arrowPosition;

        // Lerp arrow color between red and green
        arrow.color = Color.Lerp(arrowColorRed, arrowColorGreen, normalizedPosition);
    }

    /// <summary>
    /// Find the absolute position of the bar at a given point.
    /// </summary>
    private static float GetBarPosition(UISprite bar, float progress)
    {
        // The bar is treated as centered on its local x, with width × scale as its drawn width and
        // 10 units kept clear at each end. A bar at x 0 with width 200 and scale 1 maps progress 0
        // to -90, 1 to 90 and 1/3 to -30.
        Vector3 position = bar.transform.localPosition;

        float width = bar.width * bar.transform.localScale.x;
        float padding = 10f;
        float min = position.x - width / 2f + padding;
        float max = position.x + width / 2f - padding;
        float value = Mathf.Lerp(min, max, progress);

        return value;
    }
    #endregion

    // Functions from JamCardBase
    public override void ClearStats()
    {
        // Clamps the division the same way UpdateCard does, then shows the unknown-rank state.
        JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
        int division = jamManager.jamDivision.division;
        division = Mathf.Clamp(division, 1, 10);

        SetUnknownRank(division);
    }
}
