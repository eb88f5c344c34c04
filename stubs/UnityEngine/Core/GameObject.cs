// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;          // off-scene (a prefab placeholder or an object being built)
        internal bool m_DontDestroy;
        internal bool m_IsPlaceholder;    // blank scene/prefab content: it has whatever component the code asks for
        internal bool m_WasLive;          // activeInHierarchy as last propagated
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            if (components != null) foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool asset)
        {
            base.name = name;
            m_IsAsset = asset;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Engine.Register(this);
            m_WasLive = !asset;
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and null is stored as Untagged, unlike Unity,
        /// which rejects a tag that is not defined in the project's tag list.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value ?? "Untagged"; } }
        public bool CompareTag(string tag) { return m_Tag == tag; }
        public Scene scene { get { return SceneManager.SceneOf(this); } }

        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_IsAsset) return false;
                return true;
            }
        }
        internal bool activeChain
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            Engine.PropagateActive(this);
        }

        // ---- components
        public Component AddComponent(Type componentType) { return Engine.AddComponent(this, componentType, 0); }
        public T AddComponent<T>() where T : Component { return (T)Engine.AddComponent(this, typeof(T), 0); }

        public Component GetComponent(Type type)
        {
            // A blank object answers with a blank component; one that already is one of the game's behaviours
            // (a card, a menu) is not also another of them.
            var found = FindComponent(type);
            // When the search finds nothing and these conditions hold, the object gets a new
            // component and returns it, unlike Unity's GetComponent, which returns null when no
            // matching component exists.
            if (found == null && m_IsPlaceholder && !m_Destroyed && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract
                && !type.IsInterface && !typeof(Transform).IsAssignableFrom(type) && (!IsGameBehaviour(type) || !CarriesGameBehaviour()))
                found = Engine.AddComponent(this, type, 1);
            return found;
        }
        static bool IsGameBehaviour(Type type) { return typeof(MonoBehaviour).IsAssignableFrom(type) && !Cloner.IsStandIn(type.Assembly); }
        bool CarriesGameBehaviour()
        {
            foreach (var c in m_Components) if (c.IsAlive && IsGameBehaviour(c.GetType())) return true;
            return false;
        }
        internal Component FindComponent(Type type)
        {
            foreach (var c in m_Components) if (c.IsAlive && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public T[] GetComponents<T>() { var l = new List<T>(); Engine.Collect(this, l, false, false); return l.ToArray(); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>(); Engine.Collect(this, type, l, true, includeInactive); return l.Count > 0 ? l[0] : null;
        }
        public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T), false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { var l = new List<Component>(); Engine.Collect(this, type, l, true, includeInactive); return l.ToArray(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Engine.Collect(this, l, true, includeInactive); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Engine.Collect(this, results, true, includeInactive); }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeChain) continue;
                var c = t.m_GameObject.FindComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T), false); }

        // ---- messages
        public void SendMessage(string methodName) { Messages.Send(this, methodName, null, false, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { Messages.Send(this, methodName, value, true, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { Messages.Send(this, methodName, null, false, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { Messages.Send(this, methodName, value, true, options); }

        // ---- find
        public static GameObject Find(string name) { return Engine.FindGameObject(name); }
        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var g in Engine.SceneObjects()) if (g.m_Tag == tag && g.activeInHierarchy) return g;
            return null;
        }
    }
}
