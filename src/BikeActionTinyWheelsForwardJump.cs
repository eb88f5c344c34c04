using UnityEngine;

/// <summary>
/// The race's control scheme: the pedal and brake inputs drive the rear wheel, up pulls the bike
/// up into a jump, down pushes it into the ground (pump) or holds it down in the air, and left and
/// right lean the rider back and forward. Leaning back on the ground lifts the front wheel into a
/// manual; in the air it rotates the bike backwards.
/// </summary>
public class BikeActionTinyWheelsForwardJump
{
	public void Reset(PlayerBike bike, Controls controls)
	{
		bike.isThrottling = false;
		bike.isBraking = false;
		bike.isManualling = false;
		bike.lean = Vector2.zero;
	}

	public void Update(PlayerBike bike, Controls controls)
	{
		Controls.InputController input = controls.state;

		bike.isBraking = input.brake;
		bike.isThrottling = input.throttle && !input.brake;

		float x = (input.right ? 1f : 0f) - (input.left ? 1f : 0f);
		float y = (input.up ? 1f : 0f) - (input.down ? 1f : 0f);
		bike.lean = new Vector2(x, y);

		bike.isManualling = input.left && !input.right && !bike.isAirborne;
	}
}
