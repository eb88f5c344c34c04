using UnityEngine;

/// <summary>
/// Base of the editor tools. TrackEditor calls Update every frame; it turns the mouse into a point
/// on the track plane and calls OnMouseDown, OnToolUpdate and OnMouseUp. Tools that use the
/// selection get it handled here: a left drag selects columns (with Shift it moves the nearer end
/// of the current selection), a right click clears it.
/// </summary>
public abstract class EditTool
{
	protected TrackEditor editor;

	protected TrackMesh trackMesh { get { return editor.trackMesh; } }
	protected Level level { get { return editor.level; } }
	protected TrackEditor.Selection selection { get { return editor.selection; } }

	bool isDragSelecting;

	public EditTool(TrackEditor editor)
	{
		this.editor = editor;
	}

	public virtual bool usesSelection
	{
		get { return false; }
	}

	/// <summary>
	/// Whether a plain left drag starts a new selection. Tools other than the selection tool use
	/// the left button for their own handles once something is selected.
	/// </summary>
	protected virtual bool selectsOnClick
	{
		get { return editor.selection == null; }
	}

	public virtual void OnEnable()
	{
	}

	public virtual void OnDisable()
	{
	}

	/// <summary>
	/// Saves the tool's state in PlayerPrefs so it survives a test ride.
	/// </summary>
	public virtual void Save()
	{
	}

	public virtual bool TryLoad()
	{
		return false;
	}

	public virtual void ClearSaved()
	{
	}

	protected virtual void OnMouseDown(Vector3 point, bool isSelecting, bool hitMenu)
	{
	}

	protected virtual void OnMouseUp(Vector3 point, bool isSelecting, bool hitMenu)
	{
	}

	protected virtual void OnToolUpdate(Vector3 point, bool isSelecting, bool hitMenu)
	{
	}

	public void Update()
	{
		Vector3? hit = editor.ScreenToWorld(Input.mousePosition);
		if (!hit.HasValue)
		{
			return;
		}

		Vector3 point = hit.Value;
		bool hitMenu = UICamera.hoveredObject != null;

		if (Input.GetMouseButtonDown(0))
		{
			isDragSelecting = usesSelection && !hitMenu && !TrackEditor.isPressingControl && (selectsOnClick || TrackEditor.isPressingShift);

			if (isDragSelecting)
			{
				BeginSelection(point);
			}

			OnMouseDown(point, isDragSelecting, hitMenu);
		}

		if (isDragSelecting && Input.GetMouseButton(0))
		{
			UpdateSelection(point);
		}

		if (usesSelection && !hitMenu && Input.GetMouseButtonDown(1))
		{
			editor.selection = null;
		}

		OnToolUpdate(point, isDragSelecting, hitMenu);

		if (Input.GetMouseButtonUp(0))
		{
			OnMouseUp(point, isDragSelecting, hitMenu);
			isDragSelecting = false;
		}
	}

	/// <summary>
	/// The column under the point, kept one column away from both ends of the map because edits
	/// read the neighbours of the selection.
	/// </summary>
	int GetSelectableIndex(Vector3 point)
	{
		int index = Mathf.RoundToInt(point.x / trackMesh.scale.x);
		return Mathf.Clamp(index, 1, trackMesh.hmap.xsize - 2);
	}

	void BeginSelection(Vector3 point)
	{
		int index = GetSelectableIndex(point);
		TrackEditor.Selection current = editor.selection;

		if (TrackEditor.isPressingShift && current != null && current.leftIndex >= 0)
		{
			// Resize: the far end stays, the near end follows the mouse.
			int anchor = Mathf.Abs(index - current.leftIndex) < Mathf.Abs(index - current.rightIndex) ? current.rightIndex : current.leftIndex;
			current.startIndex = anchor;
			current.endIndex = index;
			return;
		}

		editor.selection = new TrackEditor.Selection();
		editor.selection.startIndex = index;
	}

	void UpdateSelection(Vector3 point)
	{
		if (editor.selection != null)
		{
			editor.selection.endIndex = GetSelectableIndex(point);
		}
	}
}
