/*
 * Measures progress toward a list of requirements. Each requirement adds its current value, capped
 * at its required value, and that sum is divided by the summed required values; the result is 1
 * once every requirement reports fulfilled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public abstract class Dependable
{
    public readonly List<Requirement> requirements = new List<Requirement>();

    protected Dependable() {}

    public bool areRequirementsFulfilled
    {
        get
        {
            // An empty list yields true, so normalizedProgress returns 1 and never divides zero by
            // zero.
            return requirements.All(r => r.isFulfilled);
        }
    }

    public double totalRequirements
    {
        get
        {
            double unfilled = 0;
            foreach (Requirement r in requirements)
            {
                double unfilled_d = TurboVariables.GetValueAs(r.requiredValue, 1.0, r.variable+".requiredValue");
                unfilled = unfilled + unfilled_d;
            }
            return unfilled;
        }
    }

    public double fullfilledRequirements
    {
        get
        {
            double fulfilled = 0;
            foreach (Requirement r in requirements)
            {
                double item_fulfilled = r.isFulfilled ? 1 : 0;
                double item_unfulfilled = TurboVariables.GetValueAs(r.requiredValue, 1.0, r.variable+".requiredValue");
                // The cap keeps surplus on one requirement from counting toward another; the
                // current value's default argument is 1 or 0 from isFulfilled.
                fulfilled += System.Math.Min(TurboVariables.GetValueAs(r.currentValue, item_fulfilled, r.variable+".currentValue"), item_unfulfilled);
            }

            return fulfilled;
        }
    }

    public float normalizedProgress
    {
        get
        {
            if (areRequirementsFulfilled)
            {
                return 1;
            }
            // Example: a single requirement needing 10 with current 4 gives 4 / 10 = 0.4.
            return (float)(fullfilledRequirements / totalRequirements);
        }
    }
}
