using UnityEngine;

/// <summary>
/// A prop standing on a background tile. The tile moves it onto the layer's curve and keeps it
/// with the chance given by probability; brightness darkens far props.
/// </summary>
public class BackgroundProp : MonoBehaviour
{
	[Range(0f, 1f)] public float brightness = 1f;
	[Range(0f, 1f)] public float probability = 1f;
	public float yOffset;

	/// <summary>
	/// Tints the prop's materials by its brightness, keeping their alpha.
	/// </summary>
	public void SetupBrightness()
	{
		foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
		{
			Material material = renderer.material;

			if (material == null)
			{
				continue;
			}

			Color color = material.color;
			material.color = new Color(brightness, brightness, brightness, color.a);
		}
	}
}
