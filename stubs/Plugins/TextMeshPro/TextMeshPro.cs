// Stand-in for TextMesh Pro (namespace TMPro): plain replacement that keeps the text and its settings; not the library's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace TMPro
{
    // Base of the text components: keeps text, colour and size; metrics are estimated from the
    // visible characters and the font size.
    public abstract class TMP_Text : MonoBehaviour
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected Color m_fontColor = Color.white;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMax = 72f;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        public virtual Color color { get { return m_fontColor; } set { m_fontColor = value; } }

        public float fontSizeMax { get { return m_fontSizeMax; } set { m_fontSizeMax = value; } }

        public RectTransform rectTransform
        {
            get
            {
                var rt = transform as RectTransform;
                if (rt == null)
                {
                    // A text object's transform is a RectTransform, 20 x 5 by default.
                    rt = gameObject.AddComponent<RectTransform>();
                    rt.sizeDelta = new Vector2(20f, 5f);
                }
                return rt;
            }
        }

        // Size of one line and of an average glyph in the text's units.
        internal float lineHeight { get { return m_fontSize * 0.12f; } }
        internal float glyphWidth { get { return m_fontSize * 0.06f; } }

        public float preferredHeight { get { return GetPreferredValues(m_text).y; } }

        public Vector2 GetPreferredValues(string text)
        {
            var lines = VisibleLines(text);
            int longest = 0;
            foreach (var l in lines) if (l.Length > longest) longest = l.Length;
            return new Vector2(longest * glyphWidth, lines.Count * lineHeight);
        }

        // The text split into lines with rich-text tags removed; a <sprite> tag counts as one glyph.
        internal static List<string> VisibleLines(string text)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<')
                {
                    int end = text.IndexOf('>', i);
                    if (end > i)
                    {
                        if (string.Compare(text, i + 1, "sprite", 0, 6, true) == 0) sb.Append('\u25A0');
                        i = end;
                        continue;
                    }
                }
                if (c == '\n') { lines.Add(sb.ToString()); sb.Clear(); continue; }
                if (c != '\r') sb.Append(c);
            }
            lines.Add(sb.ToString());
            return lines;
        }

        public virtual void ForceMeshUpdate() { }
    }

    // The 3-D text component: ForceMeshUpdate builds one quad per visible glyph into mesh.
    public class TextMeshPro : TMP_Text
    {
        public Mesh mesh { get { return OwnMesh.Of(this); } }

        public override void ForceMeshUpdate()
        {
            var lines = VisibleLines(m_text);
            var size = GetPreferredValues(m_text);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            float h = lineHeight, w = glyphWidth;
            for (int li = 0; li < lines.Count; li++)
            {
                float top = size.y * 0.5f - li * h;
                float left = -lines[li].Length * w * 0.5f;
                for (int ci = 0; ci < lines[li].Length; ci++)
                {
                    if (char.IsWhiteSpace(lines[li][ci])) continue;
                    float x = left + ci * w;
                    int v = vertices.Count;
                    vertices.Add(new Vector3(x, top - h, 0f));
                    vertices.Add(new Vector3(x, top, 0f));
                    vertices.Add(new Vector3(x + w, top, 0f));
                    vertices.Add(new Vector3(x + w, top - h, 0f));
                    triangles.Add(v); triangles.Add(v + 1); triangles.Add(v + 2);
                    triangles.Add(v + 2); triangles.Add(v + 3); triangles.Add(v);
                }
            }
            var m = mesh;
            m.Clear();
            m.vertices = vertices.ToArray();
            m.triangles = triangles.ToArray();
            m.RecalculateBounds();
        }
    }

    // Holds the glyphs that come from a fallback font; the stand-in has no fallback fonts, so
    // its mesh stays empty.
    public class TMP_SubMesh : MonoBehaviour
    {
        public Mesh mesh { get { return OwnMesh.Of(this); } }
    }

    // One mesh per component, kept outside the component so that a clone made by Instantiate
    // gets a mesh of its own.
    static class OwnMesh
    {
        static readonly ConditionalWeakTable<Component, Mesh> s_Meshes = new ConditionalWeakTable<Component, Mesh>();

        internal static Mesh Of(Component c) { return s_Meshes.GetValue(c, k => new Mesh()); }
    }
}
