using UnityEngine;

/// <summary>
/// Shared look of game-event (jam event) UI.
/// </summary>
public static class EventConstants
{
	/// <summary>
	/// Tint of a pressed event logo button: the logo darkens slightly.
	/// </summary>
	public static readonly Color eventLogoPressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
}
