/*
 * Adds no members; it inherits everything from JamResultAnimation.
 */
using UnityEngine;

public class JamResultLocal : JamResultAnimation{
}
