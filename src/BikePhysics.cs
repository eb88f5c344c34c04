/*
 * Stores each physics point of the bike in flat float arrays with two slots, x then y, per
 * PhysicsPart value. It keeps a copy of the previous step's positions and a velocity derived from
 * the two.
 */
using System;
using UnityEngine;

/// <summary>
/// The bike's points as x/y pairs, indexed by PhysicsPart. The previous step's positions are kept
/// so each point's velocity is its displacement over one step.
/// </summary>
public class BikePhysics
{
    /// <summary>
    /// One point per enum member, so adding a member grows every array.
    /// </summary>
    static readonly int partCount = Enum.GetValues(typeof(PhysicsPart)).Length;

    public float[] positions = new float[partCount * 2];
    public float[] oldPositions = new float[partCount * 2];
    public float[] velocities = new float[partCount * 2];

    public Vector2 GetPosition(PhysicsPart part)
    {
        // Part n lives at slots 2n and 2n+1; for example, part 3 reads positions[6] and
        // positions[7].
        int i = (int)part * 2;
        return new Vector2(positions[i], positions[i + 1]);
    }

    public Vector2 GetOldPosition(PhysicsPart part)
    {
        int i = (int)part * 2;
        return new Vector2(oldPositions[i], oldPositions[i + 1]);
    }

    public Vector2 GetVelocity(PhysicsPart part)
    {
        int i = (int)part * 2;
        return new Vector2(velocities[i], velocities[i + 1]);
    }

    public void SetPosition(PhysicsPart part, Vector2 position)
    {
        int i = (int)part * 2;
        positions[i] = position.x;
        positions[i + 1] = position.y;
    }

    /// <summary>
    /// Takes the part's index, not the array slot, and doubles it.
    /// </summary>
    public void UpdateOldPosition(int index)
    {
        oldPositions[index * 2] = positions[index * 2];
        oldPositions[index * 2 + 1] = positions[index * 2 + 1];
    }

    public void UpdateVelocities(float dt)
    {
        // Old positions must still hold the previous step when this runs, or the velocities come
        // out zero.
        for (int i = 0; i < positions.Length; i++)
            velocities[i] = (positions[i] - oldPositions[i]) / dt;
    }
}
