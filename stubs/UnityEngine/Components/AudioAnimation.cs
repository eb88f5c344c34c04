// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // No sound is made: the source keeps its settings and isPlaying follows Play/Stop/Pause/UnPause.
    public sealed class AudioSource : Behaviour
    {
        bool m_Playing, m_Paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float time { get; set; }
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        /// <summary>
        /// Stays true until Stop or Pause, even for a clip that does not loop. In Unity it turns
        /// false once the clip has played out.
        /// </summary>
        public bool isPlaying { get { return m_Playing && !m_Paused; } }

        public void Play() { m_Playing = true; m_Paused = false; }
        /// <summary>
        /// The delay is ignored and play starts at once, unlike Unity, which waits that many
        /// seconds.
        /// </summary>
        public void PlayDelayed(float delay) { Play(); }
        public void Stop() { m_Playing = false; m_Paused = false; time = 0f; }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void UnPause() { m_Paused = false; }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class AnimationState
    {
        internal AnimationState(string name, AnimationClip clip) { this.name = name; this.clip = clip; }
        internal AnimationState Copy() { return (AnimationState)MemberwiseClone(); }
        public string name { get; set; }
        public AnimationClip clip { get; private set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }
        public float length { get { return clip == null ? 0f : clip.length; } }
    }

    // Animation events (PrefabContent.Raises): an animation played raises its events on the next frame,
    // each a message to the animation's object. Objects its clip turns on or off (PrefabContent.Sets)
    // are set then too, before the events.
    internal static class AnimationEvents
    {
        static readonly List<KeyValuePair<GameObject, string>> s_Due = new List<KeyValuePair<GameObject, string>>();
        static readonly List<KeyValuePair<GameObject, KeyValuePair<GameObject, bool>>> s_Sets = new List<KeyValuePair<GameObject, KeyValuePair<GameObject, bool>>>();

        internal static void Played(Component animation, Dictionary<string, string[]> events, string name)
        {
            string[] raised;
            if (events == null || name == null || !events.TryGetValue(name, out raised)) return;
            foreach (var e in raised) s_Due.Add(new KeyValuePair<GameObject, string>(animation.gameObject, e));
        }

        internal static void Played(Animator animator, string name)
        {
            Played(animator, animator.m_Events, name);
            if (animator.m_SetStates == null) return;
            for (int i = 0; i < animator.m_SetStates.Count; i++)
                if (animator.m_SetStates[i] == name)
                    s_Sets.Add(new KeyValuePair<GameObject, KeyValuePair<GameObject, bool>>(animator.gameObject, new KeyValuePair<GameObject, bool>(animator.m_SetObjects[i], animator.m_SetValues[i])));
        }

        internal static void Raise()
        {
            var sets = s_Sets.ToArray();
            s_Sets.Clear();
            foreach (var s in sets)
                if (s.Key != null && s.Key.activeInHierarchy && s.Value.Key != null) s.Value.Key.SetActive(s.Value.Value);
            var due = s_Due.ToArray();
            s_Due.Clear();
            foreach (var e in due)
                if (e.Key != null && e.Key.activeInHierarchy) e.Key.SendMessage(e.Value, SendMessageOptions.DontRequireReceiver);
        }

        internal static void Clear() { s_Due.Clear(); s_Sets.Clear(); }
    }

    // Legacy animation: clips and states are kept, Play marks states as playing; nothing advances.
    public sealed class Animation : Behaviour, IEnumerable
    {
        Dictionary<string, AnimationState> m_States;
        int m_StatesOwner;
        AnimationClip m_Clip;

        Dictionary<string, AnimationState> States
        {
            get
            {
                if (m_States != null && m_StatesOwner != GetInstanceID())
                {
                    var d = new Dictionary<string, AnimationState>();   // a clone gets its own states
                    foreach (var kv in m_States) d[kv.Key] = kv.Value.Copy();
                    m_States = d; m_StatesOwner = GetInstanceID();
                }
                return Owned.Map(this, ref m_States, ref m_StatesOwner);
            }
        }

        public bool playAutomatically { get; set; } = true;

        // The default clip; a blank one stands in for the clip a scene would have given.
        public AnimationClip clip
        {
            get { if (m_Clip == null) m_Clip = new AnimationClip(); return m_Clip; }
            set { m_Clip = value; }
        }

        public AnimationState this[string name]
        {
            get
            {
                if (name == null) return null;
                AnimationState s;
                // An unknown name makes an empty state here rather than giving null as Unity does,
                // so the indexer never returns null for a non-null name.
                if (!States.TryGetValue(name, out s))
                {
                    var c = (m_Clip != null && m_Clip.name == name) ? m_Clip : null;
                    States[name] = s = new AnimationState(name, c);
                }
                return s;
            }
        }

        public bool Play() { return Play(clip.name); }
        public bool Play(string animation)
        {
            if (animation == null) return false;
            foreach (var s in States.Values) s.enabled = false;
            // Play succeeds for any non-null name, even with no clip by that name, where Unity
            // returns false.
            var st = this[animation];
            st.enabled = true; st.weight = 1f;
            return true;
        }
        public void Stop() { foreach (var s in States.Values) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { AnimationState s; if (name != null && States.TryGetValue(name, out s)) { s.enabled = false; s.time = 0f; } }

        public AnimationClip GetClip(string name)
        {
            AnimationState s;
            return name != null && States.TryGetValue(name, out s) ? s.clip : null;
        }
        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null || newName == null) return;
            States[newName] = new AnimationState(newName, clip);
            if (m_Clip == null) m_Clip = clip;
        }

        public IEnumerator GetEnumerator() { return new List<AnimationState>(States.Values).GetEnumerator(); }
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        internal float m_Time;
        internal int m_Layer;
        public bool IsName(string name) { return name != null && (name == m_Name || name == "Base Layer." + m_Name); }
        public float normalizedTime { get { return m_Time; } }
        /// <summary>
        /// Always zero in this stub; in Unity it is the current state's length in seconds.
        /// </summary>
        public float length { get { return 0f; } }
    }

    // No state machine runs: parameters are kept; Play sets the current state of a layer, which counts
    // as played to the end (normalizedTime 1) unless Play was given a time.
    public sealed class Animator : Behaviour
    {
        internal Dictionary<string, string[]> m_Events;
        internal List<string> m_SetStates;          // per entry: a state or trigger, the object its clip sets, on or off
        internal List<GameObject> m_SetObjects;     // (a list, so a copy of the prefab sets its own objects)
        internal List<bool> m_SetValues;
        Dictionary<int, object> m_Params;
        int m_ParamsOwner;
        Dictionary<int, AnimatorStateInfo> m_States;
        int m_StatesOwner;
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();

        Dictionary<int, object> Params { get { return Owned.Map(this, ref m_Params, ref m_ParamsOwner); } }
        Dictionary<int, AnimatorStateInfo> States { get { return Owned.Map(this, ref m_States, ref m_StatesOwner); } }

        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public bool isInitialized { get { return true; } }

        public static int StringToHash(string name)
        {
            var b = System.Text.Encoding.UTF8.GetBytes(name ?? "");
            int h = (int)(Png.Crc(0xFFFFFFFFu, b, 0, b.Length) ^ 0xFFFFFFFFu);
            lock (s_Names) s_Names[h] = name;
            return h;
        }

        T Get<T>(int id) { object v; return Params.TryGetValue(id, out v) && v is T ? (T)v : default(T); }

        public void SetBool(string name, bool value) { Params[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { Params[id] = value; }
        public bool GetBool(string name) { return Get<bool>(StringToHash(name)); }
        public bool GetBool(int id) { return Get<bool>(id); }
        public void SetFloat(string name, float value) { Params[StringToHash(name)] = value; }
        public float GetFloat(string name) { return Get<float>(StringToHash(name)); }
        public float GetFloat(int id) { return Get<float>(id); }
        public void SetTrigger(string name) { Params[StringToHash(name)] = true; AnimationEvents.Played(this, name); }
        internal void Enabled() { AnimationEvents.Played(this, ""); }

        public void Play(string stateName) { Play(stateName, -1, float.NegativeInfinity); }
        public void Play(string stateName, int layer) { Play(stateName, layer, float.NegativeInfinity); }
        public void Play(string stateName, int layer, float normalizedTime)
        {
            if (layer < 0) layer = 0;
            var name = stateName ?? "";
            int dot = name.LastIndexOf('.');
            if (name.StartsWith("Base Layer.", StringComparison.Ordinal)) name = name.Substring(dot + 1);
            States[layer] = new AnimatorStateInfo { m_Name = name, m_Layer = layer, m_Time = float.IsInfinity(normalizedTime) || float.IsNaN(normalizedTime) ? 1f : normalizedTime };
            AnimationEvents.Played(this, name);
        }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            string n;
            lock (s_Names) s_Names.TryGetValue(stateNameHash, out n);
            Play(n ?? stateNameHash.ToString(), layer, normalizedTime);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimatorStateInfo s;
            return States.TryGetValue(layerIndex, out s) ? s : new AnimatorStateInfo { m_Name = "", m_Layer = layerIndex, m_Time = 1f };
        }
        public bool IsInTransition(int layerIndex) { return false; }

        public void Rebind() { Params.Clear(); States.Clear(); }
    }

    // Particles are not simulated; the system keeps its playing state and its emission switch.
    public sealed class ParticleSystem : Component
    {
        bool m_Playing, m_Paused;
        bool m_EmissionEnabled = true;

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem s) { m_System = s; }
            public bool enabled
            {
                get { return m_System != null && m_System.m_EmissionEnabled; }
                set { if (m_System != null) m_System.m_EmissionEnabled = value; }
            }
        }

        public EmissionModule emission { get { return new EmissionModule(this); } }
        /// <summary>
        /// Fixed at zero because nothing is emitted; Unity reports the number of live particles.
        /// </summary>
        public int particleCount { get { return 0; } }
        public bool isPaused { get { return m_Paused; } }
        public float time { get; set; }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() { Play(true); }
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) { p.m_Playing = true; p.m_Paused = false; } }
        public void Stop() { Stop(true); }
        public void Stop(bool withChildren) { foreach (var p in Systems(withChildren)) { p.m_Playing = false; p.m_Paused = false; } }
        public void Pause() { Pause(true); }
        public void Pause(bool withChildren) { foreach (var p in Systems(withChildren)) if (p.m_Playing) p.m_Paused = true; }
        public void Clear() { Clear(true); }
        public void Clear(bool withChildren) { }
        public void Simulate(float t, bool withChildren, bool restart) { Simulate(t, withChildren, restart, true); }
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in Systems(withChildren))
            {
                p.time = restart ? t : p.time + t;
                p.m_Playing = true; p.m_Paused = true;   // Unity leaves a simulated system paused
            }
        }
    }
}
