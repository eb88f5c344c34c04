/*
 * Holds a value of T that a subclass later replaces by calling UpdateFinished or records as failed
 * by calling UpdateFailed, exposing the outcome through the updated and failed flags. Callbacks
 * assigned after the outcome is known are invoked at once by their setters, so a late subscriber
 * still receives the result. Poll does nothing here and is virtual so subclasses can do work when
 * polled.
 */
using UnityEngine;

namespace Drasania.Net {
    public class Cached<T> : Pollable {
        public delegate void CachedItemUpdatedDelegate(T item);
        public delegate void UpdateFailedDelegate(ResponseStatus status);


        public bool updated { get; private set; }
        public bool failed { get; private set; }

        private T item = default(T);

        CachedItemUpdatedDelegate m_onUpdate = null;
        public CachedItemUpdatedDelegate onUpdate {
            private get { return m_onUpdate; }
            set {
                m_onUpdate = value;
                // Replays a finished update to a newly assigned handler; a null item is never
                // delivered even when updated is true.
                if(updated && m_onUpdate != null && item != null) {
                    m_onUpdate(item);
                }
            }
        }

        UpdateFailedDelegate m_onFail = null;
        public UpdateFailedDelegate onFail {
            private get { return m_onFail; }
            set {
                m_onFail = value;
                if(failed && m_onFail != null) {
                    m_onFail(status);
                }
            }
        }

        ResponseStatus status = ResponseStatus.SUCCESS;

        public Cached(T item) {
            this.item = item;
            updated = false;
            failed = false;
            // Goes through the setter, but updated is false here, so nothing is invoked.
            onUpdate = null;
            onFail = null;
            status = ResponseStatus.SUCCESS;
        }

        public T Get() {
            return item;
        }

        protected void UpdateFinished(T item) {
            this.item = item;
            updated = true;
            // updated becomes true even for a null item, yet handlers see only non-null items.
            if(onUpdate != null && item != null)
                onUpdate(item);
        }

        protected void UpdateFailed(ResponseStatus status, string errorMessage) {
            Debug.LogWarning("Failed to update cached item of type " + typeof(T) + " due to: " + errorMessage);
            this.status = status;
            // updated is not cleared, so both flags can be true after a success followed by a
            // failure.
            failed = true;
            if(onFail != null)
                onFail(status);
        }

        public virtual void Poll() {

        }
    }
}
