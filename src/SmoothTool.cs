using UnityEngine;

/// <summary>
/// Smooths the selected stretch: while the left button is held, every frame blends each column
/// inside the selection with its neighbours. The ends of the selection keep their heights.
/// </summary>
public class SmoothTool : EditTool
{
	HeightEditEvent currentEvent;

	public SmoothTool(TrackEditor editor) : base(editor)
	{
	}

	public override bool usesSelection
	{
		get { return true; }
	}

	public override void OnDisable()
	{
		EndEdit();
	}

	protected override void OnMouseDown(Vector3 point, bool isSelecting, bool hitMenu)
	{
		EndEdit();

		if (isSelecting || hitMenu || selection == null || selection.length < 3)
		{
			return;
		}

		currentEvent = new HeightEditEvent("Smooth");
		MonoSingleton<EventHistory>.instance.AddEvent(currentEvent);
	}

	protected override void OnToolUpdate(Vector3 point, bool isSelecting, bool hitMenu)
	{
		if (currentEvent == null || !Input.GetMouseButton(0) || selection == null)
		{
			return;
		}

		int left = selection.leftIndex;
		int right = selection.rightIndex;
		var heights = new float[right - left + 1];

		for (int i = left; i <= right; i++)
		{
			heights[i - left] = trackMesh.GetHeight(i);
		}

		for (int i = left + 1; i < right; i++)
		{
			int k = i - left;
			currentEvent.Edit(i, (heights[k - 1] + 2f * heights[k] + heights[k + 1]) * 0.25f);
		}

		currentEvent.ApplyMeshChanges();
	}

	protected override void OnMouseUp(Vector3 point, bool isSelecting, bool hitMenu)
	{
		EndEdit();
	}

	void EndEdit()
	{
		if (currentEvent != null)
		{
			currentEvent.EndEdit();
			currentEvent = null;
			editor.UpdateBackground();
		}
	}
}
