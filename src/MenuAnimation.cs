/*
 * Plays one animation clip per menu transition (push in, push out, pop in, pop out) on a
 * GameObject, with optional reverse playback and a delay for each. The static PlayAnimations
 * overloads walk an object tree depth first and call Play on every enabled MenuAnimation they
 * meet. They return the ActiveAnimation with the longest delay plus clip length, so callers can
 * hook a single finish callback onto it. Play registers the clip on the Animation component and
 * holds playback back with a real-time coroutine until the delay has passed. OnDisable runs any
 * pending finish callbacks when an object is switched off mid-animation.
 */
using System;
using System.Diagnostics;
using System.Collections;
using UnityEngine;
using DisableCondition = AnimationOrTween.DisableCondition;
using EnableCondition = AnimationOrTween.EnableCondition;

/// <summary>
/// Plays animations forward or in reverse, based on settings set on this component
/// </summary>
[RequireComponent(typeof(Animation))]
public class MenuAnimation : MonoBehaviour
{
    /// <summary>
    /// The clip played for each Direction; a null clip means that direction plays nothing and
    /// reports zero length.
    /// </summary>
    public AnimationClip pushInAnimation;
    public AnimationClip pushOutAnimation;
    public AnimationClip popInAnimation;
    public AnimationClip popOutAnimation;

    /// <summary>
    /// When set, the matching clip plays backwards instead of forwards.
    /// </summary>
    public bool reversePushIn = false;
    public bool reversePushOut = false;
    public bool reversePopIn = false;
    public bool reversePopOut = false;

    /// <summary>
    /// Added to the delay the caller passes to Play before that direction's clip starts.
    /// </summary>
    public float pushInDelay = 0f;
    public float pushOutDelay = 0f;
    public float popInDelay = 0f;
    public float popOutDelay = 0f;

    public enum Direction
    {
        PushIn,
        PushOut,
        PopIn,
        PopOut
    }

    [Obsolete("use push/pop delay instead")]
    [SerializeField]
    private float delay = 0f;

    public bool popIsReversedPushAnimation = true;
    public bool sameInAndOutDelay = true;

    private void Awake()
    {
        // Clips must start only through Play, never on their own when the object activates.
        GetComponent<Animation>().playAutomatically = false;

        // Copies the obsolete single delay into all four delays, but only when none of them has
        // been set, so explicit per-direction values always win.
        if (pushInDelay == 0f &&
            pushOutDelay == 0f &&
            popInDelay == 0f &&
            popOutDelay == 0f &&
            delay != 0f)
        {
            pushInDelay = pushOutDelay = popInDelay = popOutDelay = delay;
        }

        // Zeroed so the copy above cannot happen again.
        delay = 0f;
    }

    /// <summary>
    /// Both push directions share one delay and both pop directions share the other.
    /// </summary>
    public void SetDelays(float pushDelay, float popDelay)
    {
        pushInDelay = pushOutDelay = pushDelay;
        popInDelay = popOutDelay = popDelay;
    }

    public static ActiveAnimation PlayAnimations(GameObject objectToAnimate, Direction dir, float delay, EventDelegate onFinished = null)
    {
        return PlayAnimations(new[] { objectToAnimate }, dir, delay, onFinished);
    }

    public static ActiveAnimation PlayAnimations(GameObject[] objectsToAnimate, Direction dir, float delay = 0f, EventDelegate onFinished = null)
    {
        float length = 0f;
        ActiveAnimation anim = PlayAnimations(objectsToAnimate, dir, delay, out length);
        // With nothing playing, the callback runs at once, so the caller is always notified.
        if (anim == null)
        {
            if (onFinished != null)
                onFinished.Execute();
        }
        else
        {
            anim.onFinished.Add(onFinished);
        }

        return anim;
    }

    public static ActiveAnimation PlayAnimations(GameObject objectToAnimate, Direction dir, float delay, out float longestAnimLength)
    {
        return PlayAnimations(new[] { objectToAnimate }, dir, delay, out longestAnimLength);
    }

    /// <summary>
    /// Each object's own clip sets the result first. A child subtree replaces it only when its
    /// total length is strictly greater, e.g. own 0.4 s against child 0.6 s gives the child's
    /// ActiveAnimation and 0.6.
    /// </summary>
    public static ActiveAnimation PlayAnimations(GameObject[] objectsToAnimate, Direction dir, float delay, out float longestAnimLength)
    {
        longestAnimLength = 0f;
        ActiveAnimation longestAnim = null;

        for (int i = 0; i < objectsToAnimate.Length; ++i)
        {
            GameObject go = objectsToAnimate[i];
            MenuAnimation anim = go.GetComponent<MenuAnimation>();

            // A missing or disabled component skips only this object; its children are still
            // visited.
            if (anim != null && anim.enabled)
            {
                longestAnim = anim.Play(dir, delay, out longestAnimLength);
            }

            Transform t = go.transform;
            for (int childIdx = 0; childIdx < t.childCount; ++childIdx)
            {
                // Inactive children are skipped together with their whole subtree.
                if (!t.GetChild(childIdx).gameObject.activeSelf)
                    continue;

                float animLength;
                ActiveAnimation childLongestAnim = PlayAnimations(t.GetChild(childIdx).gameObject, dir, delay, out animLength);

                if (animLength > longestAnimLength)
                {
                    longestAnimLength = animLength;
                    longestAnim = childLongestAnim;
                }
            }
        }

        return longestAnim;
    }

    public ActiveAnimation Play(Direction dir, float startDelay, out float animLength)
    {
        AnimationClip clip = null;
        bool reverse = false;
        float animDelay = 0f;

        switch (dir)
        {
            case Direction.PushIn:
                clip = pushInAnimation;
                reverse = reversePushIn;
                animDelay = pushInDelay;
                break;
            case Direction.PushOut:
                clip = pushOutAnimation;
                reverse = reversePushOut;
                animDelay = pushOutDelay;
                break;
            case Direction.PopIn:
                clip = popInAnimation;
                reverse = reversePopIn;
                animDelay = popInDelay;
                break;
            case Direction.PopOut:
                clip = popOutAnimation;
                reverse = reversePopOut;
                animDelay = popOutDelay;
                break;
        }

        // Called before the null check because AddClip ignores null; the clip has to be registered
        // because ActiveAnimation.Play looks it up by name.
        AddClip(clip);
        if (clip == null)
        {
            animLength = 0f;
            return null;
        }

        AnimationOrTween.Direction direction = (reverse ? AnimationOrTween.Direction.Reverse : AnimationOrTween.Direction.Forward);
        // For example, a start delay of 0.2 plus pushInDelay 0.3 gives 0.5 s.
        float totalDelay = startDelay + animDelay;

        if (totalDelay == 0) {
            // A zero total becomes a tiny positive value, so it still goes through the deferred
            // start below.
            totalDelay = 0.0001f;
        }

        ActiveAnimation anim = ActiveAnimation.Play(GetComponent<Animation>(), clip.name,
            direction, EnableCondition.EnableThenPlay, DisableCondition.DoNotDisable);
        // A clip that is not already running is rewound to its start, so it doesn't resume partway
        // through.
        if (!anim.isPlaying) {
            anim.Reset();
        }

        // Only a negative total lets the animation run straight away. Otherwise it stays disabled
        // until PlayLater turns it back on.
        if (totalDelay >= 0)
        {
            anim.enabled = false;
            StartCoroutine(PlayLater(anim, totalDelay));
        }

        // The reported length includes the delay; for example, 0.5 s delay plus a 1.2 s clip gives
        // 1.7.
        animLength = totalDelay + clip.length;
        return anim;
    }

    private IEnumerator PlayLater(ActiveAnimation anim, float animDelay)
    {
        // Measured in real time, so Time.timeScale does not stretch or pause the delay.
        float starttime = Time.realtimeSinceStartup;
        YieldInstruction wait = new YieldInstruction();
        while (Time.realtimeSinceStartup - starttime < animDelay)
        {
            yield return wait;
        }
        anim.enabled = true;
    }

    private void AddClip(AnimationClip clip)
    {
        Animation anim = GetComponent<Animation>();

        // Registers each clip only once, keyed by its name; the component is also switched on so
        // it can play.
        if (clip != null && anim.GetClip(clip.name) == null)
        {
            anim.AddClip(clip, clip.name);
            anim.enabled = true;
        }
    }

    /// <summary>
    /// The Conditional attribute removes every call to this method outside editor builds.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    public void AnimationsUpdated()
    {
        AddClip(pushInAnimation);
        AddClip(pushOutAnimation);
        AddClip(popInAnimation);
        AddClip(popOutAnimation);
    }

    private void OnDisable()
    {
        // Objects switched off by a scene load are ignored, so no errors or callbacks come from
        // that.
        if (SceneLoader.isLoading)
        {
            return;
        }

        ActiveAnimation animation = gameObject.GetComponent<ActiveAnimation>();
        // Acts only if an ActiveAnimation on this object still had finish callbacks waiting to be
        // notified.
        if (animation != null && animation.mNotify && animation.onFinished.Count > 0)
        {
            GameObject go = gameObject;
            string path = go.name;
            while (go.transform.parent != null)
            {
                go = go.transform.parent.gameObject;
                // Builds the path from the root down, e.g. "Root>Menu>Button".
                path = go.name + ">" + path;
            }
            UnityEngine.Debug.LogError("MenuAnimation '" + animation.name + "' on GameObject  '" + path + "' was disabled before it was finished.");
            // Stops the animation from sending its own notification later, so the callbacks cannot
            // run twice.
            animation.mNotify = false;

            // Execute the callbacks
            var callbacks = new System.Collections.Generic.List<EventDelegate>(animation.onFinished);
            // Callbacks run from a copy after the list is cleared, so a callback that adds to
            // onFinished does not change this loop.
            animation.onFinished.Clear();

            for (int i = 0; i < callbacks.Count; ++i)
            {
                if (callbacks[i] != null)
                {
                    callbacks[i].Execute();
                }
            }
        }
    }

    /// <summary>
    /// Unlike PlayAnimations, this recursion also visits inactive children.
    /// </summary>
    public static void EnableAnimationsInChildren(Transform transform, bool enable)
    {
        MenuAnimation menuAnim = transform.GetComponent<MenuAnimation>();

        if (menuAnim != null)
        {
            menuAnim.enabled = enable;
        }

        for (int childIdx = 0; childIdx < transform.childCount; ++childIdx)
        {
            Transform t = transform.GetChild(childIdx);
            EnableAnimationsInChildren(t, enable);
        }
    }
}
