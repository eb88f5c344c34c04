/*
 * Represents a 2D line in implicit form, normal·p + d = 0, built from two points or from a point
 * and a normal. It gives signed distances and solves one coordinate from the other.
 */
using System;
using System.Linq;
using UnityEngine;

public struct Plane2
{
	public Vector2 normal;
    public float d;	// distance from origin

    /// <summary>
    /// From (0,0) to (1,0), the normal is (0,1) and d is 0, so Distance((0,2)) is 2.
    /// </summary>
    public void FromPoints(Vector2 left, Vector2 right)
	{
		Vector2 edge = right - left;
		normal.Set(-edge.y, edge.x);
		normal.Normalize();
		d = -Vector2.Dot(normal, left);
	}
	
	public void FromPointNormal(Vector2 point, Vector2 normal)
	{
		this.normal = normal;
		d = -Vector2.Dot(normal, point);
	}
	
    public float Distance(Vector2 point)
	{
		return Vector2.Dot(normal, point) + d;
	}

    public float GetYAtX(float x)
    {
        if (normal.y == 0)
            return 0;
        else
        {
            return (-normal.x * x - d) / normal.y;
        }
    }

    public float GetXAtY(float y)
    {
        if (normal.x == 0)
            return 0;
        else
        {
            return (-normal.y*y - d)/normal.x;
        }
    }
}
