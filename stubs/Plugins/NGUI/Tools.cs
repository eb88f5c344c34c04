// Stand-in for the NGUI UI toolkit (EventDelegate, NGUITools, NGUIMath, Localization): plain replacement so the game's code runs; not NGUI's code.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EventDelegate
{
    public delegate void Callback();

    public bool oneShot;
    /// <summary>
    /// Only a callback set from code is held, and it is not serialized; NGUI's EventDelegate also
    /// keeps a target and method name, so delegates set in the Inspector work there, but here they
    /// have no callback and Execute returns false.
    /// </summary>
    [NonSerialized] Callback mCachedCallback;

    public EventDelegate() { }
    public EventDelegate(Callback call) { Set(call); }

    public void Set(Callback call) { mCachedCallback = call; }

    public bool Execute()
    {
        if (mCachedCallback == null) return false;
        mCachedCallback();
        return true;
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (obj is Callback cb) return cb.Equals(mCachedCallback);
        if (obj is EventDelegate ed) return ReferenceEquals(this, ed) || (mCachedCallback != null && mCachedCallback.Equals(ed.mCachedCallback));
        return false;
    }

    public override int GetHashCode() { return mCachedCallback != null ? mCachedCallback.GetHashCode() : 0; }

    public override string ToString() { return mCachedCallback != null ? mCachedCallback.Method.Name : "[delegate]"; }

    // Runs each delegate of the list once; one-shot delegates leave the list first.
    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        // An exception from one delegate stops this loop and reaches the caller, unlike NGUI,
        // which catches and logs it and goes on with the next; delegates added during the run wait
        // for the next call, as the loop walks a copy.
        foreach (var ed in list.ToArray())
        {
            if (ed == null) continue;
            if (ed.oneShot) list.Remove(ed);
            ed.Execute();
        }
    }

    public static EventDelegate Set(List<EventDelegate> list, Callback callback)
    {
        if (list == null) return null;
        var ed = new EventDelegate(callback);
        Set(list, ed);
        return ed;
    }

    public static void Set(List<EventDelegate> list, EventDelegate del)
    {
        if (list == null) return;
        list.Clear();
        list.Add(del);
    }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback) { return Add(list, callback, false); }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot)
    {
        if (list == null) return null;
        foreach (var d in list) if (d != null && d.Equals(callback)) return d;
        var ed = new EventDelegate(callback) { oneShot = oneShot };
        list.Add(ed);
        return ed;
    }

    public static void Add(List<EventDelegate> list, EventDelegate ev) { Add(list, ev, ev != null && ev.oneShot); }

    public static void Add(List<EventDelegate> list, EventDelegate ev, bool oneShot)
    {
        if (list == null || ev == null) return;
        foreach (var d in list) if (d != null && d.Equals(ev)) return;
        ev.oneShot = oneShot;
        list.Add(ev);
    }

    public static bool Remove(List<EventDelegate> list, Callback callback) { return RemoveFirstEqual(list, callback); }
    public static bool Remove(List<EventDelegate> list, EventDelegate ev) { return RemoveFirstEqual(list, ev); }

    // Removes the first delegate equal to the callback or delegate given.
    static bool RemoveFirstEqual(List<EventDelegate> list, object callbackOrDelegate)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && list[i].Equals(callbackOrDelegate)) { list.RemoveAt(i); return true; }
        return false;
    }
}

public static class NGUITools
{
    public static bool GetActive(GameObject go) { return go != null && go.activeInHierarchy; }

    public static void SetActive(GameObject go, bool state) { SetActive(go, state, true); }
    public static void SetActive(GameObject go, bool state, bool compatibilityMode)
    {
        if (go != null && go.activeSelf != state) go.SetActive(state);
    }

    public static T FindInParents<T>(GameObject go) where T : Component { return go != null ? FindInParents<T>(go.transform) : null; }
    // A component that is there wins over one that a blank placeholder on the way makes up.
    public static T FindInParents<T>(Transform trans) where T : Component
    {
        T there = trans != null ? (T)trans.gameObject.GetComponentInParent(typeof(T), true) : null;
        if (there != null) return there;
        for (Transform t = trans; t != null; t = t.parent)
        {
            T comp = t.GetComponent<T>();
            if (comp != null) return comp;
        }
        return null;
    }

    public static GameObject AddChild(GameObject parent) { return AddChild(parent, true); }
    public static GameObject AddChild(GameObject parent, bool undo)
    {
        var go = new GameObject();
        if (parent != null) Attach(go, parent);
        return go;
    }

    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        var go = UnityEngine.Object.Instantiate(prefab);
        if (go != null && parent != null)
        {
            go.name = prefab.name;
            Attach(go, parent);
        }
        return go;
    }

    // Puts go under parent with an identity local transform, on the parent's layer.
    static void Attach(GameObject go, GameObject parent)
    {
        Transform t = go.transform;
        t.SetParent(parent.transform, false);
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        go.layer = parent.layer;
    }

    public static T AddChild<T>(GameObject parent) where T : Component
    {
        GameObject go = AddChild(parent);
        go.name = GetTypeName<T>();
        return go.AddComponent<T>();
    }

    public static string GetTypeName<T>() { return GetTypeName(typeof(T)); }
    public static string GetTypeName(Type type)
    {
        string s = type.Name;
        return s.StartsWith("UI") && s.Length > 2 ? s.Substring(2) : s;
    }

    public static int CalculateNextDepth(GameObject go)
    {
        int depth = -1;
        foreach (var w in go.GetComponentsInChildren<UIWidget>(true)) depth = Mathf.Max(depth, w.depth);
        return depth + 1;
    }

    public static T AddWidget<T>(GameObject go) where T : UIWidget { return AddWidget<T>(go, CalculateNextDepth(go)); }

    public static T AddWidget<T>(GameObject go, int depth) where T : UIWidget
    {
        T w = AddChild<T>(go);
        w.width = 100;
        w.height = 100;
        w.depth = depth;
        return w;
    }

    public static UISprite AddSprite(GameObject go, UIAtlas atlas, string spriteName)
    {
        UISpriteData sd = atlas != null ? atlas.GetSprite(spriteName) : null;
        UISprite sprite = AddWidget<UISprite>(go);
        sprite.type = (sd == null || !sd.hasBorder) ? UISprite.Type.Simple : UISprite.Type.Sliced;
        sprite.atlas = atlas;
        sprite.spriteName = spriteName;
        return sprite;
    }

    // A box collider around the widgets of the object (or its children), as NGUI sizes it.
    public static BoxCollider AddWidgetCollider(GameObject go) { return AddWidgetCollider(go, false); }
    /// <summary>
    /// A collider added here keeps isTrigger false, while NGUI makes the collider it adds a
    /// trigger.
    /// </summary>
    public static BoxCollider AddWidgetCollider(GameObject go, bool considerInactive)
    {
        if (go == null) return null;
        BoxCollider box = go.GetComponent<BoxCollider>();
        if (box == null) box = go.AddComponent<BoxCollider>();
        UpdateWidgetCollider(box, considerInactive);
        return box;
    }

    public static void UpdateWidgetCollider(BoxCollider box, bool considerInactive)
    {
        if (box == null) return;
        UIWidget w = box.GetComponent<UIWidget>();
        if (w != null)
        {
            Vector4 d = w.drawingDimensions;
            box.center = new Vector3((d.x + d.z) * 0.5f, (d.y + d.w) * 0.5f, 0f);
            box.size = new Vector3(d.z - d.x, d.w - d.y, 0f);
        }
        else
        {
            Bounds b = NGUIMath.CalculateRelativeWidgetBounds(box.transform, box.transform, considerInactive);
            box.center = b.center;
            box.size = new Vector3(b.size.x, b.size.y, 0f);
        }
    }

    /// <summary>
    /// Children are always removed with Destroy, at the end of the frame, where NGUI uses
    /// DestroyImmediate outside play mode.
    /// </summary>
    public static void DestroyChildren(Transform t)
    {
        while (t.childCount != 0)
        {
            Transform child = t.GetChild(0);
            child.SetParent(null, true);
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Always destroys at once, where NGUI does so only in the editor and uses Destroy in a player
    /// build.
    /// </summary>
    public static void DestroyImmediate(UnityEngine.Object obj) { if (obj != null) UnityEngine.Object.DestroyImmediate(obj); }

    public static Camera FindCameraForLayer(int layer)
    {
        UICamera uic = UICamera.FindCameraForLayer(layer);
        if (uic != null) return uic.cachedCamera;
        int mask = 1 << layer;
        foreach (var c in Camera.allCameras) if (c != null && (c.cullingMask & mask) != 0) return c;
        // When no camera draws the layer, this still returns Camera.main, where NGUI returns null.
        return Camera.main;
    }
}

public static class NGUIMath
{
    public static Vector2 GetPivotOffset(UIWidget.Pivot pv)
    {
        Vector2 v = Vector2.zero;
        if (pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Bottom) v.x = 0.5f;
        else if (pv == UIWidget.Pivot.TopRight || pv == UIWidget.Pivot.Right || pv == UIWidget.Pivot.BottomRight) v.x = 1f;
        if (pv == UIWidget.Pivot.Left || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Right) v.y = 0.5f;
        else if (pv == UIWidget.Pivot.TopLeft || pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.TopRight) v.y = 1f;
        return v;
    }

    // Fraction of the remaining distance covered in deltaTime by a spring of this strength.
    public static float SpringLerp(float strength, float deltaTime)
    {
        if (deltaTime > 1f) deltaTime = 1f;
        return 1f - Mathf.Exp(-strength * deltaTime);
    }
    public static Vector3 SpringLerp(Vector3 from, Vector3 to, float strength, float deltaTime) { return Vector3.Lerp(from, to, SpringLerp(strength, deltaTime)); }

    /// <summary>
    /// Returns the damped velocity, while NGUI's version takes the velocity by ref, damps it there
    /// and returns the distance moved instead.
    /// </summary>
    public static Vector3 SpringDampen(Vector3 velocity, float strength, float deltaTime)
    {
        return velocity * Mathf.Exp(-strength * Mathf.Min(deltaTime, 1f));
    }

    public static Vector2 ConstrainRect(Vector2 minRect, Vector2 maxRect, Vector2 minArea, Vector2 maxArea)
    {
        Vector2 offset = Vector2.zero;
        float contentX = maxRect.x - minRect.x, contentY = maxRect.y - minRect.y;
        float areaX = maxArea.x - minArea.x, areaY = maxArea.y - minArea.y;
        if (contentX > areaX) { float d = contentX - areaX; minArea.x -= d; maxArea.x += d; }
        if (contentY > areaY) { float d = contentY - areaY; minArea.y -= d; maxArea.y += d; }
        if (minRect.x < minArea.x) offset.x += minArea.x - minRect.x;
        if (maxRect.x > maxArea.x) offset.x -= maxRect.x - maxArea.x;
        if (minRect.y < minArea.y) offset.y += minArea.y - minRect.y;
        if (maxRect.y > maxArea.y) offset.y -= maxRect.y - maxArea.y;
        return offset;
    }

    // Pixel rectangle (y from the top) to UV coordinates (y from the bottom).
    public static Rect ConvertToTexCoords(Rect rect, int width, int height)
    {
        Rect r = rect;
        if (width != 0f && height != 0f)
        {
            r.xMin = rect.xMin / width;
            r.xMax = rect.xMax / width;
            r.yMin = 1f - rect.yMax / height;
            r.yMax = 1f - rect.yMin / height;
        }
        return r;
    }

    public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content) { return CalculateRelativeWidgetBounds(relativeTo, content, false); }

    // Bounds, in relativeTo's space, of the corners of every enabled widget under content.
    public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content, bool considerInactive)
    {
        if (content == null || relativeTo == null) return new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        Vector3 min = Vector3.zero, max = Vector3.zero;
        foreach (UIWidget w in content.GetComponentsInChildren<UIWidget>(considerInactive))
        {
            if (!considerInactive && !w.enabled) continue;
            foreach (Vector3 wc in w.worldCorners)
            {
                Vector3 v = relativeTo.InverseTransformPoint(wc);
                if (!any) { min = max = v; any = true; }
                else { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            }
        }
        if (!any) return new Bounds(Vector3.zero, Vector3.zero);
        Bounds b = new Bounds(min, Vector3.zero);
        b.Encapsulate(max);
        return b;
    }

    public static void OverlayPosition(Transform trans, Vector3 worldPos, Camera worldCam)
    {
        Camera myCam = NGUITools.FindCameraForLayer(trans.gameObject.layer);
        if (myCam != null && worldCam != null) OverlayPosition(trans, worldPos, worldCam, myCam);
    }

    // Puts trans (a UI object) over the point that worldCam sees at worldPos.
    public static void OverlayPosition(Transform trans, Vector3 worldPos, Camera worldCam, Camera myCam)
    {
        Vector3 vp = worldCam.WorldToViewportPoint(worldPos);
        trans.position = myCam.ViewportToWorldPoint(vp);
        Vector3 lp = trans.localPosition;
        lp.x = Mathf.Round(lp.x);
        lp.y = Mathf.Round(lp.y);
        lp.z = 0f;
        trans.localPosition = lp;
    }
}

// NGUI's localization: only the chosen language and the known ones, as LanguageSelection uses.
public static class Localization
{
    static string mLanguage;
    public static string[] knownLanguages = new string[0];
    public delegate void OnLocalizeNotification();
    public static OnLocalizeNotification onLocalize;

    public static string language
    {
        get { return mLanguage ?? (knownLanguages.Length > 0 ? knownLanguages[0] : "English"); }
        // The language is neither read from nor saved to PlayerPrefs, and no dictionary is loaded,
        // unlike NGUI; setting it only stores the name and calls onLocalize.
        set
        {
            if (mLanguage == value) return;
            mLanguage = value;
            if (onLocalize != null) onLocalize();
        }
    }
}
