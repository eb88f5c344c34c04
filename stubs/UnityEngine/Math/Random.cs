// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;

namespace UnityEngine
{
    // xorshift128 generator; a fixed default seed so runs repeat.
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        /// <summary>
        /// Unity seeds its generator differently on each run. Here the state always starts from
        /// seed 0 until InitState or the state setter replaces it.
        /// </summary>
        static State st = Make(0);

        static State Make(int seed)
        {
            var s = new State();
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        static uint Next()
        {
            uint t = st.s0 ^ (st.s0 << 11);
            st.s0 = st.s1; st.s1 = st.s2; st.s2 = st.s3;
            st.s3 = st.s3 ^ (st.s3 >> 19) ^ t ^ (t >> 8);
            return st.s3;
        }

        public static void InitState(int seed) { st = Make(seed); }
        public static State state { get => st; set => st = value; }

        static float Next01() => (Next() & 0x7FFFFFu) / 8388607f;   // [0, 1] inclusive
        public static float value => Next01();
        public static float Range(float min, float max) => min + (max - min) * Next01();
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            if (max < min) return max + (int)((ulong)Next() % (ulong)((long)min - max)) + 1;
            return (int)(min + (long)((ulong)Next() % (ulong)((long)max - min)));
        }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }
}
