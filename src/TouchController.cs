using UnityEngine;

/// <summary>
/// The race's on-screen buttons. Each button object carries a TouchControllerButton, which gets
/// NGUI's OnPress and reports it here. Held buttons stay true while pressed; a press of pause,
/// restart or rocket is kept until it is read once.
/// </summary>
public class TouchController : MonoBehaviour
{
	public enum Button
	{
		Throttle,
		Brake,
		Idle,
		Up,
		Down,
		Left,
		Right,
		Trick,
		Rocket,
		Pause,
		Restart
	}

	public TouchControllerButton[] buttons;

	bool[] held = new bool[11];
	bool[] pressed = new bool[11];

	public bool throttle { get { return held[(int)Button.Throttle]; } }
	public bool brake { get { return held[(int)Button.Brake]; } }
	public bool idle { get { return held[(int)Button.Idle]; } }
	public bool up { get { return held[(int)Button.Up]; } }
	public bool down { get { return held[(int)Button.Down]; } }
	public bool left { get { return held[(int)Button.Left]; } }
	public bool right { get { return held[(int)Button.Right]; } }
	public bool trick { get { return held[(int)Button.Trick]; } }

	public bool wasPowerupPressed { get { return Consume(Button.Rocket); } }
	public bool wasPausePressed { get { return Consume(Button.Pause); } }
	public bool wasRestartPressed { get { return Consume(Button.Restart); } }

	bool Consume(Button button)
	{
		bool wasPressed = pressed[(int)button];
		pressed[(int)button] = false;
		return wasPressed;
	}

	void Awake()
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			if (buttons[i] != null)
				buttons[i].controller = this;
		}
	}

	public void SetPressed(Button button, bool isPressed)
	{
		held[(int)button] = isPressed;
		if (isPressed)
			pressed[(int)button] = true;
	}

	/// <summary>
	/// Lets go of every button, e.g. when the buttons are hidden while a finger is on one.
	/// </summary>
	public void ReleaseAll()
	{
		for (int i = 0; i < held.Length; i++)
		{
			held[i] = false;
			pressed[i] = false;
		}
	}

	void OnDisable()
	{
		ReleaseAll();
	}
}

/// <summary>
/// One on-screen race button; forwards NGUI's press events to its TouchController.
/// </summary>
public class TouchControllerButton : MonoBehaviour
{
	public TouchController.Button button;

	[System.NonSerialized]
	public TouchController controller;

	void OnPress(bool isPressed)
	{
		if (controller == null)
			controller = GetComponentInParent<TouchController>();
		if (controller != null)
			controller.SetPressed(button, isPressed);
	}
}
