// Stand-in for the NGUI UI toolkit (buttons, toggles, inputs, sliders): plain replacement so the game's code runs; not NGUI's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIButtonColor : UIWidgetContainer
{
    public enum State { Normal, Hover, Pressed, Disabled }

    public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
    public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
    public Color disabledColor = Color.grey;
    public float duration = 0.2f;

    [NonSerialized] GameObject mTweenTarget;
    [NonSerialized] protected Color mStartingColor;
    [NonSerialized] protected Color mDefaultColor;
    [NonSerialized] protected bool mInitDone;
    [NonSerialized] protected State mState = State.Normal;

    public GameObject tweenTarget { get { return mTweenTarget != null ? mTweenTarget : gameObject; } set { mTweenTarget = value; mInitDone = false; } }
    public UIWidget tweenWidget { get { return tweenTarget.GetComponent<UIWidget>(); } }
    public State state { get { return mState; } set { SetState(value, false); } }

    public Color defaultColor
    {
        get { if (!mInitDone) OnInit(); return mDefaultColor; }
        set { if (!mInitDone) OnInit(); mDefaultColor = value; UpdateColor(false); }
    }

    public virtual bool isEnabled { get { return enabled; } set { enabled = value; } }

    protected virtual void OnInit()
    {
        mInitDone = true;
        UIWidget w = tweenWidget;
        mDefaultColor = w != null ? w.color : Color.white;
        mStartingColor = mDefaultColor;
    }

    public void ResetDefaultColor() { defaultColor = mStartingColor; }

    public virtual void SetState(State state, bool instant)
    {
        if (!mInitDone) OnInit();
        mState = state;
        UpdateColor(instant);
    }

    // Colours change at once: there is nothing drawn to fade.
    public void UpdateColor(bool instant)
    {
        if (!mInitDone) OnInit();
        UIWidget w = tweenWidget;
        if (w == null) return;
        switch (mState)
        {
            case State.Hover: w.color = hover; break;
            case State.Pressed: w.color = pressed; break;
            case State.Disabled: w.color = disabledColor; break;
            default: w.color = mDefaultColor; break;
        }
    }

    protected virtual void OnEnable() { if (mInitDone) SetState(isEnabled ? State.Normal : State.Disabled, true); }
    protected virtual void OnDisable() { if (mInitDone && mState != State.Disabled) SetState(State.Normal, true); }

    protected virtual void OnPress(bool isPressed)
    {
        if (!isEnabled) return;
        SetState(isPressed ? State.Pressed : (UICamera.IsHighlighted(gameObject) ? State.Hover : State.Normal), false);
    }

    protected virtual void OnHover(bool isOver)
    {
        if (!isEnabled) return;
        SetState(isOver ? State.Hover : State.Normal, false);
    }
}

public class UIButton : UIButtonColor
{
    public static UIButton current;

    public string hoverSprite;
    public string pressedSprite;
    public string disabledSprite;
    public bool pixelSnap;
    public List<EventDelegate> onClick = new List<EventDelegate>();

    [NonSerialized] string mNormalSprite;

    public UISprite sprite
    {
        get
        {
            GameObject t = tweenTarget;
            UISprite s = t.GetComponent<UISprite>();
            // A button's art is missing here, so a blank sprite stands in for it.
            if (s == null) s = t.AddComponent<UISprite>();
            return s;
        }
    }

    public string normalSprite
    {
        get { if (!mInitDone) OnInit(); return mNormalSprite; }
        set
        {
            if (!mInitDone) OnInit();
            mNormalSprite = value;
            if (mState == State.Normal) SetSprite(value);
        }
    }

    // NGUI reads the collider: a button is enabled when its collider is. Without a collider the
    // component's own enabled flag stands for it.
    public override bool isEnabled
    {
        get
        {
            if (!enabled) return false;
            var col = GetComponent<Collider>();
            // NGUI also counts an enabled Collider2D, and it treats a button that has no collider
            // at all as disabled. This stub instead enables such a button whenever the component
            // is enabled.
            return col == null || col.enabled;
        }
        set
        {
            if (isEnabled == value) return;
            var col = GetComponent<Collider>();
            if (col != null) col.enabled = value;
            else enabled = value;
            SetState(value ? State.Normal : State.Disabled, false);
        }
    }

    protected override void OnInit()
    {
        base.OnInit();
        UISprite s = tweenTarget.GetComponent<UISprite>();
        if (mNormalSprite == null) mNormalSprite = s != null ? s.spriteName : "";
    }

    public override void SetState(State state, bool instant)
    {
        base.SetState(state, instant);
        switch (state)
        {
            case State.Hover: SetSprite(hoverSprite); break;
            case State.Pressed: SetSprite(pressedSprite); break;
            case State.Disabled: SetSprite(disabledSprite); break;
            default: SetSprite(mNormalSprite); break;
        }
    }

    protected void SetSprite(string name)
    {
        if (string.IsNullOrEmpty(name)) name = mNormalSprite;
        if (string.IsNullOrEmpty(name)) return;
        UISprite s = tweenTarget.GetComponent<UISprite>();
        if (s != null && s.spriteName != name)
        {
            s.spriteName = name;
            if (pixelSnap) s.MakePixelPerfect();
        }
    }

    protected virtual void OnClick()
    {
        if (current != null || !isEnabled) return;
        current = this;
        try { EventDelegate.Execute(onClick); }
        finally { current = null; }
    }
}

public class UIImageButton : MonoBehaviour
{
    [NonSerialized] public UISprite target;
    public string normalSprite;
    public string hoverSprite;
    public string pressedSprite;
    public string disabledSprite;
    public bool pixelSnap = true;

    public bool isEnabled
    {
        get
        {
            if (!enabled) return false;
            var col = GetComponent<Collider>();
            return col == null || col.enabled;
        }
        set
        {
            var col = GetComponent<Collider>();
            if (col != null) col.enabled = value;
            else enabled = value;
            UpdateImage();
        }
    }

    void OnEnable() { UpdateImage(); }

    void UpdateImage()
    {
        if (target == null) target = GetComponentInChildren<UISprite>();
        if (target == null) return;
        SetSprite(isEnabled ? (UICamera.IsHighlighted(gameObject) ? hoverSprite : normalSprite) : disabledSprite);
    }

    void OnHover(bool isOver) { if (isEnabled && target != null) SetSprite(isOver ? hoverSprite : normalSprite); }
    void OnPress(bool pressed) { if (pressed) SetSprite(pressedSprite); else UpdateImage(); }

    void SetSprite(string name)
    {
        if (target == null || string.IsNullOrEmpty(name)) return;
        target.spriteName = name;
        if (pixelSnap) target.MakePixelPerfect();
    }
}

public class UIToggle : UIWidgetContainer
{
    public delegate bool Validate(bool choice);

    public static List<UIToggle> list = new List<UIToggle>();
    public static UIToggle current;

    public int group;
    public bool startsActive;
    public bool optionCanBeNone;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public Validate validator;

    [NonSerialized] bool mIsActive = true;
    [NonSerialized] bool mStarted;

    public bool value
    {
        get { return mStarted ? mIsActive : startsActive; }
        set
        {
            if (!mStarted) startsActive = value;
            else if (group == 0 || value || optionCanBeNone) Set(value);
        }
    }

    public bool isColliderEnabled { get { var c = GetComponent<Collider>(); return c == null || c.enabled; } }

    void OnEnable() { list.Add(this); }
    void OnDisable() { list.Remove(this); }

    void Start()
    {
        if (mStarted) return;
        mIsActive = !startsActive;
        mStarted = true;
        Set(startsActive, false);
    }

    void OnClick() { if (enabled && isColliderEnabled) value = !value; }

    public void Set(bool state, bool notify = true)
    {
        if (validator != null && !validator(state)) return;
        if (!mStarted) { startsActive = state; mIsActive = state; return; }
        if (mIsActive == state) return;
        if (group != 0 && state)
            foreach (var t in list.ToArray())
                if (t != this && t != null && t.group == group) t.Set(false, notify);
        mIsActive = state;
        if (notify && onChange.Count > 0 && current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }
}

public class UIProgressBar : UIWidgetContainer
{
    public static UIProgressBar current;

    public List<EventDelegate> onChange = new List<EventDelegate>();
    public int numberOfSteps;
    [SerializeField] protected float mValue = 1f;
    [NonSerialized] float mAlpha = 1f;

    public float value
    {
        // Only the number is kept in this stub. When the value changes, NGUI also resizes the
        // foreground widget and moves the thumb to match.
        get { return numberOfSteps > 1 ? Mathf.Round(mValue * (numberOfSteps - 1)) / (numberOfSteps - 1) : mValue; }
        set { Set(value, true); }
    }

    public float alpha
    {
        get { return mAlpha; }
        // Every child widget is set here, inactive ones included. NGUI's progress bar sets only
        // its foreground, background and thumb widgets.
        set
        {
            mAlpha = value;
            foreach (var w in GetComponentsInChildren<UIWidget>(true)) w.alpha = value;
        }
    }

    protected void Set(float input, bool notify)
    {
        float before = value;
        mValue = Mathf.Clamp01(input);
        if (notify && before != value && current == null && enabled && gameObject.activeInHierarchy && onChange.Count > 0)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }
}

/// <summary>
/// Pressing or dragging on this slider leaves its value alone in this stub. An NGUI slider moves
/// its value to follow the touch.
/// </summary>
public class UISlider : UIProgressBar { }

public class UIScrollBar : UISlider
{
}

public class UIInput : MonoBehaviour
{
    public enum InputType { Standard, AutoCorrect, Password }

    public static UIInput current;
    public static UIInput selection;

    [SerializeField] UILabel mLabel;
    public InputType inputType = InputType.Standard;
    public int characterLimit;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    [NonSerialized] string mValue = "";
    [NonSerialized] string mDefaultText;
    [NonSerialized] TouchScreenKeyboard mKeyboard;

    // An input always shows a label; without one set, the first child label or a new blank one.
    public UILabel label
    {
        get
        {
            if (mLabel == null) mLabel = GetComponentInChildren<UILabel>(true);
            if (mLabel == null) mLabel = NGUITools.AddWidget<UILabel>(gameObject);
            return mLabel;
        }
        set { mLabel = value; }
    }

    public string defaultText
    {
        get { if (mDefaultText == null) mDefaultText = label.text; return mDefaultText; }
        set { mDefaultText = value; UpdateLabel(); }
    }

    public string value
    {
        get { return mValue; }
        set
        {
            string v = value ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (mValue == v) { UpdateLabel(); return; }
            if (mDefaultText == null) mDefaultText = label.text;
            mValue = v;
            UpdateLabel();
            if (onChange.Count > 0 && current == null)
            {
                current = this;
                try { EventDelegate.Execute(onChange); }
                finally { current = null; }
            }
        }
    }

    public string text { get { return value; } set { this.value = value; } }

    public bool isSelected
    {
        get { return selection == this; }
        set
        {
            if (value) UICamera.selectedObject = gameObject;
            else if (isSelected) UICamera.selectedObject = null;
        }
    }

    public void UpdateLabel()
    {
        string d = defaultText;
        label.text = string.IsNullOrEmpty(mValue) ? d : (inputType == InputType.Password ? new string('*', mValue.Length) : mValue);
    }

    // As on a phone, a selected input opens the on-screen keyboard and deselecting closes it.
    void OnSelect(bool isSelected)
    {
        // Text typed on the opened keyboard is never read back in this stub, so value changes only
        // when code sets it. A selected NGUI input copies what is typed into its value.
        if (isSelected) { selection = this; UpdateLabel(); mKeyboard = TouchScreenKeyboard.Open(mValue); }
        else if (selection == this)
        {
            selection = null;
            if (mKeyboard != null) mKeyboard.active = false;
            mKeyboard = null;
        }
    }

    void OnDisable() { if (selection == this) UICamera.selectedObject = null; }
}

/// <summary>
/// Clicking this stub opens no list, so the selection changes only when code sets value. An NGUI
/// popup list shows its items on a click and sets the value to the one picked.
/// </summary>
public class UIPopupList : UIWidgetContainer
{
    public static UIPopupList current;

    public List<string> items = new List<string>();
    public List<object> itemData = new List<object>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] protected string mSelectedItem;

    public string value
    {
        get { return mSelectedItem; }
        set
        {
            if (mSelectedItem == value) return;
            mSelectedItem = value;
            if (current == null && onChange.Count > 0)
            {
                current = this;
                try { EventDelegate.Execute(onChange); }
                finally { current = null; }
            }
        }
    }

    public object data
    {
        get { int i = items.IndexOf(mSelectedItem); return i >= 0 && i < itemData.Count ? itemData[i] : null; }
    }

    public void Clear() { items.Clear(); itemData.Clear(); }
}
