/*
 * Holds tuning curves; BikeNode samples bikeToPedalAngle to turn the pedals from the bike angle.
 */
using UnityEngine;

public class BikeNodeAnimationCurves : MonoBehaviour
{
    public AnimationCurve bikeToPedalAngle;

    public AnimationCurve assPositionToStandUpFactor;

    public AnimationCurve flexSpringToShoulderOffsetX;
    public AnimationCurve flexSpringToShoulderOffsetY;
    public AnimationCurve flexSpringToAngleOffset;

}
