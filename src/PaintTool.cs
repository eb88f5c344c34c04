using UnityEngine;

/// <summary>
/// Paints track heights: while the left button is held, the columns under the mouse take its
/// height. Each stroke is one undo step.
/// </summary>
public class PaintTool : EditTool
{
	HeightEditEvent currentEvent;
	Vector3 lastPoint;

	public PaintTool(TrackEditor editor) : base(editor)
	{
	}

	public override void OnDisable()
	{
		EndEdit();
	}

	protected override void OnMouseDown(Vector3 point, bool isSelecting, bool hitMenu)
	{
		EndEdit();

		if (hitMenu)
		{
			return;
		}

		currentEvent = new HeightEditEvent("Paint");
		MonoSingleton<EventHistory>.instance.AddEvent(currentEvent);
		lastPoint = point;
		Paint(point);
	}

	protected override void OnToolUpdate(Vector3 point, bool isSelecting, bool hitMenu)
	{
		if (currentEvent != null && Input.GetMouseButton(0))
		{
			Paint(point);
		}
	}

	protected override void OnMouseUp(Vector3 point, bool isSelecting, bool hitMenu)
	{
		EndEdit();
	}

	/// <summary>
	/// Every column between the last and the current mouse position gets a height on the line
	/// between them, so a fast stroke leaves no gaps.
	/// </summary>
	void Paint(Vector3 point)
	{
		int last = trackMesh.hmap.xsize - 1;
		int from = Mathf.Clamp(Mathf.RoundToInt(lastPoint.x / trackMesh.scale.x), 0, last);
		int to = Mathf.Clamp(Mathf.RoundToInt(point.x / trackMesh.scale.x), 0, last);
		int step = to >= from ? 1 : -1;

		for (int i = from; i != to + step; i += step)
		{
			float t = from == to ? 1f : (float)(i - from) / (to - from);
			currentEvent.Edit(i, Mathf.Lerp(lastPoint.y, point.y, t));
		}

		currentEvent.ApplyMeshChanges();
		lastPoint = point;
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
