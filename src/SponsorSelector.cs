/*
 * Picks the current sponsor at random from per-context weight tables, and the static constructor
 * makes a first pick for the Default context. Each table is normalized so that its weights sum to
 * 1, and SelectSponsor walks the cumulative sums against a random value. Recording a movie or
 * screenshot mode forces None. As built here, both tables are empty, so every pick ends as None.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public enum Sponsor
{
    None,
    Drasania
}

public class SponsorSelector
{
    public enum Context
    {
        Default,
        Billboards
    }

    public static Sponsor currentSponsor;
    /// <summary>
    /// Filled by the static constructor with one weight table per Context value.
    /// </summary>
    static Dictionary<Context, SponsorWeights> sponsorContexts = new Dictionary<Context, SponsorSelector.SponsorWeights>();

    private class SponsorWeights
    {
        public Dictionary<Sponsor, float> weights;

        public SponsorWeights()
        {
            this.weights = new Dictionary<Sponsor, float>();
        }

        public SponsorWeights(SponsorWeights other)
        {
            // Copies the dictionary, so later changes to one table do not affect the other.
            this.weights = new Dictionary<Sponsor, float>(other.weights);
        }

        public void Normalize()
        {
            float totalWeight = 0f;
            var values = Enum.GetValues(typeof(Sponsor));
            foreach (var sponsorObj in values)
            {
                var sponsor = (Sponsor)sponsorObj;
                if (this.weights.ContainsKey(sponsor))
                {
                    totalWeight += this.weights[sponsor];
                }
            }

            foreach (var sponsorObj in values)
            {
                var sponsor = (Sponsor)sponsorObj;
                if (this.weights.ContainsKey(sponsor))
                {
                    // For example, weights 1 and 3 become 0.25 and 0.75. With no keys, the loop
                    // does nothing.
                    this.weights[sponsor] = this.weights[sponsor] / totalWeight;
                }
            }
        }
    }

    static SponsorSelector()
    {
        var defaultContext = new SponsorWeights();
        var billboardContext = new SponsorWeights(defaultContext);

        defaultContext.Normalize();
        billboardContext.Normalize();

        sponsorContexts[Context.Default] = defaultContext;
        sponsorContexts[Context.Billboards] = billboardContext;

        SelectSponsor(Context.Default);
    }

    public static void SelectSponsor(Context context)
    {
        // Captures for recording or screenshots always show no sponsor.
        if (DebugSettings.instance.recordMovie || DebugSettings.instance.screenshotMode)
        {
            currentSponsor = Sponsor.None;
            return;
        }

        var weights = sponsorContexts[context].weights;

        float selectedValue = UnityEngine.Random.Range(0, 1.0f);
        float totalWeight = 0f;

        foreach (Sponsor sponsor in weights.Keys)
        {
            totalWeight += weights[sponsor];
            // With normalized weights 0.25 and 0.75, a roll of 0.3 passes the first total of 0.25
            // and picks the second sponsor at 1.0.
            if (selectedValue <= totalWeight)
            {
                currentSponsor = sponsor;
                return;
            }
        }

        // Reached when the table is empty or the roll exceeds every cumulative sum.
        currentSponsor = Sponsor.None;
    }
}
