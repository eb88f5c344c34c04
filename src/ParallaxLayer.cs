/*
 * Builds the scrolling background for a track. It smooths the heightmap, derives one slope-limited
 * height curve per background layer anchored at the track's lowest, highest or mid-height column,
 * then tiles clones of each layer's pieces along the track under this object. The environment
 * prefab named in environmentInfo serves only as a template and is destroyed at the end of Setup.
 * The smoothed heights go to the camera, and the limiting layer's curve and top limit are exposed
 * through the properties. Props draw from one generator seeded by the track seed, so the same seed
 * gives the same random sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ParallaxLayer : MonoBehaviour
{
	/// <summary>
	/// World position of the limiting layer's top-limit transform. It is set only when hasTopLimit
	/// is true.
	/// </summary>
	public Vector3 topLimit;

	/// <summary>
	/// The limiting layer's slope-limited curve, with one entry per heightmap column.
	/// </summary>
	public float[] limitingLayerSkew { get; private set; }

	/// <summary>
	/// The limiting layer's raw maxSlope, not multiplied by track.scale.x as it is when the curves
	/// are built.
	/// </summary>
	public float maxSlope { get; private set; }

	public bool hasTopLimit { get; private set; }

	public void Setup(BikeCamera bikeCamera, TrackMesh track, MutableDictionary environmentInfo)
	{
		Debug.Log("Loading parallax.");

		int numPts = track.hmap.xsize;
		Vector2 startPos = new Vector2(0, track.GetHeight(0));
		Dictionary<BackgroundLayer, float[]> backgroundThingies = new Dictionary<BackgroundLayer, float[]>();
		GameObject background = Resources.Load<GameObject>((string)environmentInfo["prefabPath"]);
		TrackEnvironment trackEnvironment = background.Instantiate<TrackEnvironment>();
		trackEnvironment.GetComponent<MeshTextureLoader>().LoadTextures();
		trackEnvironment.SetSortOrder();
		float[] heights = new float[numPts];

		// Each smoothed height is the mean of 41 samples, 20 on each side. Out-of-range indices
		// are clamped to the ends, so at x = 0 the first sample counts 21 times.
		int blurr_window = 20;
		for (int x = 0; x < numPts; x++)
		{
			float avg = 0;
			int c = 1;
			for (int lx = -blurr_window; lx <= blurr_window; lx++)
			{
				int clx = Mathf.Clamp(x + lx, 0, numPts - 1); // clamps our x value between 0 and our max points
				avg += (((float)track.hmap.heightData[clx]) - avg) / c; // running average over the window
				c++;
			}
			// Multiplying by track.scale.y converts the heights to world units.
			heights[x] = avg * track.scale.y;
		}

		bikeCamera.blurredTrack = heights;

		// Height thresholds for assigning relative alignment (bottom, middle, top)
		int minX = track.startExtent;
		int maxX = track.startExtent;

		// Min and max are searched only from startExtent onward, and ties keep the first column
		// found.
		int min = track.hmap.heightData[track.startExtent];
		int max = track.hmap.heightData[track.startExtent];
		for (int x = track.startExtent; x < track.hmap.xsize; x++)
		{
			int val = track.hmap.heightData[x];
			if (val < min)
			{
				min = val;
				minX = x;
			}

			if (val > max)
			{
				max = val;
				maxX = x;
			}
		}

		// this is returning the avg between max and min
		int avgHeight = (max + min) / 2;

		// Finds the column whose height is nearest the truncated midpoint; for example, min 3 and
		// max 8 give 5.
		int minXDiff = track.startExtent;
		int minDiff = Mathf.Abs(track.hmap.heightData[track.startExtent] - avgHeight);
		for (int x = track.startExtent; x < track.hmap.xsize; x++) // goes from first x point on path to last
		{
			int val = track.hmap.heightData[x];
			int diff = Mathf.Abs(val - avgHeight);
			if (diff < minDiff)
			{
				minDiff = diff;
				minXDiff = x;
			}
			else if (diff == minDiff)
			{
				// there are duplicate avgs, choose the one closer to the center of the level
				// This makes the background more consistent across different heightMaps
				// It doesn't affect levels with only one avgheight
				int diffToCenter = Mathf.Abs(minXDiff - (track.hmap.xsize / 2));
				int valToCenter = Mathf.Abs(x - (track.hmap.xsize / 2));
				if (valToCenter < diffToCenter)
				{
					minXDiff = x;
				}
			}
		}

		foreach (BackgroundLayer layer in trackEnvironment.layers)
		{
			float[] skewCurve = new float[numPts];

			// Limits how much a curve may change from one column to the next, scaled by
			// track.scale.x.
			float maxSlope = layer.maxSlope * track.scale.x;

			int startPoint = 0;
			switch (layer.alignment)
			{
				case BackgroundLayer.Alignment.Top:
					startPoint = maxX;
					break;

				case BackgroundLayer.Alignment.Middle:
					startPoint = minXDiff;
					break;

				case BackgroundLayer.Alignment.Bottom:
					startPoint = minX;
					break;
			}

			// The curve equals the smoothed height at the anchor column and walks outward both
			// ways. It follows the terrain but changes by at most maxSlope per column: with
			// maxSlope 2, a previous value of 10 and a height of 15, the next value is 12.
			skewCurve[startPoint] = heights[startPoint];

			// Apply to ahead points
			for (int x = startPoint + 1; x < numPts; x++)
			{
				float height = heights[x];

				float diff = height - skewCurve[x - 1];
				if (Mathf.Abs(diff) > maxSlope)
				{
					diff = Mathf.Sign(diff) * maxSlope;
				}

				skewCurve[x] = skewCurve[x - 1] + diff;
			}

			// Apply to behind points
			for (int x = startPoint - 1; x >= 0; x--)
			{
				float height = heights[x];

				float diff = height - skewCurve[x + 1];
				if (Mathf.Abs(diff) > maxSlope)
				{
					diff = Mathf.Sign(diff) * maxSlope;
				}

				skewCurve[x] = skewCurve[x + 1] + diff;
			}

			backgroundThingies[layer] = skewCurve;
		}

		// The limiting layer's curve is read from the dictionary built above, so that layer must
		// also be in layers.
		this.hasTopLimit = trackEnvironment.limitingLayer != null;
		if (this.hasTopLimit)
		{
			this.maxSlope = trackEnvironment.limitingLayer.maxSlope;
			this.limitingLayerSkew = backgroundThingies[trackEnvironment.limitingLayer];
			this.topLimit = trackEnvironment.limitingLayer.topLimit.position;
		}

		// add props for each layer
		System.Random seedRNG = new System.Random(track.data.seed);

		// All tiles of all layers draw from this one generator in layer order, so reordering
		// layers or tiles changes prop placement.
		System.Random rng = new System.Random(seedRNG.Next());

		// Brightness is set up on the template props before any tiles are cloned below.
		foreach (BackgroundLayer layer in trackEnvironment.layers)
		{
			if (layer.isForeground && DebugSettings.instance.hideForeground)
			{
				continue;
			}

			foreach (BackgroundTile bgTile in layer.tiles)
			{
				if (bgTile == null)
				{
					continue;
				}
				if (bgTile.props != null)
				{
					foreach (BackgroundProp prop in bgTile.props)
					{
						prop.SetupBrightness();
					}
				}
			}
		}

		for (int i = 0; i < trackEnvironment.layers.Count; i++)
		{
			var layer = trackEnvironment.layers[i];
			if (!layer.gameObject.activeSelf)
			{
				continue;
			}

			if (layer.isForeground && DebugSettings.instance.hideForeground)
			{
				continue;
			}

			var parentObject = new GameObject("Layer " + layer.name);
			parentObject.transform.parent = this.transform;
			parentObject.transform.localPosition = layer.transform.localPosition;

			GameObject propsHolderTransform = new GameObject(parentObject.name + " Props");
			propsHolderTransform.transform.SetParent(this.transform, false);
			propsHolderTransform.transform.localPosition = Vector3.zero;

			float parallaxScale = layer.transform.localScale.x;
			float horiz = 0;
			// The first layer starts at -4 times its scale, the second at -3 times, and all others
			// at -2 times.
			if (i == 0)
				horiz = -4 * layer.transform.localScale.x;
			else if (i == 1)
				horiz = -3 * layer.transform.localScale.x;
			else
				horiz = -2 * layer.transform.localScale.x;

			BackgroundTile tile = null;
			Vector3 tilePos = new Vector3(x: horiz, y: 0, z: 0);
			// Shared by every tile of this layer.
			var generatorCursors = new Dictionary<string, BackgroundPropsGenerator.PropsGeneratorCursor>();
			// Each pass clones the layer's tiles in order and advances tilePos by each tile's
			// scaled next marker, which is then destroyed. Passes repeat until tilePos passes
			// track.actualLength. An empty tile list leaves tile null and stops after one pass.
			do
			{
				foreach (var tile_original in layer.tiles)
				{
					tile = (BackgroundTile)Instantiate(tile_original);
					tile.name = tile_original.name;
					parentObject.transform.AddChild(tile.transform);
					tile.transform.localScale = new Vector3(parallaxScale, parallaxScale, parallaxScale);
					tile.transform.localPosition = tilePos;
					tile.Init(propsHolderTransform.transform, rng, backgroundThingies[layer], startPos.x, layer, track, generatorCursors);
					tilePos.x += tile.next.localPosition.x * parallaxScale;
					DestroyImmediate(tile.next.gameObject);
					tile.next = null;
				}
			} while (tile != null && tilePos.x < track.actualLength);

			// Merges the layer's tiles for static batching, so they must not be moved afterward.
			StaticBatchingUtility.Combine(parentObject);
		}

		if ((string)environmentInfo["environment"] == "favela")
		{
			this.AddFavelaHouseDoors();
		}

		DestroyImmediate(trackEnvironment.gameObject);
	}

	/// <summary>
	/// Lowers each house that allows doors onto the stairs it overlaps. A single stair cursor only
	/// moves forward across houses taken in hierarchy order, so both sets must run left to right.
	/// For each house, overlapping stairs contribute their lowest and highest ends. The house y
	/// becomes the lowest end plus 8, and the underground props follow from whether every
	/// overlapping stair was flat.
	/// </summary>
	void AddFavelaHouseDoors()
	{
		BackgroundStairPiece[] stairs = transform.GetComponentsInChildren<BackgroundStairPiece>();
		BackgroundHousePiece[] houses = transform.GetComponentsInChildren<BackgroundHousePiece>();

		float downOffset = 8f;

		int currentStair = 0;

		for (int houseIndex = 0; houseIndex < houses.Length; houseIndex++)
		{
			if (!houses[houseIndex].allowDoors)
			{
				continue;
			}

			Vector3 bestPos = houses[houseIndex].transform.position;
			float xDiff = stairs[currentStair].transform.position.x - houses[houseIndex].transform.position.x;
			float bestY = float.MaxValue;
			float maxHeightStair = float.MinValue;
			bool intersectingStair = houses[houseIndex].OverlapsStairPiece(stairs[currentStair + 1]);
			bool hasUndergroundStair = true;
			while ((xDiff < 0 || intersectingStair) && currentStair < stairs.Length - 2)
			{
				currentStair++;
				xDiff = stairs[currentStair].transform.position.x - houses[houseIndex].transform.position.x;
				if (intersectingStair)
				{
					// A stair's low end is its y plus the negative part of its scaled offset. For
					// example, y 10 with offset -3 at scale 1 gives 7, while offset +3 gives 10.
					float stairMinY = stairs[currentStair].transform.position.y + Mathf.Min(0, stairs[currentStair].leftToRightYOffset * stairs[currentStair].transform.lossyScale.y);
					if (stairMinY < bestY)
					{
						bestY = stairMinY;
					}
					float stairMaxY = stairs[currentStair].transform.position.y + Mathf.Max(0, stairs[currentStair].leftToRightYOffset * stairs[currentStair].transform.lossyScale.y);
					if (stairMaxY > maxHeightStair)
					{
						maxHeightStair = stairMaxY;
					}
					hasUndergroundStair &= stairs[currentStair].leftToRightYOffset == 0;
				}
				intersectingStair = houses[houseIndex].OverlapsStairPiece(stairs[currentStair + 1]);
			}
			// Houses that overlapped no stair keep their original position.
			if (houses[houseIndex].allowDoors && bestY != float.MaxValue)
			{
				bestPos.y = bestY + downOffset;
				houses[houseIndex].transform.position = bestPos;
				houses[houseIndex].DisableUndergroundProps(hasUndergroundStair, maxHeightStair + downOffset);
			}
		}
	}
}
