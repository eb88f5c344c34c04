/*
 * Turns one lap of stored heights into a full track profile and answers position queries against
 * it. LoadHeightmap builds the HeightMap with 82 lead-in columns, numLaps repeats and 800 run-out
 * columns. It then derives lap and finish positions and builds one Plane2 per segment between
 * adjacent samples. Any later height change must rebuild the planes, as BuildRamp does. Column
 * indices convert to world x through scale.x and raw heights to world y through scale.y.
 * Reset-spot search, lap numbering and finish line placement all rely on these conversions.
 */
using UnityEngine;

/// <summary> 
/// This class loads the height data of a track and
/// answers queries about heights, planes, lap lines and reset spots.
/// </summary> 

public abstract class Track : MonoBehaviour
{
    public Vector3 scale { get; protected set; }
    public int numLaps { get; private set; }
    public float lapLength { get; private set; }
    public float lapPadding { get; private set; }
    public float actualLength { get { return (hmap.xsize - 1) * scale.x; } }
    public Vector2 startLapPosition { get; private set; }
    /// <summary>
    /// Example: 100 samples per lap, 3 laps and scale.x 0.5 give xsize 1182 and actualLength 590.5.
    /// The finish is then at 190.5 + lapPadding/2, just before the run-out begins at x 191.
    /// </summary>
    public float finishLinePosition { get { return actualLength - (scale.x * endExtent - lapPadding / 2f); } }
    public float lapHeightDifference
    {
        get
        {
            float endHeight = GetInterpolatedHeightAt(finishLinePosition);

            float startHeight = startLapPosition.y;

            // Spreads the rise from the start of lap 1 to the finish line evenly over the laps.
            return (endHeight - startHeight) / (numLaps);
        }
    }
    public float middleLinePosition { get; private set; }

    /// <summary>
    /// Fixed lead-in length in columns; it is also the column where lap 1 starts.
    /// </summary>
    public int startExtent { get { return 82; } }
    public int endExtent { get; private set; }

	protected int padding;

    public TrackData data { get; private set; }

    /// <summary>
    /// Raw height offsets that BuildLeftSideWall adds to the first four samples.
    /// </summary>
    protected int[] leftSideWall = new int[] { 4000, 200, 100, 50, };

	public HeightMap hmap { get; private set; }

    public VerletPhysics.HeightMap physicsHeightMap;

	public bool hasMiddleLine { get { return middleLinePosition != NO_MIDDLE_LINE; } }

	const int NO_MIDDLE_LINE = -1;

	const int MAX_TRACK_SIZE_Z = 20;
	
	/// <summary>
	/// With scale.z at 0.7, as LoadHeightmap sets it, this is 40.6.
	/// </summary>
	public float driveAreaWidth { get { return scale.z * 58f; } }

    protected void LoadHeightmap(TrackData data, int laps, bool isEditableTrack)
	{
        this.data = data;

		this.hmap = new HeightMap();
		// Depth is fixed at 0.7 whatever the data holds; x and y come from the track data.
		this.scale = new Vector3(data.scale.x, data.scale.y, 0.7f);
		this.numLaps = laps;

        int length = data.heights.Length;
        // The data is stored as one row, and xsize is the lap's sample count until ExtendHeightMap
        // replaces it with the full length.
        hmap.SetHeightData(data.heights, length, 1);

		endExtent = 800;

		hmap.ExtendHeightMap(startExtent, numLaps, endExtent);
        hmap.stepScale = scale;
		// Length of a single lap in world units, using the sample count from before the extension.
		lapLength = (scale.x) * length;
		startLapPosition = new Vector2(startExtent * scale.x, GetHeightAt(startExtent));

		if(numLaps > 1)
		{
			// With several laps, the middle line sits one lap length along. The value -1 matches
			// NO_MIDDLE_LINE and marks a single-lap track.
			middleLinePosition = lapLength;
		} 
		else 
		{
			middleLinePosition = -1;
		}

		// Planes must be rebuilt from the extended heights before any plane query.
		BuildPlanes();
	}

	public void BuildLeftSideWall()
	{
		for(int i = 0; i < leftSideWall.Length; i++)
		{
			hmap.heightData[i] += leftSideWall[i];
		}
	}

	public void BuildPhysicsHeightmap()
	{
		physicsHeightMap = new VerletPhysics.HeightMap(hmap.heightData, (VerletPhysics.Vector2d)(Vector2)hmap.stepScale);
	}

	public void BuildRamp(TrackRamp ramp)
	{
		int[] rampHeights = ramp.heightData;

		// The span is clamped to the heightmap end, so a ramp longer than the remaining samples
		// adds only to the samples that exist.
		int[] heights = hmap.GetHeightData(ramp.firstTrackHeightIndex, rampHeights.Length);

		for(int i = 0; i < heights.Length; i++)
		{
			heights[i] += rampHeights[i];
		}

		hmap.SetHeightData(ramp.firstTrackHeightIndex, heights);

		// Rebuilding the planes makes surface queries match the raised heights.
		BuildPlanes();
	}

    /// <summary>
    /// One step of a flat-run scan shared by both search directions. If a column's height differs
    /// from the previous one by more than maxHeightDiffPerColumn, the run restarts. Otherwise the
    /// run grows, and startHeight keeps the highest height seen in it. Returns the column once the
    /// run reaches cols columns, otherwise -1.
    /// </summary>
    int FindFlatSurfaceKernel(Vector3 stepScale, int cols, int column, ref int sufficientlyFlat, float maxHeightDiffPerColumn, ref float previousHeight, ref float startHeight)
    {
        float curHeight = hmap.GetTrueHeightAtPoint(column, 0) * stepScale.y;
        float heightDiff = Mathf.Abs(curHeight - previousHeight);

        if (heightDiff > maxHeightDiffPerColumn)
        {
            sufficientlyFlat = 0;
            // A large negative value, so the next Max takes any real height.
            startHeight = -10000000;
        }
        else
        {
            if (sufficientlyFlat == 0)
            {
                // The column just before the run's first counted column also bounds the height.
                startHeight = Mathf.Max(startHeight, previousHeight);
            }

            ++sufficientlyFlat;
            startHeight = Mathf.Max(startHeight, GetHeightAt(column));

            if (sufficientlyFlat >= cols)
            {
                return column;
            }
        }

        previousHeight = curHeight;

        return -1;
    }


    int FindGoodSpotForwards(Vector3 stepScale, int curColumn, int maxColumn, int minColumn, int cols, float maxHeightDiffPerColumn, out float startHeight)
    {
        float previousHeight = hmap.GetTrueHeightAtPoint(minColumn, 0) * stepScale.y;
        startHeight = -10000000;
        int sufficientlyFlat = 0;

        int sufficientlyFlatRegionStart = -1;

        for (int column = curColumn; column < maxColumn - 1; column++)
        {
            sufficientlyFlatRegionStart = FindFlatSurfaceKernel(stepScale, cols, column, ref sufficientlyFlat, maxHeightDiffPerColumn, ref previousHeight, ref startHeight);

            if(sufficientlyFlatRegionStart >= 0)
            {
                break;
            }
        }

        // A run completed at column c covers c - cols + 1 to c, so subtracting cols lets the
        // caller add cols back and land on c. When nothing is found, this gives -1 - cols, which
        // is still negative.
        return sufficientlyFlatRegionStart - cols;
    }

    int FindGoodSpotBackwards(Vector3 stepScale, int curColumn, int maxColumn, int minColumn, int cols, float maxHeightDiffPerColumn, out float startHeight)
    {
        float previousHeight = hmap.GetTrueHeightAtPoint(minColumn, 0) * stepScale.y;
        startHeight = -10000000;
        int sufficientlyFlat = 0;

        int sufficientlyFlatRegionStart = -1;

        // Walks down toward minColumn + 2, so a completed run lies at and above the returned
        // column.
        for (int column = curColumn; column > minColumn + 1; column--)
        {
            sufficientlyFlatRegionStart = FindFlatSurfaceKernel(stepScale, cols, column, ref sufficientlyFlat, maxHeightDiffPerColumn, ref previousHeight, ref startHeight);

            if(sufficientlyFlatRegionStart >= 0) 
            {
                break;
            }
        }

        return sufficientlyFlatRegionStart;
    }

    /// <summary>
    /// The Conditional attribute removes calls to these methods from builds without UNITY_EDITOR.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    void DebugDrawColumn(int curColumn, Color color)
    {
        float x = curColumn * hmap.stepScale.x;
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    void DebugDrawColumn(int curColumn, Color color, float y)
    {
        if(DebugSettings.instance.drawRestartDebugLines)
        {
            float x = curColumn * hmap.stepScale.x;
            Vector3 pos = new Vector3(x, y, 0);
            // Draws a 20-unit line toward negative z that stays visible for 5 seconds.
            Debug.DrawLine(pos, pos + new Vector3(0, 0, -20), color, 5);
        }
    }

    public Vector3 FindGoodResetSpot(float currentPos, float flatLength, float maxHeightDiff)
    {
        Vector3 stepScale = hmap.stepScale;

        // Number of columns in the required flat length, rounded down plus one: flatLength 2 with
        // a step of 0.5 gives 5.
        int cols = (int)(flatLength / stepScale.x) + 1;

        bool isAboveFinishLine = false;

        // Near the finish, the position is pulled back before it and only the backward search
        // runs.
        if (currentPos > finishLinePosition - cols)
        {
            currentPos = finishLinePosition - cols - 1;
            isAboveFinishLine = true;
        }

        // The forward search looks up to 15 columns ahead. The backward search goes up to 200
        // columns back, but never below column 26.
        int minColumn = (int)(currentPos / stepScale.x);
        int maxColumn = minColumn + 15;
        int startColumn = minColumn - 200;
        Vector3 pos = Vector3.zero;

        const int minBeforeRamp = 26;

        startColumn = Mathf.Max(startColumn, minBeforeRamp);

        int foundCol = -1;

        // The overall height allowance is split evenly over the run's columns.
        float maxHeightDiffPerColumn = maxHeightDiff / cols;

        float height = 0;

        if (!isAboveFinishLine)
        {
            foundCol = FindGoodSpotForwards(stepScale, minColumn, maxColumn, startColumn, cols, maxHeightDiffPerColumn, out height);
        }

        if (foundCol < 0)
        {
            foundCol = FindGoodSpotBackwards(stepScale, minColumn, maxColumn, startColumn, cols, maxHeightDiffPerColumn, out height);
        }

        if (foundCol < 0)
        {
            // Fallback when neither search finds a run: column 78 with y 0.3. If the highest
            // height over columns 78 to 85 is below -0.3, y becomes that height plus 0.3.
            foundCol = 78;

            float avgHeight = GetHeightAt(foundCol);
            for(int i = 1; i < 8; i++)
            {
                avgHeight = Mathf.Max(avgHeight, GetHeightAt(foundCol + i));
            }


            height = 0.3f;
            if(avgHeight + 0.3f < 0)
            {
                height += avgHeight;
            }
        }

        pos.y = height;

        // x is cols columns past the returned column, at the far end of the flat run.
        pos.x = ((foundCol + cols) * stepScale.x);
        return pos;
    }

    public int GetLapNumberFromPosition(float xPosition)
	{
		// Example with lapPadding 0, lap start x 41 and lap length 50: x 100 gives 59 / 50, which
		// is lap 2. Anything before x 41 is lap 1, and results above numLaps are clamped.
		// Single-lap tracks always report lap 1.
		if(middleLinePosition != NO_MIDDLE_LINE)
		{
			xPosition -= startLapPosition.x - (lapPadding * .5f);

			if(xPosition < 0)
			{
				return 1;
			}
			else
			{
                int lap = 1 + (int)(xPosition / (middleLinePosition + lapPadding * .5f));
				
				if(lap > numLaps)
				{
					return numLaps;
				}
				else
				{
					return lap;
				}
			}
		} else {
			return 1;
		}
	}

	public float GetLapLineX(int lap)
	{
		// With lapPadding 0, start x 41 and lap length 50, lap 1 is at x 91 and lap 2 at x 141.
		return startLapPosition.x - lapPadding / 2f + lap * (middleLinePosition + lapPadding / 2f);
	}

    public float GetHeightAt(int xIndex)
    {
        // Out-of-range columns read as height 0 rather than throwing.
        if (xIndex >= hmap.xsize || xIndex < 0)
        {
            return 0;
        }

        return hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
    }

    public float GetHeightWithRampAt(int xIndex, TrackRamp ramp)
    {
        // Columns startExtent - length + 1 through startExtent take the lead-in's end height plus
        // the ramp offset. For example, a 10-sample ramp covers columns 73 to 82 with ramp indices
        // 0 to 9. All other columns use the plain height.
        int minIndex = startExtent - ramp.heightData.Length;

        if (xIndex <= minIndex || xIndex > startExtent)
        {
            return GetHeightAt(xIndex);
        }

        int rampIndex = xIndex - minIndex - 1;

        return (hmap.GetTrueHeightAtPoint(startExtent, 0) + ramp.heightData[rampIndex]) * hmap.stepScale.y;
    }

    public float GetLowPassHeightAt(int xIndex, int samples)
    {
        return hmap.GetLowPassHeightDataAt(xIndex, samples) * hmap.stepScale.y;
    }

    public void GetPointAt(int xIndex, out Vector2 point)
	{
		point.x = xIndex * scale.x;
		point.y = hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
	}

    /// <summary>
    /// Near points lie at transform z minus the full drive width, far points at z 0, and middle
    /// points halfway between near and transform z. The float overloads below use interpolated
    /// heights for the same three depths.
    /// </summary>
    public Vector3 GetMiddlePointAt(int xIndex)
	{
		Vector3 p;
		p.x = xIndex * scale.x;
		p.y = hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
		p.z = transform.position.z - driveAreaWidth / 2f;
		return p;
	}

	public Vector3 GetFarPointAt(int xIndex)
	{
		Vector3 p;
		p.x = xIndex * scale.x;
		p.y = hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
		p.z = 0;
		return p;
	}

	public Vector3 GetNearPointAt(int xIndex)
	{
		Vector3 p;
		p.x = xIndex * scale.x;
		p.y = hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
		p.z = transform.position.z - driveAreaWidth;
		return p;
	}

    public Vector3 GetMiddlePointAt(float x)
    {
		return new Vector3(x, GetInterpolatedHeightAt(x), transform.position.z - driveAreaWidth / 2f);
    }

    public Vector3 GetFarPointAt(float x)
    {
		return new Vector3(x, GetInterpolatedHeightAt(x), 0);
    }

    public Vector3 GetNearPointAt(float x)
    {
		return new Vector3(x, GetInterpolatedHeightAt(x), transform.position.z - driveAreaWidth);
    }

    public Vector3 GetLapLinePosition(int lap, float offset = 0)
	{
		float x = GetLapLineX(lap);

		return GetMiddlePointAt(x + offset);
	}

    public float GetInterpolatedHeightAt(float xPos)
    {
        // Truncation picks the sample at or left of a positive xPos. For example, xPos 1.2 with
        // scale.x 0.5 uses samples 2 and 3 with mu 0.4.
        int indexOfFirstPoint = (int)(xPos / scale.x);
        int indexOfSecondPoint = indexOfFirstPoint + 1;

		// Positions before the first segment or past the last one return the end sample's height
		// without interpolation.
		if (indexOfFirstPoint < 0)
		{
			return hmap.heightData[0] * scale.y;
		}

        if (indexOfSecondPoint >= hmap.xsize)
        {
			return hmap.heightData[hmap.xsize - 1] * scale.y;
        }

        float mu = (xPos - indexOfFirstPoint * scale.x) / scale.x;

        float y2 = hmap.heightData[indexOfFirstPoint] * scale.y;
        float y3 = hmap.heightData[indexOfSecondPoint] * scale.y;

        return y2 + (y3 - y2) * mu;
    }

    // This is the column in the heightmap at the given position
    public int GetColumn(float xPos)
	{
		return (int)(xPos / scale.x);
	}

	public float FindLowestY()
	{
		int y = hmap.FindLowestY();
		return y * scale.y;
	}

	/// <summary>
	/// One plane per segment between adjacent samples, so plane i spans columns i and i+1;
	/// BuildPlanes fills the array.
	/// </summary>
	Plane2[] planes;

	public Plane2 GetPlaneAt(float xPos)
	{
		return planes[GetPlaneIndexAt(xPos)];
	}

    public Plane2 GetPlane(int index)
    {
        return planes[index];
    }
	
	public Plane2 CalculatePlaneWithRampAt(int xIndex, TrackRamp ramp)
	{
		Vector2 p1, p2;
		p1.x = xIndex * hmap.stepScale.x;
        // Uses ramp-adjusted heights at both ends so the plane follows the ramp shape rather than
        // the stored heights.
        p1.y = GetHeightWithRampAt(xIndex, ramp);
		p2.x = (xIndex + 1) * hmap.stepScale.x;
        p2.y = GetHeightWithRampAt(xIndex + 1, ramp);

        Plane2 plane;
		plane = new Plane2();
		plane.FromPoints(p1, p2);
		return plane;
	}

	public int GetPlaneIndexAt(float xPos)
	{
		// Positions outside the track clamp to the first or last plane.
		int plane = (int)(xPos / scale.x);

		if(plane < 0)
		{
			plane = 0;
		}
		else if(plane > planes.Length - 1)
		{
			plane = planes.Length - 1;
		}

		return plane;
	}

	private void BuildPlanes()
	{
		planes = new Plane2[hmap.xsize - 1];
		Vector2 p1, p2;

		for (int i = 0; i < hmap.xsize - 1; i++)
		{
			p1.x = i * hmap.stepScale.x;
			p1.y = hmap.heightData[i] * hmap.stepScale.y;
			p2.x = (i + 1) * hmap.stepScale.x;
			p2.y = hmap.heightData[i + 1] * hmap.stepScale.y;
			planes[i].FromPoints(p1, p2);
		}
	}
}
