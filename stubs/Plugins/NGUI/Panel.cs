// Stand-in for the NGUI UI toolkit (panels, root, draw calls): plain replacement so the game's code runs; not NGUI's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIDrawCall : MonoBehaviour
{
    public enum Clipping { None = 0, TextureMask = 1, SoftClip = 3, ConstrainButDontClip = 4 }
}

public class UIPanel : UIRect
{
    public delegate void OnClippingMoved(UIPanel panel);

    public static List<UIPanel> list = new List<UIPanel>();

    [SerializeField] float mAlpha = 1f;
    [SerializeField] UIDrawCall.Clipping mClipping = UIDrawCall.Clipping.None;
    [SerializeField] Vector4 mClipRange = new Vector4(0f, 0f, 300f, 200f);
    [SerializeField] Vector2 mClipSoftness = new Vector2(4f, 4f);
    [SerializeField] Vector2 mClipOffset = Vector2.zero;
    [SerializeField] int mDepth;
    [SerializeField] int mSortingOrder;

    public bool widgetsAreStatic;
    public bool rebuildOnEnable = true;
    public OnClippingMoved onClipMove;
    [NonSerialized] public List<UIWidget> widgets = new List<UIWidget>();
    [NonSerialized] public int changeCount;

    public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }
    public UIDrawCall.Clipping clipping { get { return mClipping; } set { mClipping = value; } }
    public Vector2 clipSoftness { get { return mClipSoftness; } set { mClipSoftness = value; } }
    public Vector4 baseClipRegion { get { return mClipRange; } set { mClipRange = value; } }

    public Vector2 clipOffset
    {
        get { return mClipOffset; }
        set
        {
            if (mClipOffset == value) return;
            mClipOffset = value;
            if (onClipMove != null) onClipMove(this);
        }
    }

    public Vector4 finalClipRegion
    {
        get
        {
            Vector2 size = GetViewSize();
            if (mClipping != UIDrawCall.Clipping.None)
                return new Vector4(mClipRange.x + mClipOffset.x, mClipRange.y + mClipOffset.y, size.x, size.y);
            return new Vector4(mClipOffset.x, mClipOffset.y, size.x, size.y);
        }
    }

    public float width { get { return GetViewSize().x; } }
    public float height { get { return GetViewSize().y; } }

    public Vector2 GetViewSize()
    {
        if (mClipping != UIDrawCall.Clipping.None) return new Vector2(mClipRange.z, mClipRange.w);
        UIRoot r = root;
        float h = r != null ? r.activeHeight : Screen.height;
        float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
        return new Vector2(h * aspect, h);
    }

    public override Vector3[] localCorners
    {
        get
        {
            Vector4 c = finalClipRegion;
            float x0 = c.x - c.z * 0.5f, y0 = c.y - c.w * 0.5f, x1 = x0 + c.z, y1 = y0 + c.w;
            return new[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
        }
    }

    public override Vector3[] worldCorners
    {
        get
        {
            Vector3[] c = localCorners;
            for (int i = 0; i < 4; i++) c[i] = transform.TransformPoint(c[i]);
            return c;
        }
    }

    public override void SetRect(float x, float y, float width, float height)
    {
        int w = Mathf.Max((Mathf.FloorToInt(width + 0.5f) >> 1) << 1, 2);
        int h = Mathf.Max((Mathf.FloorToInt(height + 0.5f) >> 1) << 1, 2);
        baseClipRegion = new Vector4(Mathf.Floor(x + 0.5f), Mathf.Floor(y + 0.5f), w, h);
    }

    void OnEnable() { if (!list.Contains(this)) list.Add(this); }
    void OnDisable() { list.Remove(this); }

    public void AddWidget(UIWidget w) { if (w != null && !widgets.Contains(w)) widgets.Add(w); }
    public void SortWidgets() { widgets.Sort(UIWidget.FullCompareFunc); }
    /// <summary>
    /// SetDirty, Refresh and RebuildAllDrawCalls here only increase changeCount. NGUI's versions
    /// mark or rebuild the panel's draw calls, and this stub has no draw calls to rebuild.
    /// </summary>
    public void SetDirty() { changeCount++; }
    public void Refresh() { changeCount++; }
    public void RebuildAllDrawCalls() { changeCount++; }

    // How far the content's [min, max] (panel-local) must move to sit inside the clip region.
    public Vector3 CalculateConstrainOffset(Vector2 min, Vector2 max)
    {
        Vector4 c = finalClipRegion;
        float ox = c.z * 0.5f, oy = c.w * 0.5f;
        if (mClipping == UIDrawCall.Clipping.SoftClip) { ox -= mClipSoftness.x; oy -= mClipSoftness.y; }
        Vector2 areaMin = new Vector2(c.x - ox, c.y - oy), areaMax = new Vector2(c.x + ox, c.y + oy);
        return NGUIMath.ConstrainRect(min, max, areaMin, areaMax);
    }

    public bool ConstrainTargetToBounds(Transform target, bool immediate)
    {
        Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform, target);
        Vector3 offset = CalculateConstrainOffset(b.min, b.max);
        if (offset.sqrMagnitude <= 0f) return false;
        target.localPosition += offset;
        return true;
    }
}

public class UIRoot : MonoBehaviour
{
    public enum Scaling { Flexible, Constrained, ConstrainedOnMobiles, PixelPerfect = Flexible, FixedSize = Constrained, FixedSizeOnMobiles = ConstrainedOnMobiles }

    public static List<UIRoot> list = new List<UIRoot>();

    public Scaling scalingStyle = Scaling.Constrained;
    public int manualWidth = 1280;
    public int manualHeight = 720;
    public int minimumHeight = 320;
    public int maximumHeight = 1536;
    public bool fitWidth;
    public bool fitHeight = true;

    /// <summary>
    /// ConstrainedOnMobiles always becomes Constrained in this stub on every platform. NGUI gives
    /// Constrained only on mobile platforms and Flexible elsewhere.
    /// </summary>
    public Scaling activeScaling { get { return scalingStyle == Scaling.ConstrainedOnMobiles ? Scaling.Constrained : scalingStyle; } }

    public int activeHeight
    {
        get
        {
            float sw = Mathf.Max(Screen.width, 1), sh = Mathf.Max(Screen.height, 1);
            if (activeScaling == Scaling.Flexible) return Mathf.Clamp((int)sh, minimumHeight, maximumHeight);
            if (fitWidth && !fitHeight) return Mathf.RoundToInt(manualWidth * sh / sw);
            if (fitWidth && fitHeight && sw / sh < (float)manualWidth / manualHeight) return Mathf.RoundToInt(manualWidth * sh / sw);
            return manualHeight;
        }
    }

    void OnEnable() { if (!list.Contains(this)) list.Add(this); }
    void OnDisable() { list.Remove(this); }
    void Start() { UpdateScale(); }
    void Update() { UpdateScale(); }

    // One virtual pixel is one unit under a UI camera of orthographic size 1, as in NGUI.
    public void UpdateScale()
    {
        float s = 2f / Mathf.Max(activeHeight, 1);
        Vector3 ls = transform.localScale;
        if (ls.x != s || ls.y != s || ls.z != s) transform.localScale = new Vector3(s, s, s);
    }
}
