// Stand-in for the bike physics engine (namespaces VerletPhysics, VerletSandbox): plain replacement so the game's code runs; not the engine's code.
namespace VerletPhysics
{
    using System;
    using UnityEngine;

    public struct Vector2d
    {
        public double x;
        public double y;

        public Vector2d(double x, double y) { this.x = x; this.y = y; }

        public double length => Math.Sqrt(x * x + y * y);
        public Vector2d normalized { get { double l = length; return l > 1e-12 ? this / l : new Vector2d(0, 0); } }
        // Turned a quarter left: "up" for a vector pointing right.
        public Vector2d perpendicular => new Vector2d(-y, x);

        public static double Dot(Vector2d a, Vector2d b) => a.x * b.x + a.y * b.y;

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.x + b.x, a.y + b.y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.x - b.x, a.y - b.y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.x, -a.y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.x * s, a.y * s);
        public static Vector2d operator *(double s, Vector2d a) => new Vector2d(a.x * s, a.y * s);
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.x / s, a.y / s);

        public static explicit operator Vector2d(Vector2 v) => new Vector2d(v.x, v.y);
        public static implicit operator Vector2(Vector2d v) => new Vector2((float)v.x, (float)v.y);

        public override string ToString() => "(" + x + ", " + y + ")";
    }

    // The ground: sample i sits at (i * step.x, heights[i] * step.y), joined by straight segments.
    // Past either end the ground stays flat at the end sample's height. The array is kept by
    // reference, so later edits of the same array are felt.
    public class HeightMap
    {
        readonly int[] heights;
        readonly Vector2d step;

        public HeightMap(int[] heights, Vector2d stepScale)
        {
            this.heights = heights;
            step = stepScale;
        }

        Vector2d Point(int i)
        {
            int k = Math.Max(0, Math.Min(heights.Length - 1, i));
            return new Vector2d(i * step.x, heights[k] * step.y);
        }

        static Vector2d SegmentNormal(Vector2d a, Vector2d b) => (b - a).perpendicular.normalized;

        static Vector2d ClosestPoint(Vector2d a, Vector2d b, Vector2d p)
        {
            Vector2d ab = b - a;
            double t = Vector2d.Dot(p - a, ab) / Vector2d.Dot(ab, ab);
            return a + ab * Math.Max(0, Math.Min(1, t));
        }

        public double GetHeight(double x)
        {
            int i = (int)Math.Floor(x / step.x);
            Vector2d a = Point(i), b = Point(i + 1);
            return a.y + (b.y - a.y) * (x - a.x) / step.x;
        }

        // Pushes a circle out of the ground. Returns whether it touches the ground (within slop)
        // and the ground normal at the nearest touch.
        public bool Collide(ref Vector2d centre, double radius, double slop, out Vector2d normal)
        {
            normal = new Vector2d(0, 1);
            if (heights == null || heights.Length == 0)
                return false;

            // A centre that has got under the surface first goes back above the segment below it.
            int i = (int)Math.Floor(centre.x / step.x);
            if (centre.y < GetHeight(centre.x))
            {
                Vector2d a = Point(i), b = Point(i + 1);
                centre = ClosestPoint(a, b, centre) + SegmentNormal(a, b) * radius;
            }

            bool touching = false;
            double nearest = double.MaxValue;
            for (int pass = 0; pass < 2; pass++)
            {
                int first = (int)Math.Floor((centre.x - radius) / step.x) - 1;
                int last = (int)Math.Floor((centre.x + radius) / step.x) + 1;
                for (int k = first; k <= last; k++)
                {
                    Vector2d a = Point(k), b = Point(k + 1);
                    Vector2d p = ClosestPoint(a, b, centre);
                    Vector2d d = centre - p;
                    double dist = d.length;
                    if (dist >= radius + slop)
                        continue;
                    Vector2d n = dist > 1e-9 ? d / dist : SegmentNormal(a, b);
                    if (dist < radius)
                        centre = centre + n * (radius - dist);
                    if (pass == 1 && dist < nearest)
                    {
                        nearest = dist;
                        normal = n;
                    }
                    touching = true;
                }
            }
            return touching;
        }
    }

    public class VerletPoint
    {
        public Vector2d position;
        public Vector2d oldPosition;
        public Vector2d velocity;

        public Vector2 translation => position;

        public void Place(Vector2d p)
        {
            position = oldPosition = p;
            velocity = new Vector2d(0, 0);
        }
    }

    // Angles in radians; a wheel rolling to the right turns with a negative angular velocity.
    public class VerletWheel : VerletPoint
    {
        public double radius;
        public double angle;
        public double oldAngle;
        public double angularVelocity;

        public void FullStop()
        {
            oldPosition = position;
            velocity = new Vector2d(0, 0);
            angularVelocity = 0;
        }
    }

    public class WheelCollision
    {
        public bool inContact;
        public Vector2d normal = new Vector2d(0, 1);
    }
}

// Only imported by the game; the bike body lives in Drasania.BMX.
namespace VerletSandbox
{
    // The game only imports this namespace; a namespace needs a type to exist in an assembly.
    internal static class NamespaceMarker { }
}
