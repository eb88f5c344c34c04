using UnityEngine;

/// <summary>
/// Editor toolbar button, shown green while its tool is the active one.
/// </summary>
public class ToolButton : MonoBehaviour
{
	public TrackEditor.Tool tool;
	[SerializeField] UIButton button = null;

	public void OnToolChanged(TrackEditor editor)
	{
		if (editor.tool == tool)
		{
			button.defaultColor = Color.green;
			button.hover = Color.green;
		}
		else
		{
			button.ResetDefaultColor();
			button.hover = button.defaultColor;
		}

		button.UpdateColor(true);
	}
}
