// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        internal bool m_Destroying;
        string m_Name = "";

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_InstanceID; }

        internal bool IsAlive { get { return !m_Destroyed; } }

        public override int GetHashCode() { return m_InstanceID; }
        public override bool Equals(object other)
        {
            if (other == null) return !IsAlive;
            var o = other as Object;
            if ((object)o == null) return false;
            return ReferenceEquals(this, o);
        }
        public override string ToString() { return m_Destroyed ? "null" : name + " (" + GetType().FullName + ")"; }

        static bool Compare(Object a, Object b)
        {
            bool an = (object)a == null || a.m_Destroyed;
            bool bn = (object)b == null || b.m_Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object x, Object y) { return Compare(x, y); }
        public static bool operator !=(Object x, Object y) { return !Compare(x, y); }
        public static implicit operator bool(Object exists) { return !Compare(exists, null); }

        internal Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
            c.m_Destroyed = false;
            c.m_DestroyQueued = false;
            return c;
        }

        // ---- Instantiate
        public static Object Instantiate(Object original) { return Engine.Instantiate(original, null, false, null, null); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Instantiate(original, null, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Engine.Instantiate(original, parent, false, null, null); }

        // ---- Destroy
        public static void Destroy(Object obj) { Engine.Destroy(obj, 0f); }
        public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }
        /// <summary>
        /// allowDestroyingAssets is ignored here and the object is destroyed either way, whereas
        /// Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target) { Engine.DontDestroyOnLoad(target); }

        // ---- Find
        public static Object FindObjectOfType(Type type) { var a = Engine.FindObjects(type, false); return a.Count > 0 ? a[0] : null; }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Engine.FindObjects(typeof(T), false).ConvertAll(o => (T)o).ToArray(); }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        /// <summary>
        /// Unlike Unity, which leaves object reference fields of a new instance null, this stub
        /// fills its serialized fields with blank placeholder content before calling Awake and
        /// OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.RegisterLoose(so);
            Placeholders.Fill(so, null, 0);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }

    public class TextAsset : Object
    {
        string m_Text;
        byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; }
        public TextAsset(byte[] bytes) { m_Bytes = bytes ?? new byte[0]; }
        public string text { get { return m_Text ?? (m_Text = Engine.DecodeText(m_Bytes)); } }
        public byte[] bytes { get { return m_Bytes ?? (m_Bytes = Encoding.UTF8.GetBytes(m_Text)); } }
        public override string ToString() { return text; }
    }
}
