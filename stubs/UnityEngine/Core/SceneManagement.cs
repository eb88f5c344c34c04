// Stand-in for the Unity engine (UnityEngine.SceneManagement): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        internal int m_BuildIndex;

        public string name { get { return m_Name ?? ""; } }
        /// <summary>
        /// The path is built from a fixed Assets/Scenes folder and the scene name, not from the
        /// scene's real asset path as in Unity.
        /// </summary>
        public string path { get { return m_Handle == 0 ? "" : "Assets/Scenes/" + name + ".unity"; } }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object o) { return o is Scene && Equals((Scene)o); }
        public override int GetHashCode() { return m_Handle; }
        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
    }

    public static class SceneManager
    {
        sealed class Pending
        {
            internal string name;
            internal int index;
            internal LoadSceneMode mode;
            internal AsyncOperation op;
        }

        static Scene s_Active;
        static readonly Scene s_DontDestroy = new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad", m_BuildIndex = -1 };
        static readonly List<string> s_BuildScenes = new List<string>();
        static readonly List<Pending> s_Pending = new List<Pending>();
        static int s_NextHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetState(); }

        internal static void ResetState() { ResetState(""); }
        internal static void ResetState(string firstScene)
        {
            s_Pending.Clear();
            s_Active = MakeScene(firstScene ?? "", -1);
            Time.LevelLoaded();
        }

        static Scene MakeScene(string name, int index)
        {
            if (index < 0) index = BuildIndexOf(name);
            return new Scene { m_Handle = s_NextHandle++, m_Name = name, m_BuildIndex = index };
        }

        static int BuildIndexOf(string name)
        {
            int i = s_BuildScenes.IndexOf(name);
            // A name not yet seen is added to the build list, so any name loads, whereas Unity
            // refuses to load a scene that is missing from the build settings.
            if (i < 0) { s_BuildScenes.Add(name); i = s_BuildScenes.Count - 1; }
            return i;
        }

        internal static Scene SceneOf(GameObject g)
        {
            if (g == null || Engine.IsAsset(g)) return default(Scene);
            var root = g.m_Transform.root.m_GameObject;
            return root.m_DontDestroy ? s_DontDestroy : s_Active;
        }

        public static Scene GetActiveScene() { return s_Active; }

        public static void LoadScene(string sceneName) { Queue(sceneName, -1, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return Queue(sceneName, -1, LoadSceneMode.Single); }

        static AsyncOperation Queue(string name, int index, LoadSceneMode mode)
        {
            if (name == null) name = index >= 0 && index < s_BuildScenes.Count ? s_BuildScenes[index] : "Scene" + index;
            var p = new Pending { name = name, index = index, mode = mode, op = new AsyncOperation() };
            // Nothing loads in the background: progress is 0.9 at once, rather than rising as the
            // scene loads in Unity, and ProcessLoads swaps the scene in once allowSceneActivation
            // allows it.
            p.op.SetProgress(0.9f);
            s_Pending.Add(p);
            return p.op;
        }

        // end of frame: perform the loads requested during the frame
        internal static void ProcessLoads()
        {
            while (s_Pending.Count > 0)
            {
                var p = s_Pending[0];
                if (!p.op.allowSceneActivation) return;
                s_Pending.RemoveAt(0);
                var old = s_Active;
                if (p.mode == LoadSceneMode.Single)
                {
                    Engine.DestroySceneRoots();
                    s_Active = MakeScene(p.name, p.index);
                    Time.LevelLoaded();
                    Raise(() => { var h = sceneUnloaded; if (h != null) h(old); });
                    Raise(() => { var h = activeSceneChanged; if (h != null) h(old, s_Active); });
                }
                var loaded = p.mode == LoadSceneMode.Single ? s_Active : MakeScene(p.name, p.index);
                p.op.SetDone();
                Raise(() => { var h = sceneLoaded; if (h != null) h(loaded, p.mode); });
            }
        }

        static void Raise(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
