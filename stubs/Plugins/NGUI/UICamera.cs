// Stand-in for the NGUI UI toolkit (event camera): plain replacement so the game's code runs; not NGUI's code.
// There is no ray casting: the player or a test presses a button with UICamera.Click(gameObject).
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class UICamera : MonoBehaviour
{
    public enum EventType { World_3D, UI_3D, World_2D, UI_2D, World = World_3D, UI = UI_3D }
    public enum ClickNotification { None, Always, BasedOnDelta }

    public class MouseOrTouch
    {
        public Vector2 pos, lastPos, delta, totalDelta;
        public Camera pressedCam;
        public GameObject last, current, pressed, dragged;
        public float pressTime, clickTime;
        public ClickNotification clickNotification = ClickNotification.Always;
        public bool touchBegan = true, pressStarted, dragStarted;
        public bool isOverUI { get { return current != null; } }
    }

    public static List<UICamera> list = new List<UICamera>();
    static readonly List<UICamera> mAll = new List<UICamera>();

    public static MouseOrTouch currentTouch;
    public static int currentTouchID = -100;
    public static UICamera current;
    public static Camera currentCamera;
    public static Vector2 lastTouchPosition;
    public static GameObject fallThrough;
    public static GameObject genericEventHandler;
    public static bool isDragging;
    public static GameObject hoveredObject;
    static GameObject mSelected;

    public EventType eventType = EventType.UI_3D;
    public LayerMask eventReceiverMask = -1;
    public bool debug;
    public bool useMouse = true, useTouch = true, allowMultiTouch = true, useKeyboard = true, useController = true;
    public bool stickyTooltip = true;
    public float tooltipDelay = 1f;
    public float mouseDragThreshold = 4f, mouseClickThreshold = 10f, touchDragThreshold = 40f, touchClickThreshold = 40f;
    public float rangeDistance = -1f;
    public string scrollAxisName = "Mouse ScrollWheel", verticalAxisName = "Vertical", horizontalAxisName = "Horizontal";

    public Camera cachedCamera { get { return GetComponent<Camera>(); } }
    public static Camera mainCamera { get { UICamera c = eventHandler; return c != null ? c.cachedCamera : null; } }
    public static UICamera eventHandler
    {
        get
        {
            foreach (var c in list) if (c != null && c.enabled && c.gameObject.activeInHierarchy) return c;
            return null;
        }
    }
    public static bool inputHasFocus { get { return mSelected != null && mSelected.activeInHierarchy && mSelected.GetComponent<UIInput>() != null; } }
    public static int touchCount { get { return currentTouch != null && currentTouch.pressed != null ? 1 : 0; } }
    public static int dragCount { get { return isDragging ? 1 : 0; } }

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

    public static bool IsPressed(GameObject go) { return go != null && currentTouch != null && currentTouch.pressed == go; }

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

    // Presses and releases a finger on the object, as a tap over it would through NGUI: the object
    // gets selected and receives OnPress(true), OnPress(false) and OnClick (UIButton then runs its
    // onClick delegates with UIButton.current set). Returns false when NGUI would not have
    // delivered the tap: the object is inactive, its collider (or, without one, its UIButton) is
    // disabled, or UI cameras exist but none that is enabled listens to the object's layer.
    public static bool Click(GameObject go)
    {
        if (go == null || !go.activeInHierarchy) return false;
        var col = go.GetComponent<Collider>();
        if (col != null && !col.enabled) return false;
        if (col == null)
        {
            var button = go.GetComponent<UIButton>();
            if (button != null && !button.enabled) return false;
        }
        UICamera cam = FindCameraForLayer(go.layer);
        mAll.RemoveAll(c => c == null);
        if (cam == null && mAll.Count > 0) return false;

        var touch = new MouseOrTouch { current = go, last = go, pressed = go, pressTime = Time.unscaledTime, clickTime = Time.unscaledTime };
        if (cam != null) { touch.pressedCam = cam.cachedCamera; touch.pos = touch.lastPos = lastTouchPosition; }
        current = cam;
        currentCamera = touch.pressedCam;
        currentTouch = touch;
        currentTouchID = 0;
        isDragging = false;
        hoveredObject = go;
        try
        {
            selectedObject = go;
            Notify(go, "OnPress", true);
            touch.pressStarted = true;
            // A finger leaves nothing hovered once lifted.
            hoveredObject = null;
            Notify(go, "OnPress", false);
            Notify(go, "OnClick", null);
        }
        finally
        {
            hoveredObject = null;
            currentTouch = null;
            currentTouchID = -100;
            current = null;
            currentCamera = null;
        }
        return true;
    }
}
