using TMPro;

/// <summary>
/// The game's text component: a TextMeshPro label used inside the NGUI menus and on the track.
/// </summary>
public class TurboLabel : TextMeshPro
{
	private bool isInitialized;

	/// <summary>
	/// Builds the label's mesh if it was never built, so callers can reshape its vertices (StartUi
	/// bends lap labels onto the track).
	/// </summary>
	public void Initialize()
	{
		if (!isInitialized)
		{
			ForceMeshUpdate();
		}
	}

	public override void ForceMeshUpdate()
	{
		isInitialized = true;
		base.ForceMeshUpdate();
	}
}
