// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        /// <summary>
        /// True whenever the renderer is enabled and its object is active, unlike Unity, where it
        /// means some camera currently sees it.
        /// </summary>
        public bool isVisible { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // Reading material gives this renderer its own copy of the shared one, made once.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = Instance(m_Materials[0]);
                return m_Materials[0];
            }
            set { sharedMaterial = value; }
        }

        Material Instance(Material m)
        {
            if (m != null && ReferenceEquals(m.m_InstancedFor, this)) return m;
            var c = new Material(m);
            if (m != null) c.name = m.name + " (Instance)";
            c.m_InstancedFor = this;
            return c;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];
        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
        public Color startColor { get; set; } = new Color(1, 1, 1, 1);
        public Color endColor { get; set; } = new Color(1, 1, 1, 1);
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
    }

    public sealed class TrailRenderer : Renderer
    {
        public void Clear() { }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Shared;
        Mesh m_Own;

        public Mesh sharedMesh { get { return m_Shared; } set { m_Shared = value; } }

        // Reading mesh gives this filter its own mesh (a copy of the shared one, or a new one).
        public Mesh mesh
        {
            get
            {
                if (m_Own != null && ReferenceEquals(m_Own, m_Shared)) return m_Own;
                m_Own = m_Shared == null ? new Mesh() : Object.Instantiate(m_Shared);
                if (m_Shared != null) m_Own.name = m_Shared.name + " Instance";
                m_Shared = m_Own;
                return m_Own;
            }
            set { m_Shared = m_Own = value; }
        }
    }

    public sealed class Projector : Behaviour
    {
        public Material material { get; set; }
        public float aspectRatio { get; set; } = 1f;
        public float orthographicSize { get; set; } = 2f;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class GUIText : Behaviour { }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public static class QualitySettings
    {
        static int s_Level = 5;
        public static string[] names { get { return new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" }; } }
        public static int GetQualityLevel() { return s_Level; }
        /// <summary>
        /// Only the clamped index is stored and applyExpensiveChanges is ignored; Unity also
        /// applies that level's settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { s_Level = Mathf.Clamp(index, 0, names.Length - 1); }
    }

    public static class Gizmos
    {
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Both overloads are empty, unlike Unity, which combines the static meshes under the root
        /// for batching.
        /// </summary>
        public static void Combine(GameObject staticBatchRoot) { }
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { }
    }

    internal static class BoundsUtil
    {
        // World-space box around local bounds seen through a transform.
        internal static Bounds Transform(Bounds local, Transform t)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(t.TransformPoint(c + p));
            }
            return b;
        }
    }
}

namespace UnityEngine.UI
{
    // The game only names this namespace in `using` lines.
    internal static class NamespaceMarker { }
}
