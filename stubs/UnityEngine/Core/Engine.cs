// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    // Object registry and life cycle: components, activation, destruction, cloning, lookup.
    internal static class Engine
    {
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<Object> s_Loose = new List<Object>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<float, Object>> s_TimedDestroy = new List<KeyValuePair<float, Object>>();

        internal static void Register(GameObject g) { s_Objects.Add(g); }
        internal static void RegisterLoose(Object o) { s_Loose.Add(o); }

        internal static void Clear()
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (var g in s_Objects.ToArray())
                    if (!g.m_Destroyed && g.m_Transform.m_Parent == null) { any = true; DestroyNow(g); }
                foreach (var o in s_Loose.ToArray()) if (!o.m_Destroyed) { any = true; DestroyNow(o); }
                if (!any) break;
            }
            foreach (var g in s_Objects)
            {
                g.m_Destroyed = true;
                foreach (var c in g.m_Components) c.m_Destroyed = true;
            }
            foreach (var o in s_Loose) o.m_Destroyed = true;
            s_Objects.Clear(); s_Loose.Clear(); s_Behaviours.Clear(); s_ToWake.Clear(); s_Filling = 0; s_PendingDestroy.Clear(); s_TimedDestroy.Clear();
        }

        internal static List<GameObject> SceneObjects()
        {
            var l = new List<GameObject>(s_Objects.Count);
            foreach (var g in s_Objects) if (!g.m_Destroyed && !IsAsset(g)) l.Add(g);
            return l;
        }
        internal static List<GameObject> SceneRoots()
        {
            var l = new List<GameObject>();
            foreach (var g in s_Objects) if (!g.m_Destroyed && g.m_Transform.m_Parent == null && !g.m_IsAsset) l.Add(g);
            return l;
        }

        internal static bool IsAsset(GameObject g)
        {
            for (var t = g.m_Transform; t != null; t = t.m_Parent) if (t.m_GameObject.m_IsAsset) return true;
            return false;
        }

        internal static List<GameObject> Hierarchy(GameObject g)
        {
            var l = new List<GameObject>();
            AddHierarchy(g.m_Transform, l);
            return l;
        }
        static void AddHierarchy(Transform t, List<GameObject> l)
        {
            l.Add(t.m_GameObject);
            foreach (var c in t.m_Children) AddHierarchy(c, l);
        }

        // ---- lookup
        internal static void Collect(GameObject g, Type type, List<Component> l, bool recursive, bool includeInactive)
        {
            if (!includeInactive && recursive && !g.activeChain) return;
            foreach (var c in g.m_Components) if (c.IsAlive && type.IsInstanceOfType(c)) l.Add(c);
            if (recursive) foreach (var ch in g.m_Transform.m_Children.ToArray()) Collect(ch.m_GameObject, type, l, true, includeInactive);
        }
        internal static void Collect<T>(GameObject g, List<T> l, bool recursive, bool includeInactive)
        {
            if (!includeInactive && recursive && !g.activeChain) return;
            foreach (var c in g.m_Components) if (c.IsAlive && c is T t) l.Add(t);
            if (recursive) foreach (var ch in g.m_Transform.m_Children.ToArray()) Collect(ch.m_GameObject, l, true, includeInactive);
        }

        internal static List<Object> FindObjects(Type type, bool all)
        {
            var l = new List<Object>();
            foreach (var g in s_Objects.ToArray())
            {
                if (g.m_Destroyed) continue;
                if (!all && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) l.Add(g);
                foreach (var c in g.m_Components) if (c.IsAlive && type.IsInstanceOfType(c)) l.Add(c);
            }
            foreach (var o in s_Loose) if (o.IsAlive && type.IsInstanceOfType(o)) l.Add(o);
            return l;
        }

        internal static GameObject FindGameObject(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var r in SceneRoots())
                {
                    if (r.name != parts[0]) continue;
                    var t = parts.Length > 1 ? r.m_Transform.Find(parts[1]) : r.m_Transform;
                    if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (var g in s_Objects) if (!g.m_Destroyed && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        static readonly Dictionary<string, Type> s_TypeByName = new Dictionary<string, Type>();
        static int s_AssemblyCount = -1;

        static bool IsSystem(string an)
        {
            return an.StartsWith("System", StringComparison.Ordinal) || an.StartsWith("Microsoft", StringComparison.Ordinal) || an == "mscorlib" || an == "netstandard"
                || an.StartsWith("xunit", StringComparison.Ordinal) || an.StartsWith("testhost", StringComparison.Ordinal) || an.StartsWith("NuGet", StringComparison.Ordinal);
        }

        static void LoadReferences()
        {
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                if (a.IsDynamic || !seen.Add(a.GetName().Name)) continue;
                if (IsSystem(a.GetName().Name)) continue;
                foreach (var r in a.GetReferencedAssemblies())
                {
                    if (IsSystem(r.Name) || seen.Contains(r.Name)) continue;
                    try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                }
            }
        }

        internal static Type FindTypeByName(string name, Type baseType)
        {
            var key = baseType.FullName + ":" + name;
            Type found;
            if (s_TypeByName.TryGetValue(key, out found) && (found != null || s_AssemblyCount == AppDomain.CurrentDomain.GetAssemblies().Length)) return found;
            LoadReferences();
            var all = AppDomain.CurrentDomain.GetAssemblies();
            s_AssemblyCount = all.Length;
            var asms = new List<Assembly>();
            foreach (var asm in all)
            {
                if (asm.IsDynamic || IsSystem(asm.GetName().Name)) continue;
                if (Cloner.IsStandIn(asm)) asms.Add(asm); else asms.Insert(0, asm);
            }
            foreach (var asm in asms)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null || t.IsAbstract || t.IsGenericTypeDefinition || !baseType.IsAssignableFrom(t)) continue;
                    if (t.Name == name || t.FullName == name) { found = t; break; }
                }
                if (found != null) break;
            }
            s_TypeByName[key] = found;
            return found;
        }

        internal static string DecodeText(byte[] b)
        {
            if (b == null) return "";
            using (var r = new System.IO.StreamReader(new System.IO.MemoryStream(b), Encoding.UTF8, true)) return r.ReadToEnd();
        }

        // ---- components and activation
        static bool IsComponentType(Type t) { return t != null && typeof(Component).IsAssignableFrom(t); }

        internal static Component AddComponent(GameObject g, Type type, int depth)
        {
            // A destroyed target gives null here. In Unity, calling AddComponent on a destroyed
            // GameObject throws MissingReferenceException.
            if (g == null || g.m_Destroyed) return null;
            if (!IsComponentType(type) || type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent asking for invalid type " + (type == null ? "null" : type.Name));
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return Transform.Replace(g, type);
            // This stub never checks DisallowMultipleComponent, so a second instance of such a
            // type is added alongside the first. Unity refuses to add it.
            foreach (var req in RequiredComponents(type))
                if (req != type && IsComponentType(req) && !req.IsAbstract && g.FindComponent(req) == null) AddComponent(g, req, depth);
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            catch (Exception e) { Debug.LogException(e); return null; }
            c.m_GameObject = g;
            g.m_Components.Add(c);
            // Blank content is all there before any of it wakes up, as a scene or prefab is deserialized whole.
            int at = s_ToWake.Count;
            s_Filling++;
            try
            {
                Placeholders.Fill(c, g, depth);
                PrefabContent.Apply(c);
            }
            finally { s_Filling--; }
            s_ToWake.Insert(at, c);
            if (s_Filling > 0) return c;
            var wake = s_ToWake.ToArray();
            s_ToWake.Clear();
            foreach (var w in wake) if (!w.m_Destroyed && w.m_GameObject.activeInHierarchy) Wake(w);
            return c;
        }

        static int s_Filling;
        static readonly List<Component> s_ToWake = new List<Component>();

        static readonly Dictionary<Type, List<Type>> s_Required = new Dictionary<Type, List<Type>>();
        static List<Type> RequiredComponents(Type type)
        {
            List<Type> l;
            if (s_Required.TryGetValue(type, out l)) return l;
            l = new List<Type>();
            foreach (var a in type.GetCustomAttributes(true))
            {
                var at = a.GetType();
                if (at.Name != "RequireComponent" && at.Name != "RequireComponentAttribute") continue;
                foreach (var f in at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.FieldType == typeof(Type)) { var v = f.GetValue(a) as Type; if (v != null && !l.Contains(v)) l.Add(v); }
                foreach (var p in at.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (p.PropertyType == typeof(Type) && p.GetIndexParameters().Length == 0) { var v = p.GetValue(a) as Type; if (v != null && !l.Contains(v)) l.Add(v); }
            }
            s_Required[type] = l;
            return l;
        }

        // Awake (once) and OnEnable for a component of a live object.
        static void Wake(Component c)
        {
            var g = c.m_GameObject;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                var mb = c as MonoBehaviour;
                if (mb != null)
                {
                    s_Behaviours.Add(mb);
                    Messages.Call(mb, "Awake");
                }
            }
            var b = c as Behaviour;
            if (b != null && b.m_Enabled && !b.m_Destroyed && g.activeInHierarchy) DoEnable(b);
        }

        internal static void DoEnable(Behaviour b)
        {
            if (b.m_EnabledCalled) return;
            b.m_EnabledCalled = true;
            if (b is MonoBehaviour) Messages.Call(b, "OnEnable");
            else if (b is Animator) ((Animator)b).Enabled();
        }
        internal static void DoDisable(Behaviour b)
        {
            if (!b.m_EnabledCalled) return;
            b.m_EnabledCalled = false;
            if (b is MonoBehaviour) Messages.Call(b, "OnDisable");
        }

        internal static void ParentChanged(GameObject g)
        {
            if (g != null && !g.m_Destroyed) PropagateActive(g);
        }

        internal static void PropagateActive(GameObject root)
        {
            foreach (var g in Hierarchy(root))
            {
                if (g.m_Destroyed) continue;
                bool live = g.activeInHierarchy;
                if (live == g.m_WasLive) continue;
                g.m_WasLive = live;
                if (live)
                {
                    foreach (var c in g.m_Components.ToArray())
                    {
                        if (c.m_Destroyed || !g.activeInHierarchy) break;
                        Wake(c);
                    }
                }
                else
                {
                    foreach (var c in g.m_Components.ToArray())
                    {
                        var b = c as Behaviour;
                        if (b != null && !b.m_Destroyed) DoDisable(b);
                        var mb = c as MonoBehaviour;
                        if (mb != null) Scheduler.StopAll(mb);
                    }
                }
            }
        }

        // ---- destruction
        internal static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
                return;
            }
            if (t > 0f) { s_TimedDestroy.Add(new KeyValuePair<float, Object>(Time.time + t, obj)); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_PendingDestroy.Add(obj);
        }

        internal static void ProcessTimedDestroys()
        {
            for (int i = 0; i < s_TimedDestroy.Count; i++)
            {
                if (s_TimedDestroy[i].Key > Time.time) continue;
                var o = s_TimedDestroy[i].Value;
                s_TimedDestroy.RemoveAt(i--);
                Destroy(o, 0f);
            }
        }

        internal static void ProcessPendingDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                var batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void Compact()
        {
            s_Objects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Loose.RemoveAll(o => o.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed || obj.m_Destroying) return;
            obj.m_Destroying = true;
            try
            {
                var g = obj as GameObject;
                var c = obj as Component;
                if (g != null) DestroyGameObject(g);
                else if (c != null)
                {
                    if (c is Transform) { obj.m_Destroying = false; DestroyNow(c.m_GameObject); return; }
                    obj.m_Destroying = false;
                    DestroyComponent(c, true);
                }
                else
                {
                    if (obj is ScriptableObject) { Messages.Call(obj, "OnDisable"); Messages.Call(obj, "OnDestroy"); }
                    obj.m_Destroyed = true;
                }
            }
            finally { obj.m_Destroying = false; }
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = Hierarchy(root);
            foreach (var g in all)
            {
                if (g.m_Destroyed) continue;
                g.m_Destroying = true;
                if (g.m_WasLive)
                    foreach (var c in g.m_Components.ToArray()) { var b = c as Behaviour; if (b != null) DoDisable(b); }
            }
            foreach (var g in all)
            {
                if (g.m_Destroyed) continue;
                foreach (var c in g.m_Components.ToArray()) if (!(c is Transform)) DestroyComponent(c, false);
            }
            var p = root.m_Transform.m_Parent;
            if (p != null) p.m_Children.Remove(root.m_Transform);
            foreach (var g in all)
            {
                g.m_Transform.m_Destroyed = true;
                g.m_Destroyed = true;
                g.m_Destroying = false;
                g.m_WasLive = false;
            }
        }

        static void DestroyComponent(Component c, bool alone)
        {
            if (c.m_Destroyed || c.m_Destroying) return;
            c.m_Destroying = true;
            var b = c as Behaviour;
            if (b != null) DoDisable(b);
            var mb = c as MonoBehaviour;
            if (mb != null)
            {
                Scheduler.StopAll(mb);
                mb.m_Invokes.Clear();
                if (mb.m_Awoken) Messages.Call(mb, "OnDestroy");
            }
            c.m_Destroyed = true;
            c.m_Destroying = false;
            if (alone && c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject;
            if (g == null && target is Component) g = ((Component)target).m_GameObject;
            if (g == null) return;
            if (g.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            // This stub only sets a flag that DestroySceneRoots reads, so the object still shows
            // up in SceneRoots. Unity also moves the object into its separate DontDestroyOnLoad
            // scene.
            g.m_DontDestroy = true;
        }

        internal static void DestroySceneRoots()
        {
            foreach (var g in SceneRoots()) if (!g.m_DontDestroy) DestroyNow(g);
        }

        // ---- Instantiate
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if ((object)original == null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var clone = CloneTree(srcGo, map, pairs);
            clone.name = srcGo.name + "(Clone)";
            foreach (var kv in pairs) Cloner.CopyFields(kv.Key, kv.Value, map);

            var st = srcGo.m_Transform; var ct = clone.m_Transform;
            if (parent != null && !parent.m_Destroyed)
            {
                ct.m_Parent = parent;
                parent.m_Children.Add(ct);
                if (worldStays && pos == null) { ct.rotation = st.rotation; ct.position = st.position; }
            }
            else if (pos == null)
            {
                ct.localRotation = st.rotation; ct.localPosition = st.position;
            }
            if (pos != null) { ct.rotation = rot.Value; ct.position = pos.Value; }

            var tree = Hierarchy(clone);
            foreach (var g in tree) { g.m_IsAsset = false; g.m_WasLive = false; }
            PropagateActive(clone);

            Object result;
            return map.TryGetValue(original, out result) ? result : clone;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var g = new GameObject(src.name, true);
            g.m_ActiveSelf = src.m_ActiveSelf;
            g.m_IsPlaceholder = src.m_IsPlaceholder;
            g.layer = src.layer; g.tag = src.tag; g.isStatic = src.isStatic;
            var st = src.m_Transform; var t = g.m_Transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (st.GetType() != typeof(Transform))
            {
                t = Transform.Replace(g, st.GetType());
                if (st is RectTransform) ((RectTransform)t).CopyRect((RectTransform)st);
            }
            map[src] = g; map[st] = t;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || !c.IsAlive) continue;
                Component nc;
                try { nc = (Component)Activator.CreateInstance(c.GetType(), true); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); continue; }
                nc.m_GameObject = g;
                var b = c as Behaviour;
                if (b != null) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                g.m_Components.Add(nc);
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (var ch in st.m_Children.ToArray())
            {
                if (!ch.m_GameObject.IsAlive) continue;
                var cc = CloneTree(ch.m_GameObject, map, pairs);
                cc.m_Transform.m_Parent = t;
                t.m_Children.Add(cc.m_Transform);
            }
            return g;
        }

        static Object CloneAsset(Object original)
        {
            var map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            var c = original.CloneShallow();
            map[original] = c;
            Cloner.CopyFields(original, c, map);
            c.name = original.name + "(Clone)";
            RegisterLoose(c);
            return c;
        }
    }

    internal sealed class ReferenceComparer : IEqualityComparer<object>, IEqualityComparer<Object>
    {
        internal static readonly ReferenceComparer Instance = new ReferenceComparer();
        public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
        public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
        public int GetHashCode(Object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    }

    // Which fields Unity would serialize, and field copying for Instantiate.
    internal static class Cloner
    {
        static readonly Type[] s_EngineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<string> s_StandIn = new HashSet<string> { "UnityEngine", "Plugins", "Physics", "Server" };

        static readonly Dictionary<Assembly, bool> s_StandInCache = new Dictionary<Assembly, bool>();
        static readonly Dictionary<FieldInfo, bool> s_Serialized = new Dictionary<FieldInfo, bool>();

        internal static bool IsStandIn(Assembly a)
        {
            bool r;
            if (s_StandInCache.TryGetValue(a, out r)) return r;
            var n = a.GetName().Name;
            r = s_StandIn.Contains(n) || n.StartsWith("Stubs", StringComparison.Ordinal);
            s_StandInCache[a] = r;
            return r;
        }

        // instance fields declared below the engine base classes
        internal static FieldInfo[] Fields(Type type)
        {
            FieldInfo[] r;
            if (s_Fields.TryGetValue(type, out r)) return r;
            var l = new List<FieldInfo>();
            for (var t = type; t != null && Array.IndexOf(s_EngineBases, t) < 0 && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    l.Add(f);
            r = l.ToArray();
            s_Fields[type] = r;
            return r;
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            bool r;
            if (s_Serialized.TryGetValue(f, out r)) return r;
            r = ComputeSerialized(f);
            s_Serialized[f] = r;
            return r;
        }

        static bool ComputeSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (f.IsPublic) return true;
            foreach (var a in f.GetCustomAttributesData())
            {
                var n = a.AttributeType.Name;
                if (n == "SerializeField" || n == "SerializeFieldAttribute" || n == "SerializeReference" || n == "SerializeReferenceAttribute") return true;
            }
            return false;
        }

        internal static bool IsSerializableClass(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer) return false;
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsAbstract || t.IsInterface || t.ContainsGenericParameters) return false;
            var ns = t.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)) return false;
            if (t.IsSerializable) return true;
            if (t.Assembly == typeof(Object).Assembly && !t.IsValueType)
            {
                var n = t.Name;
                return n == "AnimationCurve" || n == "Gradient" || n == "RectOffset" || n == "GUIStyle" || n.StartsWith("UnityEvent", StringComparison.Ordinal);
            }
            return false;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map) { CopyFields(src, dst, map, 0); }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(src.GetType()))
            {
                if (f.IsLiteral || f.IsStatic) continue;
                bool standIn = IsStandIn(f.DeclaringType.Assembly);
                bool ser = IsSerialized(f);
                if (!ser && !standIn) continue;
                if (f.IsInitOnly && !standIn) continue;
                var v = f.GetValue(src);
                try { f.SetValue(dst, CopyValue(v, map, true, depth)); } catch (Exception) { }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, bool deep, int depth)
        {
            if (v == null) return null;
            var o = v as Object;
            if ((object)o != null) { Object m; return map.TryGetValue(o, out m) ? m : o; }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (depth > 10) return v;
            var arr = v as Array;
            if (arr != null && arr.Rank == 1)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map, deep, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var e in src) nl.Add(CopyValue(e, map, deep, depth + 1));
                return nl;
            }
            // A [SerializeReference] field is deep-copied like a [SerializeField] one. So two
            // fields that share one instance end up holding two separate copies, whereas Unity
            // keeps such references pointing at one shared copy in the clone.
            if (deep && IsSerializableClass(t))
            {
                object copy;
                if (t.IsValueType) copy = v;   // already a boxed copy
                else
                {
                    try { copy = Activator.CreateInstance(t, true); } catch (Exception) { return v; }
                }
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            // Any other object, such as a Dictionary in a public field or a class without
            // [Serializable], reaches the clone as the same instance the original holds. Unity
            // does not serialize such fields, so its clone keeps whatever its constructor created.
            return v;
        }
    }
}
