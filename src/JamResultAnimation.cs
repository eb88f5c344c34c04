/*
 * Counts a rank label from fromValue to toValue over duration seconds after delay, then calls
 * onFinish. Animate normalizes the values and either starts the delayed count in Update or
 * finishes at once. UpdateInitialState shows fromValue, or an activity indicator when there is
 * none, before any animation.
 */
using System;
using UnityEngine;

public class JamResultAnimation : MonoBehaviour
{
    [HideInInspector]
    public System.Action onFinish;
    private float t;
    private long current;

    public GameObject climbed;
    public TurboLabel valueLabel;
    public GameObject activityIndicator;
    public float duration;
    public float delay;

    [HideInInspector]
    public long fromValue = -1;
    [HideInInspector]
    public long toValue = -1;
    [HideInInspector]
    public string format = "#{0:n0}";

    public bool delayDone { get; protected set; }

    public bool animationDone { get; protected set; }

    protected float normalizedT
    {
        get { return t / duration; }
    }

    public void Animate()
    {
        if( !gameObject.activeSelf )
        {
            if( onFinish != null )
            {
                onFinish();
            }
            return;
        }

        // A missing target keeps the start, and a start below the target is raised to it, so the
        // count only moves down or stays put; e.g. from 120 to 95.
        if (toValue <= 0) toValue = fromValue;
        if (fromValue < toValue)
            fromValue = toValue;
        activityIndicator.SetActive(false);
        valueLabel.text = fromValue > 0 ? string.Format(format, fromValue) : "#-";
        valueLabel.gameObject.SetActive(true);

        if (fromValue != toValue)
        {
            Invoke("BeginAnimation", delay);
        }
        else
        {
            delayDone = true;
            animationDone = true;
            if (onFinish != null) onFinish();
        }
    }

    void BeginAnimation()
    {
        delayDone = true;
        // The climbed marker shows only when the number falls.
        climbed.GetComponent<UISprite>().alpha = toValue < fromValue ? 1 : 0;
    }

    public void UpdateInitialState()
    {
        if( fromValue > 0 )
        {
            activityIndicator.SetActive(false);
            valueLabel.text = string.Format(format, fromValue);
            valueLabel.gameObject.SetActive(true);
        }
        else
        {
            activityIndicator.SetActive(true);
            valueLabel.gameObject.SetActive(false);
        }
    }

    public virtual void Start()
    {
        delayDone = false;
        animationDone = false;
        current = 0;
        t = 0;
        climbed.GetComponent<UISprite>().alpha = 0;
    }

    public virtual void Update()
    {
        if (delayDone && !animationDone)
        {
            t += Time.deltaTime;
            // E.g. from 120 to 95 over 1 s, halfway gives Lerp 107.5, shown as #107.
            current = (int)Mathf.Lerp(fromValue, toValue, normalizedT);
            if (t >= duration)
            {
                current = toValue;
                animationDone = true;
                if (onFinish != null) onFinish();
            }
            // Values of 0 or less show #- instead of a number.
            valueLabel.text = current > 0 ? string.Format(format, current) : "#-";
        }
    }
}
