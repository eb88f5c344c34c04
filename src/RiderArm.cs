/*
 * Holds a rider arm's 2D joint positions (shoulder, both elbow points, hand) together with tuning
 * values for segment lengths, scales and constraint iterations. Copy transfers only the pose from
 * another arm.
 */
using UnityEngine;

public class RiderArm
{
	public Vector2 shoulder;
	public Vector2 lowerArmElbow;
	public Vector2 upperArmElbow;
	public Vector2 hand;

	PhysicsPart elbowPart;
	PhysicsPart handPart;

    /// <summary>
    /// Copied by Copy together with the joints, unlike the tuning fields below it.
    /// </summary>
    public float upperArmScale;

    public float shoulderPosition = 0.76f;
    public int constraintIterations = 2;
    public float upperArmScaleFactor = 0.75f;

	public float standardUpperArmLength = 0.4f;
	public float standardLowerArmLength = 0.7f;
	public float crashedUpperArmLength = 0.6f;
	public float crashedLowerArmLength = 0.7f;
	public float crashedUpperArmScale = 1.15f;
	public float minUpperArmLength = 0.02f;
	public Vector2 handOffset = new Vector2(-0.09f, 0f);

	public void UpdateArm(BikePhysics physics, bool shortUpperArm)
	{
	}

	public void Copy(RiderArm arm)
	{
		// The length and scale settings and the physics parts are not copied, so this arm keeps
		// its own configuration.
		shoulder = arm.shoulder;
		upperArmElbow = arm.upperArmElbow;
		lowerArmElbow = arm.lowerArmElbow;
		hand = arm.hand;
		upperArmScale = arm.upperArmScale;
	}
}
