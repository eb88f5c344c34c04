// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Message methods (Awake, Update, OnClick, ...) found by reflection and cached per type.
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, Dictionary<string, MethodInfo[]>> s_Cache = new Dictionary<Type, Dictionary<string, MethodInfo[]>>();

        // [0] = parameterless, [1] = one parameter (most derived first)
        internal static MethodInfo[] Find(Type type, string name)
        {
            Dictionary<string, MethodInfo[]> byName;
            if (!s_Cache.TryGetValue(type, out byName)) s_Cache[type] = byName = new Dictionary<string, MethodInfo[]>();
            MethodInfo[] r;
            if (byName.TryGetValue(name, out r)) return r;
            r = new MethodInfo[2];
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    int n = m.GetParameters().Length;
                    if (n < 2 && r[n] == null) r[n] = m;
                }
            }
            if (r[0] == null && r[1] == null) r = null;
            byName[name] = r;
            return r;
        }

        internal static object Invoke(object target, MethodInfo m, object[] args)
        {
            try
            {
                var r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
                var en = r as IEnumerator;
                var mb = target as MonoBehaviour;
                if (en != null && mb != null && m.Name != "GetEnumerator") return Scheduler.Start(mb, en, m.Name);
                return r;
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
                return null;
            }
        }

        // Call a parameterless message if the object has it.
        internal static bool Call(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null || m[0] == null) return false;
            Invoke(target, m[0], null);
            return true;
        }

        internal static bool Call(object target, string name, object arg)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return false;
            if (m[1] != null) Invoke(target, m[1], new[] { arg });
            else Invoke(target, m[0], null);
            return true;
        }

        static bool TryDeliver(Component c, string name, object value, bool hasValue)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return false;
            if (hasValue && m[1] != null && Accepts(m[1].GetParameters()[0].ParameterType, value))
                Invoke(c, m[1], new[] { value });
            else if (m[0] != null)
                Invoke(c, m[0], null);
            else if (m[1] != null)
            {
                var pt = m[1].GetParameters()[0];
                object arg = hasValue ? value : (pt.HasDefaultValue ? pt.DefaultValue : (pt.ParameterType.IsValueType ? Activator.CreateInstance(pt.ParameterType) : null));
                if (!Accepts(pt.ParameterType, arg))
                {
                    Debug.LogError("Failed to call function " + name + " of class " + c.GetType().Name + ": the argument does not match");
                    return true;
                }
                Invoke(c, m[1], new[] { arg });
            }
            return true;
        }

        static bool Accepts(Type t, object v)
        {
            if (v == null) return !t.IsValueType || Nullable.GetUnderlyingType(t) != null;
            return t.IsInstanceOfType(v);
        }

        static int SendTo(GameObject g, string name, object value, bool hasValue)
        {
            if (g == null || g.m_Destroyed || !g.activeInHierarchy) return 0;
            int n = 0;
            foreach (var c in g.m_Components.ToArray())
                if (c is MonoBehaviour && c.IsAlive && TryDeliver(c, name, value, hasValue)) n++;
            return n;
        }

        internal static void Send(GameObject g, string name, object value, bool hasValue, SendMessageOptions options)
        {
            int n = SendTo(g, name, value, hasValue);
            if (n == 0 && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + name + " has no receiver!");
        }
    }

    // Blank content for fields Unity would have deserialized, as if from a scene with no content.
    internal static class Placeholders
    {
        internal const int MaxDepth = 4;

        /// <summary>
        /// Unity leaves an unassigned object reference field null after deserializing. This stub
        /// instead gives each serialized field that is null blank content: an empty string, array
        /// or list; a new blank child GameObject or component, or a matching component found on the
        /// owner or one of its parents; or a new ScriptableObject or other Object. Nested content
        /// goes at most MaxDepth (4) levels deep.
        /// </summary>
        internal static void Fill(object target, GameObject owner, int depth)
        {
            if (target == null) return;
            foreach (var f in Cloner.Fields(target.GetType()))
            {
                if (!Cloner.IsSerialized(f)) continue;
                if (Cloner.IsStandIn(f.DeclaringType.Assembly)) continue;
                try { FillField(target, f, owner, depth); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
            }
        }

        static void FillField(object target, FieldInfo f, GameObject owner, int depth)
        {
            var ft = f.FieldType;
            var v = f.GetValue(target);
            if (v != null)
            {
                if (!(v is Object) && depth < MaxDepth && Cloner.IsSerializableClass(v.GetType()) && !Cloner.IsStandIn(v.GetType().Assembly))
                {
                    Fill(v, owner, depth + 1);
                    if (ft.IsValueType) f.SetValue(target, v);
                }
                return;
            }
            if (ft == typeof(string)) { f.SetValue(target, ""); return; }
            if (ft.IsArray) { if (ft.GetArrayRank() == 1) f.SetValue(target, Array.CreateInstance(ft.GetElementType(), 0)); return; }
            if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) { f.SetValue(target, Activator.CreateInstance(ft)); return; }
            if (ft.IsAbstract || ft.IsInterface || ft.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(ft)) return;
            // A field named for a prefab holds an asset of its own, not a live scene object (nor a child one).
            bool prefab = f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
            if (ft == typeof(GameObject))
            {
                if (depth < MaxDepth) f.SetValue(target, NewChild(owner, f.Name, prefab));
                return;
            }
            if (typeof(Component).IsAssignableFrom(ft))
            {
                // A reference to a component that the object or one of its parents carries (a card's menu) points there;
                // every object carries a Transform, so a Transform field gets its blank child.
                for (var t = owner == null || typeof(Transform).IsAssignableFrom(ft) ? null : owner.m_Transform; t != null; t = t.m_Parent)
                {
                    var up = t.m_GameObject.FindComponent(ft);
                    if (up != null && !ReferenceEquals(up, target)) { f.SetValue(target, up); return; }
                }
                if (depth >= MaxDepth) return;
                var child = NewChild(owner, f.Name, prefab);
                var c = ft == typeof(Transform) ? child.m_Transform : Engine.AddComponent(child, ft, depth + 1);
                f.SetValue(target, c);
                return;
            }
            if (typeof(Object).IsAssignableFrom(ft))
            {
                if (typeof(ScriptableObject).IsAssignableFrom(ft))
                {
                    if (depth >= MaxDepth) return;
                    var so = (ScriptableObject)Activator.CreateInstance(ft, true);
                    so.name = f.Name;
                    Engine.RegisterLoose(so);
                    Fill(so, null, depth + 1);
                    Messages.Call(so, "Awake");
                    Messages.Call(so, "OnEnable");
                    f.SetValue(target, so);
                    return;
                }
                var o = (Object)Activator.CreateInstance(ft, true);
                o.name = f.Name;
                f.SetValue(target, o);
                return;
            }
            if (depth < MaxDepth && Cloner.IsSerializableClass(ft))
            {
                object inst;
                try { inst = Activator.CreateInstance(ft, true); } catch (MissingMethodException) { return; }
                if (!Cloner.IsStandIn(ft.Assembly)) Fill(inst, owner, depth + 1);
                f.SetValue(target, inst);
            }
        }

        static GameObject NewChild(GameObject owner, string name, bool prefab)
        {
            bool asset = prefab || owner == null || !owner.activeInHierarchy && Engine.IsAsset(owner);
            var g = new GameObject(name, true);
            if (owner != null && !owner.m_Destroyed && !prefab)
            {
                g.m_Transform.m_Parent = owner.m_Transform;
                owner.m_Transform.m_Children.Add(g.m_Transform);
            }
            if (!asset) g.m_IsAsset = false;
            g.m_IsPlaceholder = true;
            g.m_WasLive = g.activeInHierarchy;
            return g;
        }
    }
}
