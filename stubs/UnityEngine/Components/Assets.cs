// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    // A dictionary owned by one object: Instantiate copies fields shallowly, so a clone that finds
    // a dictionary owned by another instance takes its own copy before using it.
    internal static class Owned
    {
        internal static Dictionary<K, V> Map<K, V>(Object self, ref Dictionary<K, V> map, ref int owner)
        {
            int id = self.GetInstanceID();
            if (map == null || owner != id)
            {
                map = map == null ? new Dictionary<K, V>() : new Dictionary<K, V>(map);
                owner = id;
            }
            return map;
        }
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        protected Texture() { }
        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
    }

    public class Texture2D : Texture
    {
        Color32[] m_Pixels;
        byte[] m_Encoded;   // bytes given to LoadImage, returned by EncodeToPNG while the pixels are untouched

        Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = Math.Max(0, width); m_Height = Math.Max(0, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        Color32[] Pixels
        {
            get
            {
                int n = m_Width * m_Height;
                if (m_Pixels == null || m_Pixels.Length != n) m_Pixels = new Color32[n];
                return m_Pixels;
            }
        }

        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            var p = Pixels;
            Array.Copy(colors, p, Math.Min(p.Length, colors.Length));
            m_Encoded = null;
        }
        /// <summary>
        /// Empty here, whereas Unity uploads the changed pixels to the GPU. This stub keeps pixels
        /// only in memory, so GetPixels32 sees SetPixels32 at once.
        /// </summary>
        public void Apply() { }

        public bool Resize(int width, int height)
        {
            m_Width = Math.Max(0, width); m_Height = Math.Max(0, height);
            m_Pixels = null; m_Encoded = null;
            return true;
        }

        // The image is not decoded: a PNG or JPEG keeps its bytes and takes the size from its header.
        public bool LoadImage(byte[] data) { return LoadImage(data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            int w, h;
            if (data == null || !ImageSize(data, out w, out h)) return false;
            // After a load, GetPixels32 here gives a zeroed array of the new size. Unity fills the
            // pixels with the decoded image.
            m_Width = w; m_Height = h; m_Pixels = null;
            m_Encoded = (byte[])data.Clone();
            return true;
        }

        static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    int marker = d[i + 1];
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        public byte[] EncodeToPNG()
        {
            // Unlike Unity, which re-encodes the current image, a loaded PNG comes back byte for
            // byte. After a JPEG load, the PNG holds only blank pixels, since nothing was decoded.
            if (m_Encoded != null && m_Encoded.Length > 8 && m_Encoded[0] == 0x89) return (byte[])m_Encoded.Clone();
            return Png.Encode(m_Width, m_Height, Pixels);
        }

        // Shelf packing: textures are laid out in rows, the atlas takes power-of-two sizes, pixels are copied.
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
        {
            var pos = new Vector2Int[textures.Length];
            int x = 0, y = 0, rowH = 0, usedW = 0;
            for (int i = 0; i < textures.Length; i++)
            {
                var t = textures[i];
                int w = t == null ? 0 : t.width, h = t == null ? 0 : t.height;
                if (x > 0 && x + w > maximumAtlasSize) { x = 0; y += rowH + padding; rowH = 0; }
                pos[i] = new Vector2Int(x, y);
                x += w + padding; rowH = Math.Max(rowH, h);
                usedW = Math.Max(usedW, x - padding);
            }
            // The atlas may grow past maximumAtlasSize, because only the row break uses it, and
            // makeNoLongerReadable is ignored. Unity instead scales the textures down so the atlas
            // stays within that size.
            int aw = NextPow2(usedW), ah = NextPow2(y + rowH);
            Resize(aw, ah);
            var dst = Pixels;
            var rects = new Rect[textures.Length];
            for (int i = 0; i < textures.Length; i++)
            {
                var t = textures[i];
                if (t == null) continue;
                var src = t.Pixels;
                for (int r = 0; r < t.height && pos[i].y + r < ah; r++)
                    Array.Copy(src, r * t.width, dst, (pos[i].y + r) * aw + pos[i].x, Math.Min(t.width, aw - pos[i].x));
                rects[i] = new Rect((float)pos[i].x / aw, (float)pos[i].y / ah, (float)t.width / aw, (float)t.height / ah);
            }
            return rects;
        }

        static int NextPow2(int v) { int p = 1; while (p < v) p <<= 1; return p; }

        struct Vector2Int { public int x, y; public Vector2Int(int x, int y) { this.x = x; this.y = y; } }
    }

    // Minimal PNG writer (RGBA, 8 bit, zlib stream from the runtime).
    internal static class Png
    {
        static uint[] s_Crc;

        internal static byte[] Encode(int w, int h, Color32[] px)
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)   // PNG rows go top down, texture rows bottom up
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) { raw.Position = 0; raw.CopyTo(zs); }

            var o = new MemoryStream();
            o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            Put(ihdr, 0, (uint)w); Put(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(o, "IHDR", ihdr);
            Chunk(o, "IDAT", z.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }

        static void Put(byte[] b, int i, uint v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }

        static void Chunk(Stream o, string type, byte[] data)
        {
            var head = new byte[8];
            Put(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            o.Write(head, 0, 8);
            o.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var c = new byte[4]; Put(c, 0, crc);
            o.Write(c, 0, 4);
        }

        internal static uint Crc(uint crc, byte[] b, int start, int count)
        {
            if (s_Crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_Crc = t;
            }
            for (int i = start; i < start + count; i++) crc = s_Crc[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public class RenderTexture : Texture
    {
        RenderTexture() : this(256, 256, 24) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format;
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        bool m_Created;
        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
    }

    public sealed class Sprite : Object { Sprite() { } }

    public sealed class Font : Object { Font() { } }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        Shader() { }
        public int renderQueue { get; internal set; } = 2000;

        /// <summary>
        /// Any name yields a shader, made on the first request and shared after that. Unity returns
        /// null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            Shader s;
            lock (s_Shaders)
                if (!s_Shaders.TryGetValue(name, out s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                int id;
                if (!s_Ids.TryGetValue(name ?? "", out id)) s_Ids[name ?? ""] = id = s_Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        Dictionary<int, object> m_Props;
        int m_PropsOwner;
        int m_RenderQueue = -1;
        internal Object m_InstancedFor;   // the renderer that made this copy through Renderer.material

        Material() { shader = Shader.Find("Standard"); }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if ((object)source == null) { shader = Shader.Find("Standard"); return; }
            shader = source.shader;
            name = source.name;
            m_RenderQueue = source.m_RenderQueue;
            if (source.m_Props != null) m_Props = new Dictionary<int, object>(source.m_Props);
            m_PropsOwner = GetInstanceID();
        }

        Dictionary<int, object> Props { get { return Owned.Map(this, ref m_Props, ref m_PropsOwner); } }

        public Shader shader { get; set; }
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (shader != null ? shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }

        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");
        static readonly int s_Color = Shader.PropertyToID("_Color");

        public Texture mainTexture { get { return GetTexture(s_MainTex); } set { SetTexture(s_MainTex, value); } }
        public Color color { get { return GetColor(s_Color); } set { SetColor(s_Color, value); } }

        T Get<T>(int id, T def) { object v; return Props.TryGetValue(id, out v) && v is T ? (T)v : def; }
        static int Id(string name) { return Shader.PropertyToID(name); }
        static int StId(int id) { return -id; }         // texture offsets/scales live under derived keys
        static int SclId(int id) { return -id - 0x40000000; }

        public void SetTexture(string name, Texture value) { SetTexture(Id(name), value); }
        public void SetTexture(int nameID, Texture value) { Props[nameID] = value; }
        public Texture GetTexture(int nameID) { return Get<Texture>(nameID, null); }

        public void SetFloat(string name, float value) { SetFloat(Id(name), value); }
        public void SetFloat(int nameID, float value) { Props[nameID] = value; }

        public void SetColor(string name, Color value) { SetColor(Id(name), value); }
        public void SetColor(int nameID, Color value) { Props[nameID] = value; }
        public Color GetColor(int nameID) { return Get(nameID, nameID == s_Color ? new Color(1, 1, 1, 1) : new Color(0, 0, 0, 0)); }

        public void SetTextureOffset(string name, Vector2 value) { SetTextureOffset(Id(name), value); }
        public void SetTextureOffset(int nameID, Vector2 value) { Props[StId(nameID)] = value; }
        public Vector2 GetTextureOffset(string name) { return GetTextureOffset(Id(name)); }
        public Vector2 GetTextureOffset(int nameID) { return Get(StId(nameID), new Vector2(0, 0)); }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0], m_Uv2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        int[] m_Triangles = new int[0];

        public Mesh() { }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        // Like Unity, the array properties hand out and take copies.
        public Vector3[] vertices { get { return Copy(m_Vertices); } set { m_Vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); } }
        public Vector2[] uv { get { return Copy(m_Uv); } set { m_Uv = Copy(value); } }
        public Vector2[] uv2 { get { return Copy(m_Uv2); } set { m_Uv2 = Copy(value); } }
        public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Copy(value); } }
        public Color32[] colors32
        {
            get { var r = new Color32[m_Colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i]; return r; }
            set { var c = new Color[value == null ? 0 : value.Length]; for (int i = 0; i < c.Length; i++) c[i] = value[i]; m_Colors = c; }
        }
        /// <summary>
        /// Indices are not checked against the vertex count here. Unity rejects triangles that
        /// reference missing vertices and logs an error.
        /// </summary>
        public int[] triangles { get { return Copy(m_Triangles); } set { m_Triangles = Copy(value); } }
        internal Vector3[] rawVertices { get { return m_Vertices; } }
        internal int[] rawTriangles { get { return m_Triangles; } }
        public Bounds bounds { get; set; }

        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Uv2 = new Vector2[0];
            m_Colors = new Color[0]; m_Triangles = new int[0]; bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                var f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public float length { get; internal set; }
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }
        public float length { get; internal set; }
    }
}
