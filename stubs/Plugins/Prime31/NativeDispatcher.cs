// Stand-in for the Prime31 plugins' native callbacks (namespace Prime31): a hidden object that raises the plugins' events on a later frame; not the library's code.
using System;
using System.Collections;
using System.Text;
using UnityEngine;

namespace Prime31
{
    // Native plugins answer on a later frame; this hidden object runs those answers from the
    // frame loop. Also used by the other SDK stand-ins of this assembly.
    internal sealed class NativeDispatcher : MonoBehaviour
    {
        static NativeDispatcher s_Instance;

        static NativeDispatcher Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    var go = new GameObject("NativePluginCallbacks");
                    go.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(go);
                    s_Instance = go.AddComponent<NativeDispatcher>();
                }
                return s_Instance;
            }
        }

        internal static void NextFrame(Action action) { Instance.StartCoroutine(Later(action)); }

        internal static void Run(IEnumerator routine) { Instance.StartCoroutine(routine); }

        static IEnumerator Later(Action action)
        {
            yield return null;
            action();
        }
    }

    // The local player that the sign-in stand-ins sign in: ids and tokens are made from the
    // name of the user running the game.
    internal static class LocalPlayer
    {
        internal static string name
        {
            get
            {
                var n = Environment.UserName;
                return string.IsNullOrEmpty(n) ? "player" : n;
            }
        }

        // A stable number made from the name (FNV-1a), for services whose ids are digits.
        internal static string NumericId(string salt)
        {
            ulong h = 14695981039346656037UL;
            foreach (var b in Encoding.UTF8.GetBytes(salt + ":" + name)) { h ^= b; h *= 1099511628211UL; }
            return (h % 9000000000000000UL + 1000000000000000UL).ToString();
        }

        internal static string Token(string service) { return service + "-token-" + name; }
    }
}
