/*
 * Rank counter that also holds a flag texture for the country.
 */
using UnityEngine;

public class JamResultCountry : JamResultAnimation
{
    [SerializeField]
    public UITexture flagTexture;
}
