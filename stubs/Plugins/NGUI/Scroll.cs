// Stand-in for the NGUI UI toolkit (scroll views, grids, springs): plain replacement so the game's code runs; not NGUI's code.
using System;
using System.Collections.Generic;
using UnityEngine;

// Moves a panel's transform towards a target, shifting its clip offset the opposite way so the
// clip window stays put while the content slides.
[RequireComponent(typeof(UIPanel))]
public class SpringPanel : MonoBehaviour
{
    public delegate void OnFinished();

    public static SpringPanel current;

    public Vector3 target = Vector3.zero;
    public float strength = 10f;
    public OnFinished onFinished;

    void Update() { AdvanceTowardsPosition(); }

    protected virtual void AdvanceTowardsPosition()
    {
        float dt = Time.unscaledDeltaTime;
        Transform t = transform;
        Vector3 before = t.localPosition;
        Vector3 after = NGUIMath.SpringLerp(before, target, strength, dt);
        bool done = (after - target).sqrMagnitude < 0.01f;
        if (done) after = target;
        t.localPosition = after;

        UIPanel panel = GetComponent<UIPanel>();
        if (panel != null)
        {
            Vector3 moved = after - before;
            Vector2 co = panel.clipOffset;
            panel.clipOffset = new Vector2(co.x - moved.x, co.y - moved.y);
        }
        UIScrollView sv = GetComponent<UIScrollView>();
        if (sv != null) sv.UpdateScrollbars(false);

        if (done)
        {
            enabled = false;
            if (onFinished != null)
            {
                SpringPanel before2 = current;
                current = this;
                try { onFinished(); }
                finally { current = before2; }
            }
        }
    }

    public static SpringPanel Begin(GameObject go, Vector3 pos, float strength)
    {
        SpringPanel sp = go.GetComponent<SpringPanel>();
        if (sp == null) sp = go.AddComponent<SpringPanel>();
        sp.target = pos;
        sp.strength = strength;
        sp.onFinished = null;
        sp.enabled = true;
        return sp;
    }
}

[RequireComponent(typeof(UIPanel))]
public class UIScrollView : MonoBehaviour
{
    public enum Movement { Horizontal, Vertical, Unrestricted, Custom }
    public enum DragEffect { None, Momentum, MomentumAndSpring }
    public delegate void OnDragNotification();

    public static List<UIScrollView> list = new List<UIScrollView>();

    public Movement movement = Movement.Horizontal;
    public DragEffect dragEffect = DragEffect.MomentumAndSpring;
    public bool restrictWithinPanel = true;
    public bool disableDragIfFits;
    public float scrollWheelFactor = 0.25f;
    public float momentumAmount = 35f;
    public Vector2 customMovement = new Vector2(1f, 0f);
    public UIWidget.Pivot contentPivot = UIWidget.Pivot.TopLeft;
    public OnDragNotification onDragStarted;
    public OnDragNotification onDragFinished;
    public OnDragNotification onMomentumMove;
    public OnDragNotification onStoppedMoving;
    [NonSerialized] public Vector3 currentMomentum = Vector3.zero;

    [NonSerialized] bool mPressed;
    [NonSerialized] bool mDragging;
    [NonSerialized] bool mMoving;

    public UIPanel panel { get { return GetComponent<UIPanel>(); } }
    public bool isDragging { get { return mPressed && mDragging; } }
    public bool canMoveHorizontally { get { return movement == Movement.Horizontal || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.x != 0f); } }
    public bool canMoveVertically { get { return movement == Movement.Vertical || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.y != 0f); } }
    public virtual Bounds bounds { get { return NGUIMath.CalculateRelativeWidgetBounds(transform, transform); } }

    // Content of this size (widened by a soft clip's edges) does not fit the panel's view.
    bool IsLargerThanPanel(float size, float softness, float panelSize)
    {
        if (panel.clipping == UIDrawCall.Clipping.SoftClip) size += softness * 2f;
        return Mathf.RoundToInt(size - panelSize) > 0;
    }

    void OnEnable() { if (!list.Contains(this)) list.Add(this); }
    void OnDisable() { list.Remove(this); }

    public bool RestrictWithinBounds(bool instant) { return RestrictWithinBounds(instant, true, true); }

    public bool RestrictWithinBounds(bool instant, bool horizontal, bool vertical)
    {
        UIPanel p = panel;
        if (p == null) return false;
        Bounds b = bounds;
        if (b.size == Vector3.zero) return false;
        Vector3 constraint = p.CalculateConstrainOffset(b.min, b.max);
        if (!horizontal) constraint.x = 0f;
        if (!vertical) constraint.y = 0f;
        if (constraint.sqrMagnitude <= 0.1f) return false;
        if (!instant && dragEffect == DragEffect.MomentumAndSpring)
        {
            Vector3 pos = transform.localPosition + constraint;
            pos.x = Mathf.Round(pos.x);
            pos.y = Mathf.Round(pos.y);
            SpringPanel.Begin(gameObject, pos, 13f).strength = 8f;
        }
        else
        {
            MoveRelative(constraint);
            if (Mathf.Abs(constraint.x) > 0.01f) currentMomentum.x = 0f;
            if (Mathf.Abs(constraint.y) > 0.01f) currentMomentum.y = 0f;
            if (Mathf.Abs(constraint.z) > 0.01f) currentMomentum.z = 0f;
        }
        return true;
    }

    public void DisableSpring()
    {
        SpringPanel sp = GetComponent<SpringPanel>();
        if (sp != null) sp.enabled = false;
    }

    public void UpdateScrollbars() { UpdateScrollbars(true); }
    /// <summary>
    /// This body is empty, so no scroll bar is ever updated here. NGUI's version moves the view's
    /// horizontal and vertical scroll bars to match where the content sits.
    /// </summary>
    public virtual void UpdateScrollbars(bool recalculateBounds) { }

    // Puts the content so that the clip window shows the point (x, y) of its travel, 0..1 from the
    // left/top; the panel's position and its clip offset move by opposite amounts.
    public virtual void SetDragAmount(float x, float y, bool updateScrollbars)
    {
        UIPanel p = panel;
        if (p == null) return;
        DisableSpring();
        Bounds b = bounds;
        if (b.min.x == b.max.x || b.min.y == b.max.y) return;
        Vector4 clip = p.finalClipRegion;
        float hx = clip.z * 0.5f, hy = clip.w * 0.5f;
        float left = b.min.x + hx, right = b.max.x - hx, bottom = b.min.y + hy, top = b.max.y - hy;
        if (p.clipping == UIDrawCall.Clipping.SoftClip)
        {
            left -= p.clipSoftness.x; right += p.clipSoftness.x;
            bottom -= p.clipSoftness.y; top += p.clipSoftness.y;
        }
        float ox = Mathf.Lerp(left, right, x), oy = Mathf.Lerp(top, bottom, y);
        Vector3 delta = new Vector3(canMoveHorizontally ? clip.x - ox : 0f, canMoveVertically ? clip.y - oy : 0f, 0f);
        MoveRelative(delta);
        if (updateScrollbars) UpdateScrollbars(false);
    }

    public void ResetPosition()
    {
        if (!gameObject.activeInHierarchy) return;
        Vector2 pv = NGUIMath.GetPivotOffset(contentPivot);
        SetDragAmount(pv.x, 1f - pv.y, false);
        SetDragAmount(pv.x, 1f - pv.y, true);
    }

    public virtual void MoveRelative(Vector3 relative)
    {
        transform.localPosition += relative;
        UIPanel p = panel;
        if (p != null)
        {
            Vector2 co = p.clipOffset;
            p.clipOffset = new Vector2(co.x - relative.x, co.y - relative.y);
        }
        UpdateScrollbars(false);
    }

    public void StopMomentum() { currentMomentum = Vector3.zero; }

    public void Press(bool pressed)
    {
        if (!enabled || !gameObject.activeInHierarchy) return;
        if (pressed)
        {
            mPressed = true;
            mDragging = false;
            currentMomentum = Vector3.zero;
            DisableSpring();
        }
        else
        {
            bool wasDragging = mDragging;
            mPressed = false;
            mDragging = false;
            if (restrictWithinPanel && panel.clipping != UIDrawCall.Clipping.None)
                RestrictWithinBounds(dragEffect == DragEffect.None, canMoveHorizontally, canMoveVertically);
            if (wasDragging && onDragFinished != null) onDragFinished();
        }
    }

    // Moves by the current touch's delta (UICamera.currentTouch), as a finger drag would.
    public void Drag()
    {
        // Neither this method nor Press reads disableDragIfFits, so content that already fits the
        // panel still drags. NGUI ignores presses and drags on such a view.
        if (!enabled || !gameObject.activeInHierarchy || !mPressed) return;
        Vector2 d = UICamera.currentTouch != null ? UICamera.currentTouch.delta : Vector2.zero;
        if (!mDragging)
        {
            mDragging = true;
            if (onDragStarted != null) onDragStarted();
        }
        // Here the touch's screen-pixel delta becomes panel-local movement as it is. NGUI instead
        // projects the touch onto a drag plane through the UI camera, so the content follows the
        // finger in world space.
        Vector3 offset = new Vector3(canMoveHorizontally ? d.x : 0f, canMoveVertically ? d.y : 0f, 0f);
        if (movement == Movement.Custom) offset = new Vector3(d.x * customMovement.x, d.y * customMovement.y, 0f);
        currentMomentum = Vector3.Lerp(currentMomentum, offset * (0.01f * momentumAmount), 0.67f);
        if (offset != Vector3.zero) MoveRelative(offset);
    }

    public void Scroll(float delta)
    {
        if (!enabled || !gameObject.activeInHierarchy || scrollWheelFactor == 0f) return;
        DisableSpring();
        Vector3 move = canMoveVertically ? new Vector3(0f, -delta * scrollWheelFactor * 100f, 0f) : new Vector3(-delta * scrollWheelFactor * 100f, 0f, 0f);
        currentMomentum += move * 0.05f;
    }

    void LateUpdate()
    {
        if (mPressed) return;
        if (currentMomentum.sqrMagnitude > 0.0001f)
        {
            float dt = Time.unscaledDeltaTime;
            mMoving = true;
            MoveRelative(currentMomentum * (dt * 60f * 0.1f));
            currentMomentum = NGUIMath.SpringDampen(currentMomentum, 9f, dt);
            if (restrictWithinPanel && panel.clipping != UIDrawCall.Clipping.None)
                RestrictWithinBounds(dragEffect == DragEffect.None, canMoveHorizontally, canMoveVertically);
            if (onMomentumMove != null) onMomentumMove();
        }
        else if (mMoving)
        {
            mMoving = false;
            currentMomentum = Vector3.zero;
            if (onStoppedMoving != null) onStoppedMoving();
        }
    }
}

public class UIDragScrollView : MonoBehaviour
{
    [NonSerialized] UIScrollView mScroll;
    [NonSerialized] bool mSet;

    // Found among the parents unless set; setting it to null detaches the item.
    public UIScrollView scrollView
    {
        get { if (!mSet && mScroll == null) mScroll = NGUITools.FindInParents<UIScrollView>(transform); return mScroll; }
        set { mScroll = value; mSet = true; }
    }

    void OnPress(bool pressed)
    {
        UIScrollView sv = scrollView;
        if (sv != null && enabled && gameObject.activeInHierarchy) sv.Press(pressed);
    }

    void OnDrag(Vector2 delta)
    {
        UIScrollView sv = scrollView;
        if (sv != null && enabled && gameObject.activeInHierarchy) sv.Drag();
    }

    void OnScroll(float delta)
    {
        UIScrollView sv = scrollView;
        if (sv != null && enabled && gameObject.activeInHierarchy) sv.Scroll(delta);
    }
}

public class UICenterOnChild : MonoBehaviour
{
    public delegate void OnCenterCallback(GameObject centeredObject);

    public float springStrength = 8f;
    public SpringPanel.OnFinished onFinished;
    public OnCenterCallback onCenter;

    [NonSerialized] GameObject mCenteredObject;

    UIScrollView scrollView { get { return NGUITools.FindInParents<UIScrollView>(gameObject); } }

    void Start()
    {
        UIScrollView sv = scrollView;
        if (sv != null) sv.onDragFinished = OnDragFinished;
        Recenter();
    }

    void OnDragFinished() { if (enabled) Recenter(); }

    public void Recenter()
    {
        UIScrollView sv = scrollView;
        if (sv == null || sv.panel == null) return;
        Vector3[] corners = sv.panel.worldCorners;
        Vector3 center = (corners[2] + corners[0]) * 0.5f;
        Transform closest = null;
        float min = float.MaxValue;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            if (!t.gameObject.activeInHierarchy) continue;
            float d = (t.position - center).sqrMagnitude;
            if (d < min) { min = d; closest = t; }
        }
        CenterOn(sv, closest, center);
    }

    public void CenterOn(Transform target)
    {
        UIScrollView sv = scrollView;
        if (sv == null || sv.panel == null) return;
        Vector3[] corners = sv.panel.worldCorners;
        CenterOn(sv, target, (corners[2] + corners[0]) * 0.5f);
    }

    void CenterOn(UIScrollView sv, Transform target, Vector3 panelCenter)
    {
        if (target == null) { mCenteredObject = null; return; }
        mCenteredObject = target.gameObject;
        Transform panelTrans = sv.panel.transform;
        Vector3 offset = panelTrans.InverseTransformPoint(target.position) - panelTrans.InverseTransformPoint(panelCenter);
        if (!sv.canMoveHorizontally) offset.x = 0f;
        if (!sv.canMoveVertically) offset.y = 0f;
        offset.z = 0f;
        sv.currentMomentum = Vector3.zero;
        SpringPanel.Begin(panelTrans.gameObject, panelTrans.localPosition - offset, springStrength).onFinished = onFinished;
        if (onCenter != null) onCenter(mCenteredObject);
    }
}

public class UIGrid : UIWidgetContainer
{
    public enum Arrangement { Horizontal, Vertical, CellSnap }
    public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }
    public delegate void OnReposition();

    public Arrangement arrangement = Arrangement.Horizontal;
    public Sorting sorting = Sorting.None;
    public UIWidget.Pivot pivot = UIWidget.Pivot.TopLeft;
    public int maxPerLine;
    public float cellWidth = 200f;
    public float cellHeight = 200f;
    public bool animateSmoothly;
    public bool hideInactive = true;
    public bool keepWithinPanel;
    public OnReposition onReposition;
    public Comparison<Transform> onCustomSort;

    [NonSerialized] bool mReposition;

    void Start()
    {
        Reposition();
        enabled = false;
    }

    void Update()
    {
        if (mReposition) Reposition();
        enabled = false;
    }

    public List<Transform> GetChildList()
    {
        var result = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            if (!hideInactive || t.gameObject.activeSelf) result.Add(t);
        }
        switch (sorting)
        {
            case Sorting.Alphabetic: StableSort(result, (a, b) => string.CompareOrdinal(a.name, b.name)); break;
            case Sorting.Horizontal: StableSort(result, (a, b) => a.localPosition.x.CompareTo(b.localPosition.x)); break;
            case Sorting.Vertical: StableSort(result, (a, b) => b.localPosition.y.CompareTo(a.localPosition.y)); break;
            case Sorting.Custom: if (onCustomSort != null) StableSort(result, onCustomSort); break;
        }
        return result;
    }

    static void StableSort(List<Transform> list, Comparison<Transform> cmp)
    {
        var indexed = new List<KeyValuePair<int, Transform>>();
        for (int i = 0; i < list.Count; i++) indexed.Add(new KeyValuePair<int, Transform>(i, list[i]));
        indexed.Sort((a, b) => { int c = cmp(a.Value, b.Value); return c != 0 ? c : a.Key.CompareTo(b.Key); });
        for (int i = 0; i < list.Count; i++) list[i] = indexed[i].Value;
    }

    // The child goes last among its siblings, so adding children again sets their order.
    public void AddChild(Transform trans, bool sort)
    {
        if (trans == null) return;
        trans.SetParent(transform, false);
        trans.SetAsLastSibling();
        if (sort) Reposition();
    }

    // Lays the children out in cells from the grid's origin (x to the right, y downwards), then
    // shifts the whole block so that the pivot point of its area sits on the origin.
    public virtual void Reposition()
    {
        // animateSmoothly is never read, so children jump straight to their cells. NGUI, while
        // playing, moves them there with SpringPosition.
        mReposition = false;
        List<Transform> children = GetChildList();
        int x = 0, y = 0, maxX = 0, maxY = 0;
        foreach (Transform t in children)
        {
            Vector3 pos = t.localPosition;
            if (arrangement == Arrangement.CellSnap)
            {
                if (cellWidth > 0f) pos.x = Mathf.Round(pos.x / cellWidth) * cellWidth;
                if (cellHeight > 0f) pos.y = Mathf.Round(pos.y / cellHeight) * cellHeight;
            }
            else if (arrangement == Arrangement.Horizontal)
                pos = new Vector3(cellWidth * x, -cellHeight * y, pos.z);
            else
                pos = new Vector3(cellWidth * y, -cellHeight * x, pos.z);
            t.localPosition = pos;
            maxX = Mathf.Max(maxX, x);
            maxY = Mathf.Max(maxY, y);
            if (++x >= maxPerLine && maxPerLine > 0) { x = 0; ++y; }
        }

        if (pivot != UIWidget.Pivot.TopLeft && arrangement != Arrangement.CellSnap)
        {
            Vector2 po = NGUIMath.GetPivotOffset(pivot);
            float fx, fy;
            if (arrangement == Arrangement.Horizontal)
            {
                fx = Mathf.Lerp(0f, maxX * cellWidth, po.x);
                fy = Mathf.Lerp(-maxY * cellHeight, 0f, po.y);
            }
            else
            {
                fx = Mathf.Lerp(0f, maxY * cellWidth, po.x);
                fy = Mathf.Lerp(-maxX * cellHeight, 0f, po.y);
            }
            foreach (Transform t in children)
            {
                Vector3 pos = t.localPosition;
                pos.x -= fx;
                pos.y -= fy;
                t.localPosition = pos;
            }
        }

        if (keepWithinPanel) ConstrainWithinPanel();
        if (onReposition != null) onReposition();
    }

    public void ConstrainWithinPanel()
    {
        UIPanel p = NGUITools.FindInParents<UIPanel>(gameObject);
        if (p == null) return;
        UIScrollView sv = p.GetComponent<UIScrollView>();
        if (sv != null) { sv.RestrictWithinBounds(true); sv.UpdateScrollbars(true); }
        else p.ConstrainTargetToBounds(transform, true);
    }
}
