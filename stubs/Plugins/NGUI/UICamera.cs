// Stand-in for the NGUI UI toolkit (event camera): plain replacement so the game's code runs; not NGUI's code.
// There is no ray casting: a button is pressed by sending its object the message NGUI sends, with
// UICamera.Notify(gameObject, "OnClick", null) or gameObject.SendMessage("OnClick").
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class UICamera : MonoBehaviour
{
    public class MouseOrTouch
    {
        public Vector2 pos, lastPos, delta, totalDelta;
        public GameObject last, current, pressed, dragged;
    }

    public static List<UICamera> list = new List<UICamera>();
    static readonly List<UICamera> mAll = new List<UICamera>();

    public static MouseOrTouch currentTouch;
    public static GameObject genericEventHandler;
    public static GameObject hoveredObject;
    static GameObject mSelected;

    public LayerMask eventReceiverMask = -1;

    public Camera cachedCamera { get { return GetComponent<Camera>(); } }

    public static GameObject selectedObject
    {
        get { return mSelected; }
        set
        {
            if (mSelected == value) return;
            GameObject old = mSelected;
            mSelected = null;
            if (old != null) Notify(old, "OnSelect", false);
            mSelected = value;
            if (value != null) Notify(value, "OnSelect", true);
        }
    }

    void Awake() { mAll.Add(this); }
    void OnEnable() { if (!list.Contains(this)) list.Add(this); }
    void OnDisable() { list.Remove(this); }
    void OnDestroy() { mAll.Remove(this); list.Remove(this); }

    public static bool IsHighlighted(GameObject go) { return go != null && hoveredObject == go; }

    public static void Notify(GameObject go, string funcName, object obj)
    {
        if (go == null || !go.activeInHierarchy) return;
        if (obj == null) go.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
        else go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
        if (genericEventHandler != null && genericEventHandler != go)
        {
            if (obj == null) genericEventHandler.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
            else genericEventHandler.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
        }
    }

    // The UICamera that would deliver events to an object on this layer: enabled, active, and with
    // the layer in its event mask. Null while every UI camera is off (the game disables them to
    // block input during menu transitions).
    public static UICamera FindCameraForLayer(int layer)
    {
        foreach (var c in list)
            if (c != null && c.enabled && c.gameObject.activeInHierarchy && (c.eventReceiverMask & (1 << layer)) != 0) return c;
        return null;
    }
}
