// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    // Data files come from the game's shipped Resources folder; prefabs and other assets are blank placeholders.
    public static class Resources
    {
        static readonly string[] s_Extensions = { ".txt", ".json", ".bytes", ".xml", ".csv" };
        static readonly Dictionary<string, GameObject> s_Prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();
        static string s_Root;
        static bool s_RootSearched;

        internal static void ClearCache()
        {
            s_Prefabs.Clear();
            s_Assets.Clear();
            s_Root = null;
            s_RootSearched = false;
        }

        internal static string Root
        {
            get
            {
                if (s_RootSearched) return s_Root;
                s_RootSearched = true;
                var env = Environment.GetEnvironmentVariable("UNITY_RESOURCES");
                if (!string.IsNullOrEmpty(env)) return s_Root = Path.GetFullPath(env);
                foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                {
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    {
                        var p = Path.Combine(d.FullName, "src", "Resources");
                        if (Directory.Exists(p)) return s_Root = p;
                    }
                }
                return s_Root = null;
            }
        }

        static string DataFile(string path)
        {
            var root = Root;
            if (root == null || string.IsNullOrEmpty(path)) return null;
            var basePath = Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
            foreach (var ext in s_Extensions) if (File.Exists(basePath + ext)) return basePath + ext;
            // A path that already ends in its file extension is found here too, whereas Unity
            // expects resource paths without the extension.
            if (File.Exists(basePath) && Path.HasExtension(basePath)) return basePath;
            return null;
        }

        static string LastSegment(string path)
        {
            path = path.Replace('\\', '/').TrimEnd('/');
            int i = path.LastIndexOf('/');
            return i < 0 ? path : path.Substring(i + 1);
        }

        static TextAsset LoadText(string path)
        {
            var file = DataFile(path);
            if (file == null) return null;
            var key = "text:" + path;
            Object o;
            if (s_Assets.TryGetValue(key, out o) && o) return (TextAsset)o;
            var t = new TextAsset(File.ReadAllBytes(file)) { name = LastSegment(path) };
            s_Assets[key] = t;
            return t;
        }

        internal static GameObject Prefab(string path)
        {
            GameObject g;
            if (s_Prefabs.TryGetValue(path, out g) && g) return g;
            var name = LastSegment(path);
            g = new GameObject(name, true);
            g.m_IsPlaceholder = true;
            s_Prefabs[path] = g;
            var t = PrefabContent.ClassOf(name) ?? Engine.FindTypeByName(name, typeof(MonoBehaviour));
            if (t != null) Engine.AddComponent(g, t, 0);
            return g;
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        /// <summary>
        /// Unlike Unity, which returns null when nothing exists at the path, this stub returns a
        /// blank placeholder. That is a new GameObject (carrying a component whose class matches
        /// the last path segment, if there is one), a component added to it, or a new instance of
        /// the requested type. Only a numbered path past _01 gives null.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            var type = systemTypeInstance ?? typeof(Object);
            if (type == typeof(TextAsset)) return LoadText(path);
            if (type == typeof(Object))
            {
                var text = LoadText(path);
                if (text != null) return text;
                return Prefab(path);
            }
            if (type == typeof(GameObject)) return Prefab(path);
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract || type.IsInterface) return Prefab(path).GetComponent(type);
                var g = Prefab(path);
                var c = g.GetComponent(type);
                if (c == null) c = Engine.AddComponent(g, type, 0);
                return c;
            }
            if (!typeof(Object).IsAssignableFrom(type) || type.IsAbstract) return null;
            // Missing art is a blank placeholder; a numbered set ("name_01", "name_02", ...) holds its first item only.
            var n = System.Text.RegularExpressions.Regex.Match(path, @"_(\d{2,})$");
            if (n.Success && int.Parse(n.Groups[1].Value) > 1) return null;
            var key = type.FullName + ":" + path;
            Object o;
            if (s_Assets.TryGetValue(key, out o) && o) return o;
            try
            {
                if (typeof(ScriptableObject).IsAssignableFrom(type)) o = ScriptableObject.CreateInstance(type);
                else o = (Object)Activator.CreateInstance(type, true);
            }
            catch (Exception e) { Debug.LogException(e); return null; }
            o.name = LastSegment(path);
            s_Assets[key] = o;
            return o;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }
        /// <summary>
        /// The request is already done, with its asset loaded, when it is returned, whereas in
        /// Unity it finishes over later frames.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest();
            r.m_Asset = Load(path, type);
            r.SetDone();
            return r;
        }

        public static Object[] FindObjectsOfTypeAll(Type type) { return Engine.FindObjects(type, true).ToArray(); }

        /// <summary>
        /// Nothing is unloaded here, and the operation is done at once.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.SetDone();
            return op;
        }
    }
}
