using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One tile of a parallax layer. ParallaxLayer places copies one after another (the "next" child
/// marks where the following tile starts); Init puts the copy on the layer's curve, moves its props
/// into the layer's props holder and lets its generators continue their rows.
/// </summary>
public class BackgroundTile : MonoBehaviour
{
	public BackgroundProp[] props;
	public Transform next;

	public void Init(Transform propsHolder, System.Random rng, float[] layerHeights, float startX, BackgroundLayer layer, TrackMesh track, Dictionary<string, BackgroundPropsGenerator.PropsGeneratorCursor> generatorCursors)
	{
		float tileX = transform.position.x;
		float tileHeight = GetLayerHeight(layerHeights, startX, track, tileX);

		Vector3 position = transform.localPosition;
		position.y += tileHeight;
		transform.localPosition = position;

		if (props != null)
		{
			foreach (BackgroundProp prop in props)
			{
				if (prop == null)
				{
					continue;
				}

				// The draw is made for every prop so the sequence of random numbers does not
				// depend on which props are kept.
				bool keep = rng.NextDouble() < prop.probability;
				if (!keep)
				{
					Destroy(prop.gameObject);
					continue;
				}

				// The prop keeps its place on the tile and follows the curve from the tile's
				// left edge to its own x.
				Vector3 propPosition = prop.transform.position;
				propPosition.y += GetLayerHeight(layerHeights, startX, track, propPosition.x) - tileHeight + prop.yOffset;
				prop.transform.SetParent(propsHolder, true);
				prop.transform.position = propPosition;
			}
		}

		foreach (BackgroundPropsGenerator generator in GetComponentsInChildren<BackgroundPropsGenerator>(true))
		{
			BackgroundPropsGenerator.PropsGeneratorCursor cursor;
			if (!generatorCursors.TryGetValue(generator.name, out cursor))
			{
				cursor = new BackgroundPropsGenerator.PropsGeneratorCursor();
				generatorCursors[generator.name] = cursor;
			}

			generator.Generate(propsHolder, rng, layerHeights, startX, track, cursor);
		}
	}

	/// <summary>
	/// Height of the layer's curve at world x, blended between the columns around it and held at
	/// the ends.
	/// </summary>
	public static float GetLayerHeight(float[] layerHeights, float startX, TrackMesh track, float x)
	{
		if (layerHeights == null || layerHeights.Length == 0)
		{
			return 0;
		}

		float f = Mathf.Clamp((x - startX) / track.scale.x, 0, layerHeights.Length - 1);
		int i = (int)f;
		int j = Mathf.Min(i + 1, layerHeights.Length - 1);

		return Mathf.Lerp(layerHeights[i], layerHeights[j], f - i);
	}
}
