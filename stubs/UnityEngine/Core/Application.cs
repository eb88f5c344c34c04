// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        static readonly List<string> s_OpenedUrls = new List<string>();
        [ThreadStatic] static bool s_InLog;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (s_InLog) return;
            s_InLog = true;
            try
            {
                var a = logMessageReceived; var b = logMessageReceivedThreaded;
                if (a != null) a(condition, stackTrace, type);
                if (b != null) b(condition, stackTrace, type);
            }
            catch (Exception e) { Console.Error.WriteLine("Exception in a log handler: " + e); }
            finally { s_InLog = false; }
        }

        internal static void ResetState()
        {
            s_OpenedUrls.Clear();
            targetFrameRate = -1;
            runInBackground = false;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        // ---- folders: one root from UNITY_DATA_ROOT (default ./unity-data)
        internal static string DataRoot
        {
            get
            {
                var r = Environment.GetEnvironmentVariable("UNITY_DATA_ROOT");
                if (string.IsNullOrEmpty(r)) r = Path.Combine(Directory.GetCurrentDirectory(), "unity-data");
                return Path.GetFullPath(r);
            }
        }
        static string Folder(params string[] parts)
        {
            var p = DataRoot;
            foreach (var s in parts) p = Path.Combine(p, s);
            Directory.CreateDirectory(p);
            return p;
        }

        public static string persistentDataPath { get { return Folder("persistent"); } }
        public static string temporaryCachePath { get { return Folder("cache"); } }
        // As on Android: dataPath is the package (a zip whose "assets/" entries are the game's shipped
        // src/StreamingAssets, written once per data root) and streaming assets sit in an "assets" folder.
        public static string dataPath
        {
            get
            {
                var apk = Path.Combine(Folder("data"), "game.apk");
                if (File.Exists(apk)) return apk;
                var shipped = Resources.Root == null ? null : Path.Combine(Path.GetDirectoryName(Resources.Root), "StreamingAssets");
                using (var zip = System.IO.Compression.ZipFile.Open(apk, System.IO.Compression.ZipArchiveMode.Create))
                    if (shipped != null && Directory.Exists(shipped))
                        foreach (var f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
                            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, f, "assets/" + Path.GetRelativePath(shipped, f).Replace('\\', '/'));
                return apk;
            }
        }
        public static string streamingAssetsPath { get { return Folder("data", "assets"); } }

        /// <summary>
        /// This stub always reports Android, whatever the host. Unity reports the platform the
        /// player actually runs on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
        /// <summary>
        /// Always true in this stub, whereas Unity reports false in the Editor outside Play Mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        /// <summary>
        /// Always false in this stub, whereas Unity reports true when running inside the Editor.
        /// </summary>
        public static bool isEditor { get { return false; } }
        /// <summary>
        /// In this stub, version, systemLanguage and internetReachability start at fixed values and
        /// can be set. In Unity they are read-only and come from the build settings and the device.
        /// </summary>
        public static string version { get; set; } = "1.0.0";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>
        /// Only records the URL and logs it; unlike Unity, nothing is opened in a browser or other
        /// app.
        /// </summary>
        public static void OpenURL(string url)
        {
            s_OpenedUrls.Add(url);
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void Quit() { FrameLoop.Quit(); }
        /// <summary>
        /// The exit code is ignored here, while Unity uses it as the process exit code where the
        /// platform allows.
        /// </summary>
        public static void Quit(int exitCode) { FrameLoop.Quit(); }
    }

    public static class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static Dictionary<string, object> s_Data;
        static string s_Path;
        static bool s_Dirty;

        static PlayerPrefs() { AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Flush(); } catch (Exception) { } }; }

        static Dictionary<string, object> Data
        {
            get
            {
                if (s_Data == null) Load();
                return s_Data;
            }
        }

        static void Load()
        {
            s_Data = new Dictionary<string, object>();
            // Prefs live in a tab-separated text file in the persistent folder and are read once,
            // on first access. Unity keeps them in the platform's own storage (registry, plist,
            // Android shared preferences) instead.
            s_Path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
            s_Dirty = false;
            if (!File.Exists(s_Path)) return;
            foreach (var line in File.ReadAllLines(s_Path, Encoding.UTF8))
            {
                var p = line.Split('\t');
                if (p.Length != 3) continue;
                var key = Unescape(p[1]); var val = Unescape(p[2]);
                switch (p[0])
                {
                    case "i": int i; if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) s_Data[key] = i; break;
                    case "f": float f; if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) s_Data[key] = f; break;
                    default: s_Data[key] = val; break;
                }
            }
        }

        static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        internal static void Flush()
        {
            lock (s_Lock)
            {
                if (s_Data == null || !s_Dirty) return;
                var sb = new StringBuilder();
                foreach (var kv in s_Data)
                {
                    string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    string val = kv.Value is float ? ((float)kv.Value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(val)).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(s_Path));
                File.WriteAllText(s_Path, sb.ToString(), new UTF8Encoding(false));
                s_Dirty = false;
            }
        }
        internal static void FlushIfDirty() { if (s_Dirty) Flush(); }
        internal static void DropCache() { lock (s_Lock) { s_Data = null; s_Path = null; s_Dirty = false; } }

        static void Set(string key, object value) { lock (s_Lock) { Data[key] = value; s_Dirty = true; } }
        static object Get(string key) { lock (s_Lock) { object v; return Data.TryGetValue(key, out v) ? v : null; } }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }
        public static int GetInt(string key, int defaultValue) { var v = Get(key); return v is int ? (int)v : defaultValue; }
        public static float GetFloat(string key, float defaultValue) { var v = Get(key); return v is float ? (float)v : defaultValue; }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue) { var v = Get(key) as string; return v ?? defaultValue; }
        public static bool HasKey(string key) { lock (s_Lock) return Data.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) { if (Data.Remove(key)) s_Dirty = true; } }
        public static void Save() { lock (s_Lock) { if (s_Data != null) { s_Dirty = true; Flush(); } } }
    }
}
