// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal Scheduler.State m_State;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_End = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_End < 0) m_End = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_End - 1e-9) return true;
                m_End = -1;
                return false;
            }
        }
        public override void Reset() { m_End = -1; }
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;
        float m_Progress;
        Action<AsyncOperation> m_Completed;

        public AsyncOperation() { }

        public virtual bool isDone { get { return m_IsDone; } }
        public virtual float progress { get { return m_IsDone ? 1f : m_Progress; } }
        /// <summary>
        /// Only stored: SetDone never checks it, unlike Unity, where false holds a scene load at
        /// progress 0.9 and keeps isDone false.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) { try { value(this); } catch (Exception e) { Debug.LogException(e); } }
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        internal void SetProgress(float p) { m_Progress = p; }

        internal void SetDone()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            var c = m_Completed;
            m_Completed = null;
            if (c != null) { try { c(this); } catch (Exception e) { Debug.LogException(e); } }
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
    }
}
