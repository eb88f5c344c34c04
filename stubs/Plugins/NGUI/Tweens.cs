// Stand-in for the NGUI UI toolkit (tweens, ActiveAnimation): plain replacement so the game's code runs; not NGUI's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AnimationOrTween
{
    public enum Direction { Reverse = -1, Toggle = 0, Forward = 1 }
    public enum EnableCondition { DoNothing = 0, EnableThenPlay, IgnoreDisabledState }
    public enum DisableCondition { DisableAfterReverse = -1, DoNotDisable = 0, DisableAfterForward = 1 }
}

// Advances a factor from 0 to 1 (or back) over duration seconds with the frames, after delay,
// and raises onFinished when a one-shot run ends.
public abstract class UITweener : MonoBehaviour
{
    public enum Method { Linear, EaseIn, EaseOut, EaseInOut, BounceIn, BounceOut }
    public enum Style { Once, Loop, PingPong }

    public static UITweener current;

    public Method method = Method.Linear;
    public Style style = Style.Once;
    public AnimationCurve animationCurve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 1f), new Keyframe(1f, 1f, 1f, 0f));
    public bool ignoreTimeScale = true;
    public float delay;
    public float duration = 1f;
    public bool steeperCurves;
    public int tweenGroup;
    public List<EventDelegate> onFinished = new List<EventDelegate>();

    [NonSerialized] bool mStarted;
    [NonSerialized] float mDelayLeft;
    [NonSerialized] float mDuration;
    [NonSerialized] float mAmountPerDelta = 1000f;
    [NonSerialized] float mFactor;

    public float amountPerDelta
    {
        get
        {
            if (mDuration != duration)
            {
                mDuration = duration;
                mAmountPerDelta = Mathf.Abs(duration > 0f ? 1f / duration : 1000f) * Mathf.Sign(mAmountPerDelta);
            }
            return mAmountPerDelta;
        }
    }

    protected virtual void Start() { Update(); }

    protected virtual void Update()
    {
        float delta = ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
        if (!mStarted)
        {
            mStarted = true;
            mDelayLeft = delay;
            delta = 0f;
        }
        if (mDelayLeft > 0f)
        {
            mDelayLeft -= delta;
            if (mDelayLeft > 0f) return;
            delta = -mDelayLeft;
            mDelayLeft = 0f;
        }

        float step = amountPerDelta;
        mFactor += duration == 0f ? 1f : step * delta;

        if (style == Style.Loop)
        {
            if (mFactor > 1f) mFactor -= Mathf.Floor(mFactor);
        }
        else if (style == Style.PingPong)
        {
            if (mFactor > 1f) { mFactor = 1f - (mFactor - Mathf.Floor(mFactor)); mAmountPerDelta = -mAmountPerDelta; }
            else if (mFactor < 0f) { mFactor = -mFactor; mFactor -= Mathf.Floor(mFactor); mAmountPerDelta = -mAmountPerDelta; }
        }

        if (style == Style.Once && (duration == 0f || mFactor > 1f || mFactor < 0f))
        {
            mFactor = Mathf.Clamp01(mFactor);
            Sample(mFactor, true);
            enabled = false;
            RaiseFinished();
        }
        else Sample(mFactor, false);
    }

    void RaiseFinished()
    {
        UITweener before = current;
        current = this;
        try { EventDelegate.Execute(onFinished); }
        finally { current = before; }
    }

    public void SetOnFinished(EventDelegate.Callback del) { EventDelegate.Set(onFinished, del); }
    public void AddOnFinished(EventDelegate.Callback del) { EventDelegate.Add(onFinished, del); }

    void OnDisable() { mStarted = false; }

    public void Sample(float factor, bool isFinished)
    {
        float val = Mathf.Clamp01(factor);
        switch (method)
        {
            case Method.EaseIn:
                val = 1f - Mathf.Sin(0.5f * Mathf.PI * (1f - val));
                if (steeperCurves) val *= val;
                break;
            case Method.EaseOut:
                val = Mathf.Sin(0.5f * Mathf.PI * val);
                if (steeperCurves) { val = 1f - val; val = 1f - val * val; }
                break;
            case Method.EaseInOut:
                val = val - Mathf.Sin(val * 2f * Mathf.PI) / (2f * Mathf.PI);
                if (steeperCurves) { val = val * 2f - 1f; float s = Mathf.Sign(val); val = 1f - Mathf.Abs(val); val = 1f - val * val; val = s * val * 0.5f + 0.5f; }
                break;
            case Method.BounceIn: val = 1f - Bounce(1f - val); break;
            case Method.BounceOut: val = Bounce(val); break;
        }
        OnUpdate(animationCurve != null && animationCurve.length > 0 ? animationCurve.Evaluate(val) : val, isFinished);
    }

    static float Bounce(float t)
    {
        if (t < 1f / 2.75f) return 7.5625f * t * t;
        if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
        if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
        t -= 2.625f / 2.75f;
        return 7.5625f * t * t + 0.984375f;
    }

    public void PlayForward() { Play(true); }
    public void PlayReverse() { Play(false); }

    public virtual void Play(bool forward)
    {
        mAmountPerDelta = Mathf.Abs(amountPerDelta);
        if (!forward) mAmountPerDelta = -mAmountPerDelta;
        if (!enabled) { enabled = true; mStarted = false; }
        Update();
    }

    public void ResetToBeginning()
    {
        mStarted = false;
        mFactor = amountPerDelta < 0f ? 1f : 0f;
        Sample(mFactor, false);
    }

    protected abstract void OnUpdate(float factor, bool isFinished);

    public virtual void SetStartToCurrentValue() { }
    public virtual void SetEndToCurrentValue() { }

    public static T Begin<T>(GameObject go, float duration) where T : UITweener
    {
        T comp = null;
        foreach (T t in go.GetComponents<T>())
            if (t != null && t.tweenGroup == 0) { comp = t; break; }
        if (comp == null) comp = go.AddComponent<T>();
        comp.mStarted = false;
        comp.duration = duration;
        comp.mFactor = 0f;
        comp.mAmountPerDelta = Mathf.Abs(comp.amountPerDelta);
        comp.style = Style.Once;
        comp.animationCurve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 1f), new Keyframe(1f, 1f, 1f, 0f));
        comp.enabled = true;
        return comp;
    }

    // As in NGUI, a tween begun with no duration jumps to its end and switches itself off at
    // once, without raising onFinished (MenuSystem.ChangeBackground checks enabled for that).
    protected void FinishAtOnceIfInstant()
    {
        if (duration > 0f) return;
        mFactor = 1f;
        Sample(1f, true);
        enabled = false;
    }
}

// A tween between two values of one type, begun from the current value.
public abstract class UITweener<TValue> : UITweener
{
    public TValue from;
    public TValue to;

    public abstract TValue value { get; set; }

    public override void SetStartToCurrentValue() { from = value; }
    public override void SetEndToCurrentValue() { to = value; }

    protected static T Begin<T>(GameObject go, float duration, TValue target) where T : UITweener<TValue>
    {
        T comp = Begin<T>(go, duration);
        comp.from = comp.value;
        comp.to = target;
        comp.FinishAtOnceIfInstant();
        return comp;
    }
}

public class TweenAlpha : UITweener<float>
{
    public TweenAlpha() { from = 1f; to = 1f; }

    UIRect Target
    {
        get
        {
            // Only a UIRect on this object or below it is faded, while NGUI's TweenAlpha also
            // fades a SpriteRenderer or a renderer's material when there is no UIRect.
            UIRect r = GetComponent<UIRect>();
            return r != null ? r : GetComponentInChildren<UIRect>();
        }
    }

    public override float value
    {
        get { UIRect r = Target; return r != null ? r.alpha : 1f; }
        set { UIRect r = Target; if (r != null) r.alpha = value; }
    }

    protected override void OnUpdate(float factor, bool isFinished) { value = Mathf.Lerp(from, to, factor); }

    public static TweenAlpha Begin(GameObject go, float duration, float alpha) { return Begin<TweenAlpha>(go, duration, alpha); }
}

public class TweenPosition : UITweener<Vector3>
{
    public bool worldSpace;

    public override Vector3 value
    {
        get { return worldSpace ? transform.position : transform.localPosition; }
        set { if (worldSpace) transform.position = value; else transform.localPosition = value; }
    }

    protected override void OnUpdate(float factor, bool isFinished) { value = from * (1f - factor) + to * factor; }

    public static TweenPosition Begin(GameObject go, float duration, Vector3 pos) { return Begin(go, duration, pos, false); }

    public static TweenPosition Begin(GameObject go, float duration, Vector3 pos, bool worldSpace)
    {
        TweenPosition comp = Begin<TweenPosition>(go, duration);
        comp.worldSpace = worldSpace;
        comp.from = comp.value;
        comp.to = pos;
        comp.FinishAtOnceIfInstant();
        return comp;
    }
}

public class TweenScale : UITweener<Vector3>
{
    public TweenScale() { from = Vector3.one; to = Vector3.one; }

    public override Vector3 value { get { return transform.localScale; } set { transform.localScale = value; } }

    protected override void OnUpdate(float factor, bool isFinished) { value = from * (1f - factor) + to * factor; }

    public static TweenScale Begin(GameObject go, float duration, Vector3 scale) { return Begin<TweenScale>(go, duration, scale); }
}

// Plays a legacy Animation clip and raises onFinished when it ends. Clips have no length here, so
// a play ends on the first frame after it started (while the component is enabled).
public class ActiveAnimation : MonoBehaviour
{
    public static ActiveAnimation current;

    public List<EventDelegate> onFinished = new List<EventDelegate>();

    [NonSerialized] public bool mNotify;
    [NonSerialized] Animation mAnim;
    [NonSerialized] string mClip = "";
    [NonSerialized] AnimationOrTween.Direction mLastDirection = AnimationOrTween.Direction.Toggle;
    [NonSerialized] AnimationOrTween.Direction mDisableDirection = AnimationOrTween.Direction.Toggle;
    [NonSerialized] bool mPlaying;
    [NonSerialized] int mPlayFrame;

    public bool isPlaying { get { return mPlaying; } }

    public void Reset()
    {
        if (mAnim == null || string.IsNullOrEmpty(mClip)) return;
        AnimationState st = mAnim[mClip];
        if (st != null) st.time = mLastDirection == AnimationOrTween.Direction.Reverse ? st.length : 0f;
    }

    void Play(string clipName, AnimationOrTween.Direction playDirection)
    {
        if (playDirection == AnimationOrTween.Direction.Toggle)
            playDirection = mLastDirection != AnimationOrTween.Direction.Forward ? AnimationOrTween.Direction.Forward : AnimationOrTween.Direction.Reverse;
        mClip = string.IsNullOrEmpty(clipName) ? (mAnim.clip != null ? mAnim.clip.name : "") : clipName;
        // The clip always plays forward at normal speed, and the direction only steers Toggle and
        // the disable check, while NGUI plays a reverse run backwards from the clip's end.
        if (!string.IsNullOrEmpty(mClip)) mAnim.Play(mClip);
        mLastDirection = playDirection;
        mNotify = true;
        mPlaying = true;
        mPlayFrame = Time.frameCount;
        enabled = true;
    }

    void Update()
    {
        if (!mPlaying || Time.frameCount <= mPlayFrame) return;
        mPlaying = false;
        if (mAnim != null && !string.IsNullOrEmpty(mClip)) mAnim.Stop(mClip);
        enabled = false;
        if (!mNotify) return;
        mNotify = false;

        ActiveAnimation before = current;
        current = this;
        try { EventDelegate.Execute(onFinished); }
        finally { current = before; }

        if (mDisableDirection != AnimationOrTween.Direction.Toggle && mLastDirection == mDisableDirection)
            NGUITools.SetActive(gameObject, false);
    }

    public static ActiveAnimation Play(Animation anim, string clipName, AnimationOrTween.Direction playDirection,
        AnimationOrTween.EnableCondition enableBeforePlay, AnimationOrTween.DisableCondition disableCondition)
    {
        if (anim == null) return null;
        GameObject go = anim.gameObject;
        if (!go.activeInHierarchy)
        {
            if (enableBeforePlay != AnimationOrTween.EnableCondition.EnableThenPlay) return null;
            NGUITools.SetActive(go, true);
        }
        ActiveAnimation aa = go.GetComponent<ActiveAnimation>();
        if (aa == null) aa = go.AddComponent<ActiveAnimation>();
        aa.mAnim = anim;
        aa.mDisableDirection = (AnimationOrTween.Direction)(int)disableCondition;
        aa.onFinished.Clear();
        aa.Play(clipName, playDirection);
        return aa;
    }

    public static ActiveAnimation Play(Animation anim, AnimationOrTween.Direction playDirection)
    {
        return Play(anim, null, playDirection, AnimationOrTween.EnableCondition.DoNothing, AnimationOrTween.DisableCondition.DoNotDisable);
    }
}
