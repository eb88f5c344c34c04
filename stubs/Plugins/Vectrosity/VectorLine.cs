// Stand-in for Vectrosity (namespace Vectrosity): plain replacement that keeps the line's points and settings and draws nothing; not the library's code.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType { Continuous, Discrete, Points }

    public enum Joins { Fill, Weld, None }

    // A line over a list of points. The list passed in is the one the line uses (points3), so the
    // caller and the line see the same points. Curves and circles are computed; drawing is a no-op.
    public class VectorLine
    {
        public string name;
        public List<Vector3> points3;
        public Texture texture;
        public float lineWidth;
        public LineType lineType;
        public Joins joins;
        public Color color = Color.white;
        public Material material;
        public bool active = true;
        public Canvas canvas;

        public VectorLine(string name, List<Vector3> points, float width) : this(name, points, null, width, LineType.Discrete, Joins.None) { }
        public VectorLine(string name, List<Vector3> points, Texture texture, float width) : this(name, points, texture, width, LineType.Discrete, Joins.None) { }
        public VectorLine(string name, List<Vector3> points, float width, LineType lineType) : this(name, points, null, width, lineType, Joins.None) { }
        public VectorLine(string name, List<Vector3> points, Texture texture, float width, LineType lineType) : this(name, points, texture, width, lineType, Joins.None) { }
        public VectorLine(string name, List<Vector3> points, float width, LineType lineType, Joins joins) : this(name, points, null, width, lineType, joins) { }

        public VectorLine(string name, List<Vector3> points, Texture texture, float width, LineType lineType, Joins joins)
        {
            this.name = name;
            points3 = points ?? new List<Vector3>();
            // An empty list given with a capacity is a line of that many points.
            if (points3.Count == 0) while (points3.Count < points3.Capacity) points3.Add(Vector3.zero);
            this.texture = texture;
            lineWidth = width;
            this.lineType = lineType;
            this.joins = joins;
        }

        public static void Destroy(ref VectorLine line)
        {
            if (line != null) line.active = false;
            line = null;
        }

        public void SetCanvas(Canvas canvas) { SetCanvas(canvas, true); }
        public void SetCanvas(Canvas canvas, bool worldPositionStays) { this.canvas = canvas; }

        public void SetColor(Color color) { this.color = color; }

        public void Draw() { }
        public void Draw3DAuto() { }

        // curvePoints: anchor 1, control 1, anchor 2, control 2 (a cubic Bezier).
        public void MakeCurve(Vector3[] curvePoints, int segments)
        {
            var p0 = curvePoints[0]; var c0 = curvePoints[1]; var p1 = curvePoints[2]; var c1 = curvePoints[3];
            var pts = new List<Vector3>(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments, u = 1f - t;
                pts.Add(u * u * u * p0 + 3f * u * u * t * c0 + 3f * u * t * t * c1 + t * t * t * p1);
            }
            SetPath(pts);
        }

        public void MakeCircle(Vector3 origin, float radius)
        {
            int segments = lineType == LineType.Discrete ? Mathf.Max(points3.Count, points3.Capacity) / 2 : Mathf.Max(points3.Count, points3.Capacity) - 1;
            if (segments < 3) segments = 30;
            var pts = new List<Vector3>(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                float a = 2f * Mathf.PI * i / segments;
                pts.Add(origin + new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f));
            }
            SetPath(pts);
        }

        // Writes a path into points3: as is for a continuous line, as segment pairs for a discrete one.
        void SetPath(List<Vector3> path)
        {
            points3.Clear();
            if (lineType == LineType.Discrete)
            {
                for (int i = 0; i + 1 < path.Count; i++) { points3.Add(path[i]); points3.Add(path[i + 1]); }
            }
            else points3.AddRange(path);
        }

        // The point at the given distance along the line (clamped to its ends).
        public Vector3 GetPoint3D(float distance)
        {
            if (points3.Count == 0) return Vector3.zero;
            if (distance <= 0f) return points3[0];
            int step = lineType == LineType.Discrete ? 2 : 1;
            float walked = 0f;
            for (int i = 0; i + 1 < points3.Count; i += step)
            {
                var a = points3[i]; var b = points3[i + 1];
                float len = Vector3.Distance(a, b);
                if (walked + len >= distance && len > 0f) return Vector3.Lerp(a, b, (distance - walked) / len);
                walked += len;
            }
            return points3[points3.Count - 1];
        }
    }
}
