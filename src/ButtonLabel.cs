/*
 * Recolours a label and its effect colour on hover and press. Init stores the label's original
 * colours, OnHover and OnPress swap in the hover or pressed colours and fall back to the
 * originals, and OnDisable restores them. The handlers call Start on demand so they work before
 * Unity has run it.
 */
using UnityEngine;

[AddComponentMenu("NGUI/Interaction/Button Label")]
public class ButtonLabel : MonoBehaviour
{
    public UILabel label;
    public Color hover = new Color(0.6f, 1f, 0.2f, 1f);
    public Color hoverEffect = new Color(0.6f, 1f, 0.2f, 1f);
    public Color pressed = Color.grey;
    public Color pressedEffect = Color.grey;

    protected Color mColor;
    protected Color mEffectColor;
    protected bool mStarted;
    /// <summary>
    /// True after a hover turned the label to the hover colour. OnEnable re-checks the highlight
    /// only then.
    /// </summary>
    protected bool mHighlighted;

    void Start()
    {
        if (!mStarted)
        {
            Init();
            mStarted = true;
        }
    }

    protected virtual void OnEnable()
    {
        if (mStarted && mHighlighted)
        {
            OnHover(UICamera.IsHighlighted(gameObject));
        }
    }

    void OnDisable()
    {
        if (mStarted && label != null)
        {
            // Restoring here keeps a disabled button from staying in its hover or pressed colours.
            label.color = mColor;
            label.effectColor = mEffectColor;
        }
    }

    protected void Init()
    {
        if (label == null)
        {
            // Falls back to a UILabel on the same object.
            label = GetComponent<UILabel>();
        }

        if (label != null)
        {
            mColor = label.color;
            mEffectColor = label.effectColor;
        }
        else
        {
            // With no label, white is stored as the original colours.
            mColor = Color.white;
            mEffectColor = Color.white;
        }
        // When called from Start this does nothing, because mStarted is set only after Init
        // returns.
        OnEnable();
    }

    public virtual void OnPress(bool isPressed)
    {
        if (enabled)
        {
            if (!mStarted)
            {
                Start();
            }

            if (label != null)
            {
                // Press wins; on release the hover colour is used if the pointer is still over the
                // button, else the original.
                Color labelColor = isPressed ? pressed : (UICamera.IsHighlighted(gameObject) ? hover : mColor);
                Color effectColor = isPressed ? pressedEffect : (UICamera.IsHighlighted(gameObject) ? hoverEffect : mEffectColor);
                label.color = labelColor;
                label.effectColor = effectColor;
            }
        }
    }

    public virtual void OnHover(bool isOver)
    {
        if (enabled)
        {
            if (!mStarted)
            {
                Start();
            }

            if (label != null)
            {
                label.color = (isOver ? hover : mColor);
                label.effectColor = (isOver ? hoverEffect : mEffectColor);
                mHighlighted = isOver;
            }
        }
    }
}
