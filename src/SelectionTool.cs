/// <summary>
/// Selects a range of columns: drag to select, Shift-drag to resize, right click to clear. The
/// selection is what paste, delete, prefabs and the other tools work on.
/// </summary>
public class SelectionTool : EditTool
{
	public SelectionTool(TrackEditor editor) : base(editor)
	{
	}

	public override bool usesSelection
	{
		get { return true; }
	}

	protected override bool selectsOnClick
	{
		get { return true; }
	}
}
