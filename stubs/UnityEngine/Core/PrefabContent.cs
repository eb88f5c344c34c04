// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
// The hook for the host's one description of prefab content: what a prefab would hold
// beyond blank content and the game's code reads. The host (player/) fills it; the engine applies it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PrefabContent
    {
        static readonly Dictionary<Type, Action<Component>> s_Content = new Dictionary<Type, Action<Component>>();
        static readonly Dictionary<string, Type> s_Classes = new Dictionary<string, Type>();

        // What an object carrying T holds: run once as a T is created (AddComponent, a placeholder, a
        // loaded prefab), after its blank fill and before its Awake.
        public static void Describe<T>(Action<T> content) where T : Component
        {
            s_Content[typeof(T)] = c => content((T)c);
        }

        // A prefab loaded by this name carries this class (a prefab whose name is not its class's).
        public static void Carries(string prefabName, Type component)
        {
            s_Classes[prefabName] = component;
        }

        // The object carrying this component is a prefab of its own nested in another: its blank content
        // is filled as deep as a prefab's own.
        public static void Nested(Component root)
        {
            Refill(root, 0);
        }

        static void Refill(Component c, int depth)
        {
            Placeholders.Fill(c, c.gameObject, depth);
            if (depth >= Placeholders.MaxDepth) return;
            foreach (var f in Cloner.Fields(c.GetType()))
            {
                var part = Cloner.IsSerialized(f) ? f.GetValue(c) as Component : null;
                if (part == null || part == c || part is Transform || Cloner.IsStandIn(part.GetType().Assembly)) continue;
                for (var t = part.transform.parent; t != null; t = t.parent)
                    if (t == c.transform) { Refill(part, depth + 1); break; }
            }
        }

        // An animation the game waits on raises these events (messages to its object) when it plays: an
        // Animator state or trigger by name ("" for the state it starts in when enabled).
        public static void Raises(Animator animator, string name, params string[] events)
        {
            (animator.m_Events ?? (animator.m_Events = new Dictionary<string, string[]>()))[name] = events;
        }

        // An animation the game plays turns an object of its prefab on or off (its clip's active curve), with its events.
        public static void Sets(Animator animator, string name, GameObject target, bool active)
        {
            (animator.m_SetStates ?? (animator.m_SetStates = new List<string>())).Add(name);
            (animator.m_SetObjects ?? (animator.m_SetObjects = new List<GameObject>())).Add(target);
            (animator.m_SetValues ?? (animator.m_SetValues = new List<bool>())).Add(active);
        }

        internal static Type ClassOf(string prefabName)
        {
            Type t;
            return s_Classes.TryGetValue(prefabName, out t) ? t : null;
        }

        internal static void Apply(Component c)
        {
            var chain = new List<Type>();
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
            {
                Action<Component> content;
                if (!s_Content.TryGetValue(t, out content)) continue;
                try { content(c); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
