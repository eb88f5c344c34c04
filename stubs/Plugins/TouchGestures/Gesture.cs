// Stand-in for the touch-gesture package (Input.Touches, global namespace): plain replacement that detects, each frame from Input (the touches, else the mouse), the gestures the game listens to; not the library's code.
using System;
using UnityEngine;

public class DragInfo
{
    public Vector2 pos;
    public Vector2 delta;
    public bool isFlick;
}

public class PinchInfo
{
    public float magnitude;
}

// The events the game subscribes to. The first subscription starts a hidden object that detects
// the gestures each frame (GestureDetector); listeners whose object is destroyed hear nothing.
public static class Gesture
{
    public delegate void DraggingStartHandler(DragInfo dragInfo);
    public delegate void DraggingHandler(DragInfo dragInfo);
    public delegate void DraggingEndHandler(DragInfo dragInfo);
    public delegate void PinchHandler(PinchInfo pinchInfo);
    public delegate void TouchDownHandler(Vector2 pos);
    public delegate void TouchHandler(Vector2 pos);
    public delegate void TouchUpHandler(Vector2 pos);

    static DraggingStartHandler s_DraggingStart;
    static DraggingHandler s_Dragging;
    static DraggingEndHandler s_DraggingEnd;
    static PinchHandler s_Pinch;
    static TouchDownHandler s_TouchDown;
    static TouchHandler s_Touch;
    static TouchUpHandler s_TouchUp;

    public static event DraggingStartHandler onDraggingStartE { add { GestureDetector.Run(); s_DraggingStart += value; } remove { s_DraggingStart -= value; } }
    public static event DraggingHandler onDraggingE { add { GestureDetector.Run(); s_Dragging += value; } remove { s_Dragging -= value; } }
    public static event DraggingEndHandler onDraggingEndE { add { GestureDetector.Run(); s_DraggingEnd += value; } remove { s_DraggingEnd -= value; } }
    public static event PinchHandler onPinchE { add { GestureDetector.Run(); s_Pinch += value; } remove { s_Pinch -= value; } }
    public static event TouchDownHandler onTouchDownE { add { GestureDetector.Run(); s_TouchDown += value; } remove { s_TouchDown -= value; } }
    public static event TouchHandler onTouchE { add { GestureDetector.Run(); s_Touch += value; } remove { s_Touch -= value; } }
    public static event TouchUpHandler onTouchUpE { add { GestureDetector.Run(); s_TouchUp += value; } remove { s_TouchUp -= value; } }

    internal static void DraggingStart(DragInfo info) { Raise(s_DraggingStart, h => ((DraggingStartHandler)h)(info)); }
    internal static void Dragging(DragInfo info) { Raise(s_Dragging, h => ((DraggingHandler)h)(info)); }
    internal static void DraggingEnd(DragInfo info) { Raise(s_DraggingEnd, h => ((DraggingEndHandler)h)(info)); }
    internal static void Pinch(PinchInfo info) { Raise(s_Pinch, h => ((PinchHandler)h)(info)); }
    internal static void TouchDown(Vector2 pos) { Raise(s_TouchDown, h => ((TouchDownHandler)h)(pos)); }
    internal static void Touch(Vector2 pos) { Raise(s_Touch, h => ((TouchHandler)h)(pos)); }
    internal static void TouchUp(Vector2 pos) { Raise(s_TouchUp, h => ((TouchUpHandler)h)(pos)); }

    static void Raise(Delegate handlers, Action<Delegate> call)
    {
        if (handlers == null) return;
        foreach (var listener in handlers.GetInvocationList())
            if (!(listener.Target is UnityEngine.Object owner) || owner) call(listener);
    }
}

// Each frame: the pointer is the first touch, or the mouse while a button is held. A press raises
// touch down, every frame it is held touch, its release touch up. Once it has moved
// dragThreshold pixels from where it went down it is a drag: start, then every frame dragging
// (pos and the move since the last frame), and on release the end, a flick if the drag lasted
// under flickTime seconds. Two touches pinch instead: magnitude is how many pixels they closed
// since the last frame (negative when they spread).
internal sealed class GestureDetector : MonoBehaviour
{
    const float dragThreshold = 5f;
    const float flickTime = 0.25f;

    static GestureDetector s_Instance;

    bool down, dragging;
    Vector2 downPos, lastPos;
    float dragStart;
    float? pinchDistance;

    internal static void Run()
    {
        if (s_Instance != null) return;
        var go = new GameObject("TouchGestures");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        s_Instance = go.AddComponent<GestureDetector>();
    }

    void Update()
    {
        int touches = Input.touchCount;
        bool pressed = touches > 0 || Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
        Vector2 pos = touches > 0 ? Input.GetTouch(0).position : (Vector2)Input.mousePosition;

        if (touches >= 2)
        {
            float distance = Vector2.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
            if (pinchDistance.HasValue && distance != pinchDistance.Value)
                Gesture.Pinch(new PinchInfo { magnitude = pinchDistance.Value - distance });
            pinchDistance = distance;
        }
        else
        {
            pinchDistance = null;
        }

        if (pressed && !down)
        {
            down = true;
            downPos = lastPos = pos;
            Gesture.TouchDown(pos);
        }
        if (!down) return;

        if (!pressed || touches >= 2)
        {
            if (dragging)
            {
                dragging = false;
                Gesture.DraggingEnd(new DragInfo { pos = lastPos, delta = Vector2.zero, isFlick = Time.realtimeSinceStartup - dragStart < flickTime });
            }
            if (!pressed)
            {
                down = false;
                Gesture.TouchUp(lastPos);
                return;
            }
        }

        Gesture.Touch(pos);
        var info = new DragInfo { pos = pos, delta = pos - lastPos };
        if (!dragging && touches < 2 && (pos - downPos).magnitude >= dragThreshold)
        {
            dragging = true;
            dragStart = Time.realtimeSinceStartup;
            Gesture.DraggingStart(info);
        }
        if (dragging) Gesture.Dragging(info);
        lastPos = pos;
    }
}
