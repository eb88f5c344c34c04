/*
 * Stores a row of integer height samples and reshapes it for a multi-lap track. ExtendHeightMap
 * turns one lap's samples into a lead-in, repeated laps and a run-out, after which xsize equals
 * the new total length. The other members read, patch or summarise the flat array. Heights are raw
 * integers, and callers multiply them by stepScale.y to get world heights.
 */
using UnityEngine;
using System;

/// <summary>
/// Holds the integer height samples of a track and offers helpers
/// to read, extend and modify them.
/// </summary>

public class HeightMap
{
    public int[] heightData { get; set; }
	public int xsize { get; set; }
	public int ysize { get; set; }
    public Vector3 stepScale { get; set; }

	public void SetHeightData(int[] heightData, int xsize, int ysize)
	{
		this.heightData = heightData;
		this.xsize = xsize;
		this.ysize = ysize;
	}

	/// <summary>
	/// With tension 1, both tangents m0 and m1 are 0, so the result eases from y1 at mu 0 to y2 at
	/// mu 1 and ignores y0 and y3.
	/// </summary>
	private int HermiteInterpolate(double y0, double y1, double y2, double y3, double mu)
	{
		double mu2, mu3;
		double m0, m1;
		double a0, a1, a2, a3;
		double tension = 1.0;
		double bias = 0.0;

		mu2 = mu * mu;
		mu3 = mu2 * mu;
		m0  = (y1-y0)*(1+bias)*(1-tension)/2;
		m0 += (y2-y1)*(1-bias)*(1-tension)/2;
		m1  = (y2-y1)*(1+bias)*(1-tension)/2;
		m1 += (y3-y2)*(1-bias)*(1-tension)/2;
		a0 =  2*mu3 - 3*mu2 + 1;
		a1 = mu3 - 2*mu2 + mu;
		a2 = mu3 - mu2;
		a3 = -2*mu3 + 3*mu2;
		return (int)(a0*y1 + a1*m0 + a2*m1 + a3*y2);
	}

	/// <summary>
	/// Needs an xsize of at least 2. Each repeat is shifted by the lap's total rise so that laps
	/// join end to start. For example, samples {0,5,10} with start 2, times 2 and end 2 give {0,0,
	/// 0,5,10, 10,15,20, 20,20}.
	/// </summary>
	public void ExtendHeightMap(int start, int times, int end)
	{
		int totalSize = start + xsize * times + end;
		int[] oldHeights = heightData;

		int[] heights = new int[totalSize];

		int cur = 0;

		// First go through all the start
		for (; cur < start; cur++)
		{
			heights[cur] = oldHeights[0];
		}

		
        int extension = oldHeights[xsize - 1] - oldHeights[0];
        
            
        // Go through each extension
        for (int i = 0; i < times; i++)
        {
            // Go through each item
            for (int j = 0; j < xsize; j++)
            {
                heights[cur] = oldHeights[j] + (extension * i);
                ++cur;
            }
        }
        
		// Go through each item in the end
		for (int i = 0; i < end; i++)
		{
			double mu = (double)(i + 1) / end;

            // y1 and y2 are both the last sample, so the run-out stays level at the height the
            // final repeat ends on.
            heights[cur] = HermiteInterpolate(
				oldHeights[xsize - 2],
                oldHeights[xsize - 1],
                oldHeights[xsize - 1],
                oldHeights[xsize - 1],
                 
				mu) + (extension * (times - 1));
			++cur;
		}

		SetHeightData(heights, totalSize, ysize);
	}

    public int[] GetHeightData(int startIndex, int length)
    {
        // Clamps the range to the array end and returns null when startIndex is already past it.
        int lastIndex = Math.Min(startIndex + length - 1, heightData.Length - 1);

        if(startIndex <= lastIndex)
        {
            int newLength = lastIndex - startIndex + 1;
            int[] arr = new int[newLength];
            Array.Copy(heightData, startIndex, arr, 0, newLength);
            return arr;
        }

        return null;
    }

    public void SetHeightData(int startIndex, int[] data)
    {
        // Writes only the part of data that fits inside the array; the rest is dropped.
        int lastIndex = Math.Min(startIndex + data.Length - 1, heightData.Length - 1);

        if (startIndex <= lastIndex)
        {
            int newLength = lastIndex - startIndex + 1;
            Array.Copy(data, 0, heightData, startIndex, newLength);
        }
    }

    public float GetLowPassHeightDataAt(int xIndex, int samples)
    {
        // An even count rounds up to an odd window: samples 4 gives radius 2 and visits five
        // positions. Only indices 1 through Length - 1 are counted, and the result is 0 if none of
        // them fall in the window.
        int radius = samples / 2;
        int actualSamples = 0;
        float totalY = 0f;

        for (int i = xIndex - radius; i <= xIndex + radius; i++)
        {
            if(i > 0 && i < heightData.Length)
            {
                totalY += heightData[i];
                ++actualSamples;
            }
        }

        return actualSamples > 0 ? totalY / actualSamples : 0;
    }

    public int GetTrueHeightAtPoint(int x, int z)
	{
        return heightData[x + z * xsize];
	}

    public int FindLowestY()
    {
        if(heightData.Length == 0)
        {
            return 0;
        }

        int min = heightData[0];
        for (int i = 0; i < heightData.Length; ++i)
        {
            int y = heightData[i];
            if (y < min)
            {
                min = y;
            }
        }

        return min;
    }

    public void FindExtremeY(out float min, out float max, int ignoreAtStart = 0)
    {
        if(heightData.Length == 0)
        {
            min = 0;
            max = 0;
            return;
        }

        // ignoreAtStart must be a valid index; samples before it are left out of both results.
        min = max = heightData[ignoreAtStart];
        for (int i = ignoreAtStart; i < heightData.Length; ++i)
        {
            int y = heightData[i];
            min = Mathf.Min(min, y);
            max = Mathf.Max(max, y);
        }
    }
}
