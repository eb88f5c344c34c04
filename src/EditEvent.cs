using UnityEngine;

/// <summary>
/// One undoable step of the track editor. BeginEdit and EndEdit bracket every change of the
/// track (the level takes its side skirt off while heights change and rebuilds it after).
/// </summary>
public abstract class EditEvent
{
	public string name { get; private set; }
	protected TrackEditor trackEditor;

	public EditEvent(string name)
	{
		this.name = name;
		trackEditor = Object.FindObjectOfType<TrackEditor>();
	}

	/// <summary>
	/// True while the step holds changes that EndEdit has not closed yet.
	/// </summary>
	public virtual bool isChanged
	{
		get { return false; }
	}

	public abstract void Undo();
	public abstract void Redo();

	public virtual void BeginEdit()
	{
	}

	public virtual void EndEdit()
	{
	}
}
