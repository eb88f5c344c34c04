/// <summary>
/// A point of the bike body; its value is the point's index in BikePhysics.
/// </summary>
public enum PhysicsPart
{
    RearWheelCenter,
    FrontWheelCenter,
    BikeCenter,
}
