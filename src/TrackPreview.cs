/*
 * Controls the track preview scene. LoadTrack builds the track mesh, camera, background and
 * annotation signs. After that, Update applies zoom, panning or sign dragging each frame and lets
 * their momentum fade. Gesture events, subscribed in OnEnable, talk to Update through shared
 * fields: drag handlers write dragDiff and lastDiff, pinch writes zoomSpeed, and touch handlers
 * record whether a touch began on the menu or turned into a drag or pinch. startedOnSign switches
 * Update from moving the camera to moving currentObject. PreviewTrack loads the scene and then
 * calls LoadTrack.
 */
using System;
using Drasania.Net;
using UnityEngine;
using AlneZo;
using TrackItems; 

public class TrackPreview : MonoBehaviour {
    private bool trackLoaded = false;
    [SerializeField] private Annotations annotations = null;
    private Annotations.AnnotationType currentSignType = Annotations.AnnotationType.Green;
    private bool startedOnSign = false;
    private Vector3 dragDiff = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// The camera sits 50 above and 190 in front of the start lap position. The y part also raises
    /// the vertical pan limits in Update.
    /// </summary>
    private Vector3 cameraOffset = new Vector3 (0f, 50f, -190f);
    private float zoomSpeedModifier = 0.05f;
    private float selectedObjectTime;
    private float zoomSpeed;
    private float dragDrag = 0.1f;
    private GameObject m_currentObject;
    /// <summary>
    /// Replacing a selected object records the time that drives the pulse in Update. Selecting when
    /// nothing was selected resets the new object's scale to 1.
    /// </summary>
    GameObject currentObject {
        get { return m_currentObject; }
        set {
            if(m_currentObject != value) {
                if(m_currentObject != null) {
                    selectedObjectTime = Time.realtimeSinceStartup;
                }
                else {
                    value.transform.localScale = Vector3.one;
                }
                m_currentObject = value;
            }
        }
    }

    [SerializeField] private Level level = null;
    [SerializeField] private Camera camera = null;
    [SerializeField] private Camera menuCamera = null;
    private TrackMesh trackMesh;
    private TrackDescriptor descriptor;

    private Plane plane = new Plane(new Vector3(0, 0, 1), new Vector3(0,0,0));
    private bool isZoom = false;
    private bool isDraging = false;
    private bool isFlicking = false;
    private Vector3 lastDiff;

    private bool touchedMenu = false; 
    /// <summary>
    /// touchedMenu is set when a touch begins over a collider seen by the menu camera.
    /// touchCanceled latches once a touch becomes a drag or pinch.
    /// </summary>
    private bool touchCanceled = false; 

    public void Save() {
        annotations.SaveAnnotations(descriptor); 
    }

    public TrackDescriptor LoadTrackDescriptor() {
        string trackname = DebugSettings.instance.startTrack;
        TrackDescriptor trackDesc = null;
        // An empty or "random" setting picks a random division, then a random track in it, and
        // looks up its filename.
        if (string.IsNullOrEmpty(trackname) || trackname == "random") {
            int index = UnityEngine.Random.Range(0, Divisions.instance.divisions.Count);
            Division division = Divisions.instance.divisions[index];
            int trackIndex = UnityEngine.Random.Range(0, division.tracks.Count);
            trackDesc = division.tracks[trackIndex];
            trackname = trackDesc.filename;
        }
        // break leaves only the inner loop, so if several divisions hold the filename, the last
        // match is returned; with no match, null is returned after logging.
        foreach (Division division in Divisions.instance.divisions) {
            foreach (TrackDescriptor trackDesc_ in division.tracks) {
                if (trackDesc_.filename == trackname) {
                    trackDesc = trackDesc_;
                    break;
                }
            }
        }
		if(trackDesc == null) {
			Debug.LogError ("No track found");
		}
        return trackDesc;
    }

    private MutableDictionary LoadEnvironmentInfo(TrackDescriptor trackDesc) {
        string envName = DebugSettings.instance.environment;
        // A debug environment other than "default" overwrites the environment on the descriptor
        // passed in.
        if (!string.IsNullOrEmpty(envName) && envName != "default") {
            trackDesc.environment = envName;
        }

        MutableDictionary environment;
        try {
            environment = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + trackDesc.environment + ".json");
        }
        catch (System.IO.FileNotFoundException) {
            throw new System.Exception("Can't find environment \"" + trackDesc.environment + "\"");
        }
        return environment;
    }

    public void LoadTrack(TrackDescriptor descriptor, GameSystem.GameMode mode) {
        this.descriptor = descriptor; 
        var environment = LoadEnvironmentInfo(descriptor); 
        // trackMesh must exist before the camera placement and CreateBackground use it, and
        // trackLoaded is set last so Update skips frames until all is ready.
        trackMesh = level.LoadTrack (environment, descriptor, mode, 0);
        level.SetCameraViewSize (camera);
        camera.transform.position = (Vector3)trackMesh.startLapPosition + cameraOffset; 
        CreateBackground ();
        annotations.LoadAnnotations(descriptor, OnPressAnnotationSign); 
        trackLoaded = true;
    }

    public static void PreviewTrack(TrackDescriptor trackDesc, GameSystem.GameMode mode) {
		// Menus and popups are stashed before the scene switch. The load callback finds the
		// scene's TrackPreview and logs any failure instead of throwing it.
		MonoSingleton<MenuSystem>.instance.Stash();
		MonoSingleton<PopupSystem>.instance.Stash();

        SceneLoader.Load(Scenes.trackPreview, delegate() {
            try {
                var trackPreview = FindObjectOfType(typeof(TrackPreview)) as TrackPreview;
                trackPreview.LoadTrack(trackDesc, mode);
            }
            catch (Exception e) {
                Debug.LogError(e);
            }
        }, delegate() {
        });
    }

    void Start() {
		MonoSingleton<MenuSystem>.instance.StartWithFirstChildMenu(); 
    }

    void CreateBackground() {
        var background = AlneZo.Sprite.Create("Background", "Backgrounds/holodeck/holodeck", "Materials/Textured");
        // The background covers the track bounds plus 300 in x and y, sits at z 5 behind the track
        // and tiles once per 5 units. For example, bounds of 1000 by 200 give a size of 1300 by
        // 500 and a texture scale of 260 by 100.
        Vector2 size = background.size = trackMesh.bounds.size + new Vector3(300, 300, 0);
        Vector2 offset = trackMesh.bounds.center;
        background.transform.position = new Vector3(0, 0, 5) + (Vector3)offset;
        background.ReMesh();
        background.initialized = true;
        background.SetTextureScale(new Vector2(size.x / 5f, size.y / 5f));
    }

    void Update() {
        if (!trackLoaded)
            return;
        var magicNumber = 0.15f;
        level.SetCameraViewSize (camera);
		
        // A wheel notch gives about 0.1 on the scroll axis, well past the 0.01 threshold below.
        var scrollwheel = Input.GetAxis("Mouse ScrollWheel"); 
        // Scroll sets zoomSpeed and pinch overwrites it. fieldOfView moves by zoomSpeed * 0.05, so
        // a 0.1 scroll gives zoomSpeed -2 and narrows the view by 0.1 degrees in the first frame,
        // clamped to 10..50.
        if (Mathf.Abs(scrollwheel) > 0.01f) {
            zoomSpeed = -scrollwheel / zoomSpeedModifier;
        }
        float fieldOfView = camera.fieldOfView + zoomSpeed * zoomSpeedModifier;
        camera.fieldOfView = Mathf.Clamp(fieldOfView, 10f, 50f);

        // The camera moves against the drag so the track follows the finger. y stays within the
        // track's vertical bounds raised by cameraOffset.y. x stays between the finish line and a
        // point 20 units plus half a view width left of the start lap.
        if (!startedOnSign) { 
            Vector3 position = camera.transform.position;
            position -= dragDiff;
            float cameraDist = position.z; 

            var bounds = trackMesh.bounds;
            float minY = bounds.center.y - bounds.size.y / 2f;
            float maxY = bounds.center.y + bounds.size.y / 2f;
            float marginX = 20f;
            position.y = Mathf.Clamp(position.y, minY + cameraOffset.y, maxY + cameraOffset.y);
            position.x = Mathf.Clamp(position.x, trackMesh.startLapPosition.x - marginX - camera.GetViewSizeAtDistance(cameraDist).x/2f, trackMesh.finishLinePosition);
            camera.transform.position = position;
        }
        else if (currentObject != null) {
            Vector3 position = currentObject.transform.position + (Vector3)(Vector2)dragDiff; 
            float height = trackMesh.GetInterpolatedHeightAt(position.x) + 3f; 
            position.y = Mathf.Max(position.y, height); 
            currentObject.transform.position = position;
        }

        // A flick keeps dragDiff and shrinks it by 10% per frame; otherwise dragDiff is zeroed so
        // each drag event applies once. zoomSpeed loses 15% per frame, so -2 becomes -1.7, then
        // -1.445.
        dragDiff = isFlicking ? dragDiff * (1f-dragDrag) : Vector3.zero;
        zoomSpeed *= (1f - magicNumber);

        if (currentObject != null) {
            float growSpeed = 2 * Mathf.PI;
            float growRange = 0.075f;
            // The scale pulses between 0.925 and 1.075, one cycle per second, timed from
            // selectedObjectTime.
            currentObject.transform.localScale = Vector3.one + Vector3.one * Mathf.Sin((Time.realtimeSinceStartup - selectedObjectTime) * growSpeed) * growRange;
        }

        // Pinch state and the cancel latch reset only once no touches remain.
        if (touchCanceled && Input.touchCount == 0)
        {
            touchCanceled = false;
            isZoom = false;
        }
    }

    private void OnDragStart(DragInfo info) {
        isDraging = true;
        dragDiff = Vector3.zero;
        isFlicking = false;
    }

    private void OnDrag(DragInfo info) {
        // This is the world-space step between the previous and current screen points on the z = 0
        // plane. If either ray misses the plane, the old dragDiff stays.
        Vector3? lastPos = ScreenToWorld(info.pos - info.delta);
        Vector3? curPos = ScreenToWorld(info.pos);

        if (lastPos.HasValue && curPos.HasValue) {
            Vector3 diff = curPos.Value - lastPos.Value;
            lastDiff = this.dragDiff = new Vector3(diff.x, diff.y, dragDiff.z);
        }
    }

    private void OnDragEnd(DragInfo info) {
        isDraging = false;
        // The drag counts as a flick if the gesture says so or the last step exceeded 4 world
        // units (squared length over 16). The last step then becomes the momentum.
        isFlicking = info.isFlick || ((Vector2)lastDiff).sqrMagnitude > 16f;
        if (isFlicking) {
            dragDiff = lastDiff;
        }

        // A drag that began on a sign leaves no momentum, and sign mode ends.
        if (startedOnSign) {
            dragDiff = lastDiff = Vector3.zero;
        }
        startedOnSign = false;
    }

    private Vector3? ScreenToWorld(Vector2 positionOnScreen) {
        float requestedDistance;
        var ray = this.camera.ScreenPointToRay(positionOnScreen);
        // Returns null when the ray is parallel to the plane or points away from it.
        if (this.plane.Raycast(ray, out requestedDistance)) {
            return ray.GetPoint(requestedDistance);
        }
        else {
            return null;
        }

    }

    private void OnPinch(PinchInfo info) {
        zoomSpeed = info.magnitude;
        isZoom = true;
    }

    private void OnEnable() {
        Gesture.onDraggingE += new Gesture.DraggingHandler(OnDrag);
        Gesture.onDraggingStartE += new Gesture.DraggingStartHandler(OnDragStart);
        Gesture.onDraggingEndE += new Gesture.DraggingEndHandler(OnDragEnd);
        Gesture.onPinchE += new Gesture.PinchHandler(OnPinch);

        Gesture.onTouchDownE += new Gesture.TouchDownHandler(OnTouchStarted);
        Gesture.onTouchE += new Gesture.TouchHandler(OnTouchHandler);
        Gesture.onTouchUpE += new Gesture.TouchUpHandler(OnTouchEndedHandler);
    }
    private void OnDisable() {
        // Removing a new delegate instance works because delegates compare equal by target and
        // method.
        Gesture.onDraggingE -= new Gesture.DraggingHandler(OnDrag);
        Gesture.onDraggingStartE -= new Gesture.DraggingStartHandler(OnDragStart);
        Gesture.onDraggingEndE -= new Gesture.DraggingEndHandler(OnDragEnd);
        Gesture.onPinchE -= new Gesture.PinchHandler(OnPinch);

        Gesture.onTouchDownE -= new Gesture.TouchDownHandler(OnTouchStarted);
        Gesture.onTouchE -= new Gesture.TouchHandler(OnTouchHandler);
        Gesture.onTouchUpE -= new Gesture.TouchUpHandler(OnTouchEndedHandler);
    }

    void OnTouchHandler(Vector2 pos) {
        // A touch reaches OnTouch only while it isn't part of a zoom, drag or menu touch. Once a
        // drag or pinch sets touchCanceled, OnTouchCancel stops being called until Update clears
        // the latch.
        if (!isZoom && !isDraging && !touchedMenu)
            OnTouch(pos);
        else if (!touchCanceled)
            OnTouchCancel(pos);

        touchCanceled = touchCanceled || isDraging || isZoom; 
    }

    void OnTouchStarted(Vector2 pos) {
        Ray ray = menuCamera.ScreenPointToRay(pos);
        RaycastHit hit;
        int mask = -1;
        // The ray spans the menu camera's clip range against every layer (mask -1), so any hit
        // marks a menu touch.
        float distance = menuCamera.farClipPlane - menuCamera.nearClipPlane;
        touchedMenu = Physics.Raycast(ray, out hit, distance, mask); 
    }

    void OnTouchEndedHandler(Vector2 pos) {
        // Cancelled or menu touches don't count as taps. touchedMenu is cleared for the next
        // touch.
        if (!touchCanceled && ! touchedMenu) { 
            OnTouchEnded(pos);
        }

        touchedMenu = false; 
    }

    void OnTouch(Vector2 pos) {
        
    }

    void OnTouchEnded(Vector2 pos) {
        Vector3? worldPos = ScreenToWorld(pos);
        if (!startedOnSign && worldPos.HasValue) {
        }
        startedOnSign = false;
    }

    void OnTouchCancel(Vector2 pos) {
        
    }

    void AddAnnotation(Vector2 position) {
        var height = trackMesh.GetInterpolatedHeightAt(position.x) + 3f; 
        // Signs are only placed at or above 3 units over the track surface; lower points are
        // ignored. A newly placed sign becomes the selected object.
        if (position.y >= height) {
            position.y = Mathf.Max(position.y, height);
            var sign = annotations.AddAnnotation(currentSignType, position, OnPressAnnotationSign);
            currentObject = sign;
        }
    }

    /// <summary>
    /// Pressing a sign removes it: the sign is selected, destroyed and deselected. startedOnSign
    /// stops the camera panning for the rest of that drag.
    /// </summary>
    bool OnPressAnnotationSign(AnnotationSign o) {
        currentObject = o.gameObject;
        startedOnSign = true;
        Destroy(o.gameObject);
        startedOnSign = true;
        currentObject = null; 
        return true;
    }

    public void SetSignType(Annotations.AnnotationType type) {
        currentSignType = type;
    }
}
