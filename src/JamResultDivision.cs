/*
 * Rank counter with an extra label, which shows the division.
 */
using UnityEngine;

public class JamResultDivision : JamResultAnimation
{
    [SerializeField]
    public TurboLabel divisionLabel;
}
