// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The frame loop that the player program and the tests drive (Unity itself has no such class).
    public static class FrameLoop
    {
        public static int frame { get; private set; }
        public static bool quitRequested { get; private set; }
        public static bool paused { get; private set; }

        static int s_Depth;

        public static void Reset() { Reset(""); }

        public static void Reset(string firstScene)
        {
            Scheduler.Clear();
            AnimationEvents.Clear();
            Engine.Clear();
            Scheduler.Clear();
            PlayerPrefs.Flush();   // after OnDestroy, which may still write
            SceneManager.ResetState(firstScene);
            Time.ResetState();
            Input.ResetAll();
            PlayerPrefs.DropCache();
            Resources.ClearCache();
            Application.ResetState();
            frame = 0;
            quitRequested = false;
            paused = false;
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }

        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            if (condition()) return true;
            for (int i = 0; i < maxFrames; i++)
            {
                Step();
                if (condition()) return true;
            }
            return false;
        }

        public static void Step()
        {
            if (s_Depth > 0) throw new InvalidOperationException("FrameLoop.Step called from inside a frame");
            s_Depth++;
            try
            {
                frame++;
                Time.BeginFrame();
                RunStarts();

                while (Time.NextFixedStep())
                {
                    foreach (var mb in Live()) if (mb.m_Started && mb.m_Enabled) Messages.Call(mb, "FixedUpdate");
                    World.Step(Time.fixedDeltaTime);
                    Scheduler.Resume(Scheduler.Phase.FixedUpdate);
                    Time.EndFixedStep();
                }

                RunStarts();
                foreach (var mb in Live()) if (mb.m_Started && mb.m_Enabled && IsLive(mb)) Messages.Call(mb, "Update");
                Scheduler.Resume(Scheduler.Phase.Update);
                AnimationEvents.Raise();
                Scheduler.RunInvokes();
                foreach (var mb in Live()) if (mb.m_Started && mb.m_Enabled && IsLive(mb)) Messages.Call(mb, "LateUpdate");
                Scheduler.Resume(Scheduler.Phase.EndOfFrame);

                Engine.ProcessTimedDestroys();
                Engine.ProcessPendingDestroys();
                SceneManager.ProcessLoads();
                Engine.ProcessPendingDestroys();
                Engine.Compact();
                PlayerPrefs.FlushIfDirty();
            }
            finally { s_Depth--; }
        }

        static bool IsLive(MonoBehaviour mb) { return !mb.m_Destroyed && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy; }

        static List<MonoBehaviour> Live()
        {
            var l = new List<MonoBehaviour>(Engine.s_Behaviours.Count);
            foreach (var mb in Engine.s_Behaviours) if (IsLive(mb)) l.Add(mb);
            return l;
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (var mb in Engine.s_Behaviours.ToArray())
                {
                    if (mb.m_Started || !mb.m_Enabled || !mb.m_EnabledCalled || !IsLive(mb)) continue;
                    mb.m_Started = true;
                    any = true;
                    Messages.Call(mb, "Start");
                }
                if (!any) break;
            }
        }

        public static void Pause(bool paused)
        {
            FrameLoop.paused = paused;
            if (paused) PlayerPrefs.Flush();
            foreach (var mb in Live()) Messages.Call(mb, "OnApplicationPause", paused);
            foreach (var mb in Live()) Messages.Call(mb, "OnApplicationFocus", !paused);
        }

        public static void Quit()
        {
            quitRequested = true;
            foreach (var mb in Live()) Messages.Call(mb, "OnApplicationQuit");
            PlayerPrefs.Flush();
        }
    }

    public static class Time
    {
        internal const double DefaultStep = 1.0 / 60.0;
        static double s_Time, s_Unscaled, s_Real, s_Fixed, s_LevelStart, s_FixedUnscaled;
        static float s_Delta, s_UnscaledDelta;
        static bool s_InFixed;
        static float s_TimeScale = 1f;
        static float s_FixedDelta = 0.02f;

        internal static void ResetState()
        {
            s_Time = s_Unscaled = s_Real = s_Fixed = s_LevelStart = s_FixedUnscaled = 0;
            s_Delta = s_UnscaledDelta = 0;
            s_InFixed = false;
            s_TimeScale = 1f; s_FixedDelta = 0.02f;
            maximumDeltaTime = 0.3333333f;
            captureFramerate = 0;
        }

        /// <summary>
        /// BeginFrame advances every frame by exactly 1/60 s, or 1/captureFramerate when that is
        /// set, however long the frame really took, unlike Unity, whose deltaTime is measured from
        /// elapsed time. BeginFrame also never clamps the step to maximumDeltaTime, which Unity
        /// uses as an upper bound on deltaTime.
        /// </summary>
        internal static void BeginFrame()
        {
            double step = captureFramerate > 0 ? 1.0 / captureFramerate : DefaultStep;
            s_UnscaledDelta = (float)step;
            s_Delta = (float)(step * s_TimeScale);
            s_Unscaled += step;
            s_Real += step;
            s_Time += step * s_TimeScale;
        }
        internal static bool NextFixedStep()
        {
            if (s_FixedDelta <= 0f || s_Fixed + s_FixedDelta > s_Time + 1e-7) return false;
            s_Fixed += s_FixedDelta;
            s_InFixed = true;
            return true;
        }
        internal static void EndFixedStep() { s_InFixed = false; }
        internal static void LevelLoaded() { s_LevelStart = s_Time; }

        public static float time { get { return (float)(s_InFixed ? s_Fixed : s_Time); } }
        public static float deltaTime { get { return s_InFixed ? s_FixedDelta : s_Delta; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDelta; } }
        public static float fixedDeltaTime { get { return s_FixedDelta; } set { s_FixedDelta = value; } }
        public static float timeScale { get { return s_TimeScale; } set { s_TimeScale = value < 0f ? 0f : value; } }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int captureFramerate { get; set; }
        public static int frameCount { get { return FrameLoop.frame; } }
        /// <summary>
        /// This stub's realtimeSinceStartup grows only by the same fixed step once per frame and
        /// stands still within a frame, unlike Unity, which reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)s_Real; } }
        public static double realtimeSinceStartupAsDouble { get { return s_Real; } }
        public static double timeAsDouble { get { return s_Time; } }
    }

    // Coroutines and Invoke timers.
    internal static class Scheduler
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }
        internal enum Wait { Frame, Seconds, Fixed, EndOfFrame, Child, Async, Custom }

        internal sealed class InvokeEntry
        {
            internal string method;
            internal double next;
            internal float repeat;
        }

        internal sealed class State
        {
            internal MonoBehaviour owner;
            internal IEnumerator routine;
            internal string method;
            internal Wait wait;
            internal int frame;
            internal double until;
            internal Coroutine child;
            internal AsyncOperation op;
            internal CustomYieldInstruction custom;
            internal readonly List<Coroutine> waiters = new List<Coroutine>();
        }

        static readonly List<Coroutine> s_All = new List<Coroutine>();
        static readonly List<MonoBehaviour> s_Invokers = new List<MonoBehaviour>();

        internal static void Clear()
        {
            foreach (var c in s_All) c.m_Done = true;
            s_All.Clear();
            s_Invokers.Clear();
        }

        internal static Coroutine Start(MonoBehaviour mb, IEnumerator routine, string method)
        {
            if ((object)mb == null || routine == null) return null;
            if (mb.m_Destroyed) return null;
            if (mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine();
            co.m_State = new State { owner = mb, routine = routine, method = method };
            mb.m_Coroutines.Add(co);
            s_All.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            var s = co.m_State;
            for (int guard = 0; guard < 100000; guard++)
            {
                if (co.m_Done) return;
                bool more;
                try { more = s.routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, s.owner); Finish(co); return; }
                if (co.m_Done) return;
                if (!more) { Finish(co); return; }
                if (!SetWait(co, s.routine.Current)) continue;
                return;
            }
        }

        // false: resume at once
        static bool SetWait(Coroutine co, object y)
        {
            var s = co.m_State;
            s.frame = FrameLoop.frame;
            s.child = null; s.op = null; s.custom = null;
            if (y == null) { s.wait = Wait.Frame; return true; }
            var wfs = y as WaitForSeconds;
            if (wfs != null) { s.wait = Wait.Seconds; s.until = Time.timeAsDouble + wfs.m_Seconds; return true; }
            if (y is WaitForEndOfFrame) { s.wait = Wait.EndOfFrame; return true; }
            if (y is WaitForFixedUpdate) { s.wait = Wait.Fixed; return true; }
            var c = y as Coroutine;
            if (c != null)
            {
                if (c.m_Done) { s.wait = Wait.Frame; return true; }
                s.wait = Wait.Child; s.child = c; c.m_State.waiters.Add(co); return true;
            }
            var op = y as AsyncOperation;
            if (op != null) { s.wait = Wait.Async; s.op = op; return true; }
            var cy = y as CustomYieldInstruction;
            if (cy != null)
            {
                bool keep;
                try { keep = cy.keepWaiting; } catch (Exception e) { Debug.LogException(e); keep = false; }
                if (!keep) { s.wait = Wait.Frame; return true; }
                s.wait = Wait.Custom; s.custom = cy; return true;
            }
            var en = y as IEnumerator;
            if (en != null)
            {
                var child = Start(s.owner, en, null);
                if (child == null || child.m_Done) return false;
                s.wait = Wait.Child; s.child = child; child.m_State.waiters.Add(co); return true;
            }
            s.wait = Wait.Frame;
            return true;
        }

        static void Finish(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            var s = co.m_State;
            s.owner.m_Coroutines.Remove(co);
            s_All.Remove(co);
            foreach (var w in s.waiters.ToArray())
                if (!w.m_Done && w.m_State.wait == Wait.Child && w.m_State.child == co) Advance(w);
        }

        static void Kill(Coroutine co)
        {
            co.m_Done = true;
            co.m_State.owner.m_Coroutines.Remove(co);
            s_All.Remove(co);
        }

        internal static void Stop(MonoBehaviour mb, IEnumerator routine, Coroutine coroutine, string method)
        {
            foreach (var co in mb.m_Coroutines.ToArray())
            {
                var s = co.m_State;
                if ((routine != null && ReferenceEquals(s.routine, routine)) || (coroutine != null && ReferenceEquals(co, coroutine)) || (method != null && s.method == method))
                    Kill(co);
            }
        }

        internal static void StopAll(MonoBehaviour mb)
        {
            foreach (var co in mb.m_Coroutines.ToArray()) Kill(co);
        }

        internal static void Resume(Phase phase)
        {
            foreach (var co in s_All.ToArray())
            {
                if (co.m_Done) continue;
                var s = co.m_State;
                if (s.owner.m_Destroyed) { Kill(co); continue; }
                bool ready = false;
                switch (s.wait)
                {
                    case Wait.Frame: ready = phase == Phase.Update && s.frame < FrameLoop.frame; break;
                    case Wait.Seconds: ready = phase == Phase.Update && s.frame < FrameLoop.frame && Time.timeAsDouble >= s.until - 1e-9; break;
                    case Wait.Fixed: ready = phase == Phase.FixedUpdate; break;
                    case Wait.EndOfFrame: ready = phase == Phase.EndOfFrame; break;
                    case Wait.Async: ready = phase == Phase.Update && s.op.isDone; break;
                    case Wait.Custom:
                        if (phase != Phase.Update) break;
                        try { ready = !s.custom.keepWaiting; } catch (Exception e) { Debug.LogException(e); ready = true; }
                        break;
                }
                if (ready) Advance(co);
            }
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat)
        {
            if ((object)mb == null || mb.m_Destroyed) return;
            if (repeat == 0f) repeat = 0.00001f;
            mb.m_Invokes.Add(new InvokeEntry { method = method, next = Time.timeAsDouble + Math.Max(0f, time), repeat = repeat });
            if (!s_Invokers.Contains(mb)) s_Invokers.Add(mb);
        }

        internal static void RunInvokes()
        {
            double now = Time.timeAsDouble + 1e-9;
            foreach (var mb in s_Invokers.ToArray())
            {
                if (mb.m_Destroyed || mb.m_Invokes.Count == 0) { s_Invokers.Remove(mb); continue; }
                foreach (var e in mb.m_Invokes.ToArray())
                {
                    if (e.next > now || !mb.m_Invokes.Contains(e)) continue;
                    if (e.repeat > 0f) e.next += e.repeat; else mb.m_Invokes.Remove(e);
                    if (mb.m_Destroyed) break;
                    if (!Messages.Call(mb, e.method))
                        Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + e.method + " couldn't be called.");
                }
            }
        }
    }
}
