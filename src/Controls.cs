using UnityEngine;

/// <summary>
/// Turns the race input (HUD touch buttons, keyboard and gamepad) into one input state, read
/// once per physics step.
/// Keys: arrows or WASD lean (left/right) and pull up or push down (up/down), Space pedals,
/// Shift brakes, X does a trick, F fires a rocket, R restarts and P pauses.
/// </summary>
public class Controls
{
	public enum Status
	{
		Enabled,
		Disabled,
		/// <summary>
		/// After the finish line: only the restart input is passed on.
		/// </summary>
		OnlyRestart
	}

	public class InputController
	{
		public bool left;
		public bool right;
		public bool up;
		public bool down;
		public bool throttle;
		public bool brake;
		public bool trick;
		public bool idle;
		// Pressed this frame, not held.
		public bool pause;
		public bool restart;
		public bool powerup;

		/// <summary>
		/// True while any riding input is held; the game stays paused until all are released.
		/// </summary>
		public bool isAnyUnpauseButtonPressed
		{
			get { return left || right || up || down || throttle || brake || trick || idle || powerup; }
		}

		public void Clear()
		{
			left = right = up = down = false;
			throttle = brake = trick = idle = false;
			pause = restart = powerup = false;
		}
	}

	const float axisDeadzone = 0.3f;

	readonly HUD hud;

	public InputController state { get; private set; }
	public Status status { get; set; }

	public Controls(HUD hud)
	{
		this.hud = hud;
		state = new InputController();
		status = Status.Enabled;
	}

	public void Reset()
	{
		state.Clear();
	}

	public void Update()
	{
		state.Clear();

		if (status == Status.Disabled)
			return;

		ReadKeyboard();
		ReadGamepad();
		ReadTouch();

		if (status == Status.OnlyRestart)
		{
			bool restart = state.restart;
			state.Clear();
			state.restart = restart;
		}
	}

	void ReadKeyboard()
	{
		state.left |= Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A);
		state.right |= Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D);
		state.up |= Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W);
		state.down |= Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S);
		state.throttle |= Input.GetKey(KeyCode.Space);
		state.brake |= Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
		state.trick |= Input.GetKey(KeyCode.X);
		state.powerup |= Input.GetKeyDown(KeyCode.F);
		state.restart |= Input.GetKeyDown(KeyCode.R);
		state.pause |= Input.GetKeyDown(KeyCode.P);
	}

	void ReadGamepad()
	{
		float horizontal = Drasania.Input.GetAxis("Horizontal", axisDeadzone);
		float vertical = Drasania.Input.GetAxis("Vertical", axisDeadzone);
		state.left |= horizontal < 0f;
		state.right |= horizontal > 0f;
		state.up |= vertical > 0f;
		state.down |= vertical < 0f;
		state.throttle |= Drasania.Input.GetButton("Accelerate");
		state.brake |= Drasania.Input.GetButton("Brake");
		state.powerup |= Drasania.Input.GetButtonUp("UseRocket");
		state.restart |= Drasania.Input.GetButtonUp("Restart");
		state.pause |= Drasania.Input.GetButtonUp("Pause");
	}

	void ReadTouch()
	{
		// The HUD may not be set yet when the controls are made, so GameSystem's is used then.
		HUD touchHud = hud != null ? hud : (MonoSingleton<GameSystem>.hasInstance ? MonoSingleton<GameSystem>.instance.hud : null);
		if (touchHud == null || touchHud.touchController == null)
			return;

		TouchController touch = touchHud.touchController;
		state.left |= touch.left;
		state.right |= touch.right;
		state.up |= touch.up;
		state.down |= touch.down;
		state.throttle |= touch.throttle;
		state.brake |= touch.brake;
		state.trick |= touch.trick;
		state.idle |= touch.idle;
		state.powerup |= touch.wasPowerupPressed;
		state.restart |= touch.wasRestartPressed;
		state.pause |= touch.wasPausePressed;
	}

	static Controls replayControls;

	/// <summary>
	/// The input a replay's bike showed at its current frame (pedalling, pulling up, pushing
	/// down), for judging tutorial signs while the camera follows a ghost. The returned object is
	/// shared and changes on the next call.
	/// </summary>
	public static Controls FromReplay(Replay replay)
	{
		if (replayControls == null)
			replayControls = new Controls(null);

		InputController input = replayControls.state;
		input.Clear();
		if (replay != null && replay.middleFrame != null)
		{
			BikeReplayFrame frame = replay.middleFrame;
			input.throttle = frame.flags.isThrottling;
			input.up = frame.flags.isJumping;
			input.down = frame.flags.isHoldingDown;
		}
		return replayControls;
	}
}
