using UnityEngine;

/// <summary>
/// Lighting preset of an environment: the ambient light for RenderSettings and the colours the
/// track is lit with from start to finish.
/// </summary>
public class TrackLight : MonoBehaviour
{
	public Color ambientLight = new Color(0.5f, 0.5f, 0.5f, 1f);
	public Color[] trackColors = new Color[] { Color.white };

	/// <summary>
	/// t runs from 0 at the start of the track to 1 at its end; the colours are spread evenly
	/// over it.
	/// </summary>
	public Color GetColorAt(float t)
	{
		if (trackColors == null || trackColors.Length == 0)
		{
			return Color.white;
		}

		float f = Mathf.Clamp01(t) * (trackColors.Length - 1);
		int i = Mathf.Min((int)f, trackColors.Length - 1);
		int j = Mathf.Min(i + 1, trackColors.Length - 1);

		return Color.Lerp(trackColors[i], trackColors[j], f - i);
	}
}
