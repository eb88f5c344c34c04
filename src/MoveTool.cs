/*
 * Lets the user drag the selected stretch of track by one of two arrows drawn above it.
 * OnMouseDown picks a handle by how close the press is to each arrow tip. While the left button is
 * held, OnToolUpdate either rewrites the selection's heights through one open HeightEditEvent or
 * only updates a whole-column offset that shifts the drawn arrows. OnMouseUp turns a nonzero
 * offset into one combined delete-and-insert undo step. EndEdit clears the grab and closes any
 * open height event.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

/// <summary>
/// Moves the selected stretch with two arrows above it: dragging the up arrow raises or lowers
/// the stretch, dragging the side arrow moves it along the track (applied on release, like a cut
/// and paste).
/// </summary>
public class MoveTool : EditTool
{
	enum Handle
	{
		None,
		Height,
		Placement,
	}

	const float arrowLength = 8f;
	const float arrowHeadSize = 2f;
	/// <summary>
	/// Radius around an arrow tip, in the same units as the mouse point, within which a press grabs
	/// that handle.
	/// </summary>
	const float handleSize = 3f;
	readonly Color arrowColor = new Color32(255, 120, 0, 255);

	VectorLine arrowRenderer;
	Handle grabbed;
	Vector3 grabPoint;
	float[] originalHeights;
	/// <summary>
	/// Whole columns the placement drag has moved so far. It shifts the arrows in arrowBase and is
	/// zeroed by OnMouseDown and EndEdit.
	/// </summary>
	int placementOffset;
	HeightEditEvent currentEvent;

	public MoveTool(TrackEditor editor) : base(editor)
	{
	}

	public override bool usesSelection
	{
		get { return true; }
	}

	public override void OnEnable()
	{
		arrowRenderer = new VectorLine("moveArrows", new List<Vector3>(), 2f, LineType.Discrete);
		arrowRenderer.SetCanvas(editor.editorCanvas, false);
		arrowRenderer.SetColor(arrowColor);
	}

	public override void OnDisable()
	{
		EndEdit();
		VectorLine.Destroy(ref arrowRenderer);
	}

	/// <summary>
	/// Foot of both arrows: above the middle of the selection, over its highest column.
	/// </summary>
	Vector3 arrowBase
	{
		get
		{
			// Starting at float.MinValue lets the first column's height always win.
			float top = float.MinValue;
			for (int i = selection.leftIndex; i <= selection.rightIndex; i++)
			{
				top = Mathf.Max(top, trackMesh.GetHeight(i));
			}

			float x = (trackMesh.GetWorldX(selection.leftIndex) + trackMesh.GetWorldX(selection.rightIndex)) * 0.5f;
			// The offset times scale.x moves the arrows with the drag, so an offset of 3 at scale
			// 2 shifts them 6 units right.
			return new Vector3(x + placementOffset * trackMesh.scale.x, top + arrowHeadSize, -trackMesh.driveAreaWidth * 0.5f);
		}
	}

	protected override void OnMouseDown(Vector3 point, bool isSelecting, bool hitMenu)
	{
		EndEdit();

		if (isSelecting || hitMenu || selection == null || selection.leftIndex < 0)
		{
			return;
		}

		Vector3 foot = arrowBase;
		grabPoint = point;
		placementOffset = 0;

		// Only the 2D distance counts, so the arrows' z plays no part. A press away from both tips
		// leaves grabbed at None.
		if (Vector2.Distance(point, foot + Vector3.up * arrowLength) < handleSize)
		{
			grabbed = Handle.Height;
			// The heights at grab time are kept so that each drag frame sets the original height
			// plus the total mouse delta, instead of piling up per-frame deltas.
			originalHeights = new float[selection.length];
			for (int i = 0; i < originalHeights.Length; i++)
			{
				originalHeights[i] = trackMesh.GetHeight(selection.leftIndex + i);
			}

			currentEvent = new HeightEditEvent("Moved height");
			// The event enters the history at press time and stays open until EndEdit closes it.
			MonoSingleton<EventHistory>.instance.AddEvent(currentEvent);
		}
		else if (Vector2.Distance(point, foot + Vector3.right * arrowLength) < handleSize)
		{
			grabbed = Handle.Placement;
		}
	}

	protected override void OnToolUpdate(Vector3 point, bool isSelecting, bool hitMenu)
	{
		if (selection == null || selection.leftIndex < 0)
		{
			arrowRenderer.points3.Clear();
			return;
		}

		if (Input.GetMouseButton(0))
		{
			if (grabbed == Handle.Height)
			{
				float deltaY = point.y - grabPoint.y;
				for (int i = 0; i < originalHeights.Length; i++)
				{
					currentEvent.Edit(selection.leftIndex + i, originalHeights[i] + deltaY);
				}
				currentEvent.ApplyMeshChanges();
			}
			else if (grabbed == Handle.Placement)
			{
				// Rounds to whole columns. For example, a 7-unit drag at scale 3 gives 2.33, which
				// becomes an offset of 2.
				placementOffset = Mathf.RoundToInt((point.x - grabPoint.x) / trackMesh.scale.x);
			}
		}

		UpdateArrows();
		arrowRenderer.Draw();
	}

	protected override void OnMouseUp(Vector3 point, bool isSelecting, bool hitMenu)
	{
		// The track only changes here, on release. A zero offset leaves it untouched.
		if (grabbed == Handle.Placement && placementOffset != 0)
		{
			MoveSelection(placementOffset);
		}

		EndEdit();
	}

	void UpdateArrows()
	{
		Vector3 foot = arrowBase;
		List<Vector3> points = arrowRenderer.points3;
		points.Clear();

		AddArrow(points, foot, Vector3.up);
		AddArrow(points, foot, Vector3.right);
	}

	static void AddArrow(List<Vector3> points, Vector3 foot, Vector3 direction)
	{
		Vector3 tip = foot + direction * arrowLength;
		// Crossing with forward gives the in-plane perpendicular for the two barbs. Each barb ends
		// half a head size out to the side and one head size back from the tip.
		Vector3 side = Vector3.Cross(direction, Vector3.forward) * arrowHeadSize * 0.5f;
		Vector3 back = -direction * arrowHeadSize;

		// A discrete line draws each pair of points as one segment, so three pairs give the shaft
		// and the two barbs.
		points.Add(foot);
		points.Add(tip);
		points.Add(tip);
		points.Add(tip + back + side);
		points.Add(tip);
		points.Add(tip + back - side);
	}

	/// <summary>
	/// Cuts the selected heights and inserts them offset columns further, as one undo step. The
	/// heights are kept relative to the column left of the selection, like the clipboard.
	/// </summary>
	void MoveSelection(int offset)
	{
		int left = selection.leftIndex;
		int right = selection.rightIndex;
		int length = selection.length;
		int[] heights = trackMesh.hmap.heightData;
		var block = new int[length];

		for (int i = 0; i < length; i++)
		{
			// Reads heights[left - 1], so the selection must start at column 1 or later.
			block[i] = heights[left + i] - heights[left - 1];
		}

		var combinedEvent = new CombinedEditEvent("Moved " + length + " segments");

		var deleteEvent = new DeleteSelectionEditEvent("Deleted " + length + " segments");
		deleteEvent.Delete(left, right);
		deleteEvent.EndEdit();
		combinedEvent.Add(deleteEvent);

		// The insert column is the old left index plus the offset, clamped to at least 1. For
		// example, left 10 with offset -15 gives 1.
		int position = Mathf.Clamp(left + offset, 1, trackMesh.hmap.xsize - 1);
		var addEvent = new AddHeightsEditEvent("Add heights");
		addEvent.Add(position, block);
		addEvent.EndEdit();
		combinedEvent.Add(addEvent);

		MonoSingleton<EventHistory>.instance.AddEvent(combinedEvent);

		// The selection follows the moved block, so position 12 with length 4 selects columns 12
		// to 15.
		selection.startIndex = position;
		selection.endIndex = position + length - 1;
		editor.UpdateBackground();
	}

	void EndEdit()
	{
		// Runs before every new press and on disable, so a handle never stays grabbed from one
		// press to the next.
		grabbed = Handle.None;
		placementOffset = 0;

		if (currentEvent != null)
		{
			currentEvent.EndEdit();
			currentEvent = null;
			editor.UpdateBackground();
		}
	}
}
