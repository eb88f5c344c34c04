// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    // A bundle here is a plain stand-in: it keeps its bytes and holds no assets.
    public class AssetBundle : Object
    {
        byte[] bytes;

        public AssetBundle() { }

        internal static AssetBundle Create(string bundleName, byte[] data)
        {
            var b = new AssetBundle();
            b.bytes = data;
            b.name = bundleName ?? "";
            return b;
        }

        /// <summary>
        /// Always false here, unlike Unity, which reports whether the bundle holds an asset of that
        /// name.
        /// </summary>
        public bool Contains(string name) { return false; }

        /// <summary>
        /// Always null here, whereas Unity loads the named asset from the bundle.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object { return null; }

        /// <summary>
        /// The argument is ignored and only the stored bytes are dropped. In Unity, true also
        /// destroys the objects already loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { bytes = null; }

        public static AssetBundle LoadFromFile(string path)
        {
            // Any existing file becomes a bundle named after its file name, with no check of its
            // contents. Unity returns null for a file that is not a valid bundle.
            return File.Exists(path) ? Create(Path.GetFileName(path), File.ReadAllBytes(path)) : null;
        }
    }

    public struct Hash128 : IEquatable<Hash128>, IComparable<Hash128>, IComparable
    {
        readonly uint u0, u1, u2, u3;

        public Hash128(uint u32_0, uint u32_1, uint u32_2, uint u32_3)
        {
            u0 = u32_0; u1 = u32_1; u2 = u32_2; u3 = u32_3;
        }

        public Hash128(ulong u64_0, ulong u64_1)
        {
            u0 = (uint)u64_0; u1 = (uint)(u64_0 >> 32); u2 = (uint)u64_1; u3 = (uint)(u64_1 >> 32);
        }

        public bool isValid { get { return (u0 | u1 | u2 | u3) != 0; } }

        public static Hash128 Parse(string hashString)
        {
            var s = (hashString ?? "").Trim().PadRight(32, '0');
            uint P(int i) { uint v; return uint.TryParse(s.Substring(i * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? v : 0; }
            return new Hash128(P(0), P(1), P(2), P(3));
        }

        public override string ToString()
        {
            return u0.ToString("x8") + u1.ToString("x8") + u2.ToString("x8") + u3.ToString("x8");
        }

        public bool Equals(Hash128 other) { return u0 == other.u0 && u1 == other.u1 && u2 == other.u2 && u3 == other.u3; }
        public override bool Equals(object obj) { return obj is Hash128 && Equals((Hash128)obj); }
        public override int GetHashCode() { return HashCode.Combine(u0, u1, u2, u3); }

        public int CompareTo(Hash128 rhs)
        {
            int c = u0.CompareTo(rhs.u0);
            if (c == 0) c = u1.CompareTo(rhs.u1);
            if (c == 0) c = u2.CompareTo(rhs.u2);
            if (c == 0) c = u3.CompareTo(rhs.u3);
            return c;
        }

        public int CompareTo(object obj) { return obj is Hash128 ? CompareTo((Hash128)obj) : 1; }

        public static bool operator ==(Hash128 a, Hash128 b) { return a.Equals(b); }
        public static bool operator !=(Hash128 a, Hash128 b) { return !a.Equals(b); }
        public static bool operator <(Hash128 a, Hash128 b) { return a.CompareTo(b) < 0; }
        public static bool operator >(Hash128 a, Hash128 b) { return a.CompareTo(b) > 0; }
    }

    public struct CachedAssetBundle
    {
        public CachedAssetBundle(string name, Hash128 hash)
        {
            this.name = name;
            this.hash = hash;
        }

        public string name { get; set; }
        public Hash128 hash { get; set; }
    }

    // The bundle cache lives in memory only: downloaded bundles are kept by name and hash.
    public static class Caching
    {
        static readonly Dictionary<string, Dictionary<Hash128, byte[]>> store = new Dictionary<string, Dictionary<Hash128, byte[]>>();

        public static bool ready { get { return true; } }

        internal static void Store(string name, Hash128 hash, byte[] data)
        {
            lock (store)
            {
                Dictionary<Hash128, byte[]> versions;
                if (!store.TryGetValue(name ?? "", out versions)) store[name ?? ""] = versions = new Dictionary<Hash128, byte[]>();
                versions[hash] = data;
            }
        }

        internal static byte[] Get(string name, Hash128 hash)
        {
            lock (store)
            {
                Dictionary<Hash128, byte[]> versions;
                byte[] data;
                return store.TryGetValue(name ?? "", out versions) && versions.TryGetValue(hash, out data) ? data : null;
            }
        }

        public static bool ClearCachedVersion(string assetBundleName, Hash128 hash)
        {
            lock (store)
            {
                Dictionary<Hash128, byte[]> versions;
                return store.TryGetValue(assetBundleName ?? "", out versions) && versions.Remove(hash);
            }
        }

        public static bool ClearOtherCachedVersions(string assetBundleName, Hash128 hash)
        {
            lock (store)
            {
                Dictionary<Hash128, byte[]> versions;
                if (!store.TryGetValue(assetBundleName ?? "", out versions)) return true;
                foreach (var h in new List<Hash128>(versions.Keys))
                    if (h != hash) versions.Remove(h);
                return true;
            }
        }

        public static bool IsVersionCached(CachedAssetBundle cachedBundle)
        {
            return Get(cachedBundle.name, cachedBundle.hash) != null;
        }
    }
}
