/*
 * Holds copied relative heights in a singleton that survives scene loads.
 */
using UnityEngine;

public class TrackEditorClipboard : MonoSingleton<TrackEditorClipboard>
{
	public int[] clipboard;

	public bool hasStored
	{
		get
		{
			return clipboard != null && clipboard.Length > 0;
		}
	}

	protected override void Init()
	{
		base.Init();
		DontDestroyOnLoad(gameObject);
	}
}
