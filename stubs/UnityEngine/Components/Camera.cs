// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Nothing is drawn; the projection math (perspective and orthographic) is real and follows the
    // camera's transform, its viewport rect and the Screen (or target texture) size.
    public sealed class Camera : Behaviour
    {
        float m_Aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        internal Shader replacementShader;

        public float aspect
        {
            get { if (m_Aspect > 0f) return m_Aspect; var r = pixelRect; return r.height > 0 ? r.width / r.height : 1f; }
            set { m_Aspect = value; }
        }

        float TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        float TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        public Rect pixelRect
        {
            get
            {
                var r = rect; float w = TargetWidth, h = TargetHeight;
                float x0 = Mathf.Clamp01(r.xMin), y0 = Mathf.Clamp01(r.yMin), x1 = Mathf.Clamp01(r.xMax), y1 = Mathf.Clamp01(r.yMax);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        /// <summary>
        /// Unlike Unity, which gives null when no enabled camera carries the MainCamera tag, this
        /// stub then falls back to the first active and enabled camera it finds, so a caller that
        /// checks for null still gets a camera.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var c in Object.FindObjectsOfType<Camera>())
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (any == null) any = c;
                }
                return any;
            }
        }
        public static Camera[] allCameras
        {
            get { var l = new List<Camera>(); foreach (var c in Object.FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) l.Add(c); return l.ToArray(); }
        }

        /// <summary>
        /// Nothing is rendered: the body is empty, whereas Unity renders the camera's view at once.
        /// </summary>
        public void Render() { }
        /// <summary>
        /// Only the shader is kept and replacementTag is ignored; since nothing is drawn, the
        /// stored shader changes no output, unlike Unity, where it replaces object shaders by tag.
        /// </summary>
        public void SetReplacementShader(Shader shader, string replacementTag) { replacementShader = shader; }

        Vector3 Pos { get { return transform.position; } }
        Quaternion Rot { get { return transform.rotation; } }
        float TanHalfFov { get { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        // camera space here: x right, y up, z forward (distance in front of the camera)
        Vector3 ToLocal(Vector3 world) { return Quaternion.Inverse(Rot) * (world - Pos); }
        Vector3 ToWorld(Vector3 local) { return Pos + Rot * local; }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = ToLocal(position);
            float hx, hy;
            if (orthographic) { hy = orthographicSize; hx = hy * aspect; }
            else
            {
                float z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
                hy = z * TanHalfFov; hx = hy * aspect;
            }
            return new Vector3((l.x / hx + 1f) * 0.5f, (l.y / hy + 1f) * 0.5f, l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f, z = position.z;
            float hy = orthographic ? orthographicSize : z * TanHalfFov, hx = hy * aspect;
            return ToWorld(new Vector3(nx * hx, ny * hy, z));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.width == 0 ? 0 : (position.x - r.x) / r.width, r.height == 0 ? 0 : (position.y - r.y) / r.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }

        public Ray ViewportPointToRay(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            if (orthographic)
                return new Ray(ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)), Rot * Vector3.forward);
            float t = TanHalfFov;
            var dir = Rot * new Vector3(nx * t * aspect, ny * t, 1f);
            return new Ray(ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)), dir);
        }
        public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }

        // View matrix in Unity's convention: camera looks down -z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Vector3 r = Rot * Vector3.right, u = Rot * Vector3.up, f = Rot * Vector3.forward, p = Pos;
                var m = new Matrix4x4();
                m.m00 = r.x; m.m01 = r.y; m.m02 = r.z; m.m03 = -Vector3.Dot(r, p);
                m.m10 = u.x; m.m11 = u.y; m.m12 = u.z; m.m13 = -Vector3.Dot(u, p);
                m.m20 = -f.x; m.m21 = -f.y; m.m22 = -f.z; m.m23 = Vector3.Dot(f, p);
                m.m33 = 1f;
                return m;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, fa = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    float s = orthographicSize;
                    m.m00 = 1f / (s * aspect); m.m11 = 1f / s;
                    m.m22 = -2f / (fa - n); m.m23 = -(fa + n) / (fa - n); m.m33 = 1f;
                }
                else
                {
                    float c = 1f / TanHalfFov;
                    m.m00 = c / aspect; m.m11 = c;
                    m.m22 = -(fa + n) / (fa - n); m.m23 = -2f * fa * n / (fa - n); m.m32 = -1f;
                }
                return m;
            }
        }
    }
}
