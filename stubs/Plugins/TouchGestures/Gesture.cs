// Stand-in for the touch-gesture package (Input.Touches, global namespace): plain replacement; its events are raised by nothing; not the library's code.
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

public static class Gesture
{
    public delegate void DraggingStartHandler(DragInfo dragInfo);
    public delegate void DraggingHandler(DragInfo dragInfo);
    public delegate void DraggingEndHandler(DragInfo dragInfo);
    public delegate void PinchHandler(PinchInfo pinchInfo);
    public delegate void TouchDownHandler(Vector2 pos);
    public delegate void TouchHandler(Vector2 pos);
    public delegate void TouchUpHandler(Vector2 pos);

    public static event DraggingStartHandler onDraggingStartE;
    public static event DraggingHandler onDraggingE;
    public static event DraggingEndHandler onDraggingEndE;
    public static event PinchHandler onPinchE;
    public static event TouchDownHandler onTouchDownE;
    public static event TouchHandler onTouchE;
    public static event TouchUpHandler onTouchUpE;
}
