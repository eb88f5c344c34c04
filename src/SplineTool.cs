/*
 * Reshapes the heights of the selected stretch of track with a cubic curve. The curve has two end
 * points, at indices 0 and 2, pinned to the selection's left and right edges, and two handles at
 * indices 1 and 3. The curve is drawn twice, along the far and near edges of the drive area. While
 * a selection is being dragged, the points are recomputed from the mesh every frame. Afterwards,
 * dragging a handle (or, with Ctrl held, raising an end point) bends the curve. ApplyChange
 * samples the curve at each selected column and writes the heights through a HeightEditEvent that
 * is recorded in the EventHistory.
 */
using UnityEngine;
using Vectrosity;
using System.Collections.Generic;

public class SplineTool : EditTool
{
    GameObject canvasGo;
    /// <summary>
    /// The far and near curves live on the editor canvas. The control and height-handle renderers
    /// live on a separate canvas owned by canvasGo, which DestroyControls removes together with
    /// them.
    /// </summary>
    VectorLine farCurveRenderer, nearCurveRenderer, controlLineRenderer, heightLineRenderer;
    VectorLine[] controlPointRenderers = new VectorLine[2];
    VectorLine[] heightTriangleRenderers = new VectorLine[2];

    /// <summary>
    /// Radius of the handle circles and of the mouse hit test, in the units of the points passed to
    /// OnMouseDown.
    /// </summary>
    const float controlPointSize = 2f;
    /// <summary>
    /// Height of the vertical stalk drawn above each end point; the tops of these stalks are the
    /// Ctrl-drag grab points.
    /// </summary>
    const float heightControllerOffset = 10f;

    Color selectedColor = new Color32 (255, 120, 0, 255);
    Color controlPointColor = new Color32 (140, 220, 0, 255);

    const string curvePointsSaveKey = "SplineTool.curvePoints";

    /// <summary>
    /// Index 0 is the left end point, 1 its handle, 2 the right end point and 3 its handle;
    /// ApplyCurves overwrites each z before drawing.
    /// </summary>
    Vector3[] curvePoints = new Vector3[4];
    /// <summary>
    /// Equals selection.length when the curves were built, so each selected column gets one curve
    /// segment; OnToolUpdate rebuilds the curves when the two differ.
    /// </summary>
    int curveSegments;

    HeightEditEvent currentEvent;
    /// <summary>
    /// -1 means nothing is being dragged; 0 or 2 picks an end point for a vertical drag, 1 or 3
    /// picks a handle.
    /// </summary>
    int controlIndex;
    /// <summary>
    /// Mouse position from the previous frame, used to turn a Ctrl-drag into a per-frame height
    /// delta.
    /// </summary>
    Vector3 prevPoint;

    bool isSelectingStart;

	public SplineTool (TrackEditor editor) : base (editor)
    {
	}

    public override bool usesSelection {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// CreateControls also fills curvePoints, so it must run before ApplyCurves shapes the curves
    /// from them.
    /// </summary>
    public override void OnEnable ()
    {
        CreateCurves ();
        CreateControls ();
        ApplyCurves ();
    }

    public override void OnDisable ()
    {
        DestroyCurves ();
        DestroyControls ();
    }

    public override void Save ()
    {
        PlayerPrefsUtil.SetVector3Array (curvePointsSaveKey, curvePoints);
        PlayerPrefs.Save ();
    }

    /// <summary>
    /// When no key is stored, this returns false and leaves curvePoints unchanged.
    /// </summary>
    public override bool TryLoad ()
    {
        if (!PlayerPrefs.HasKey (curvePointsSaveKey)) {
            return false;
        }
        curvePoints = PlayerPrefsUtil.GetVector3Array (curvePointsSaveKey);
        return true;
    }

    public override void ClearSaved ()
    {
        PlayerPrefs.DeleteKey (curvePointsSaveKey);
    }

    bool hasCurves
    {
        get
        {
            return nearCurveRenderer != null && farCurveRenderer != null;
        }
    }

    void CreateCurves ()
    {
        TrackEditor.Selection selection = editor.selection;
        if (selection == null) {
            return;
        }

        if (hasCurves) {
            return;
        }

        // The lists get a capacity of segments plus one because a curve of n segments has n + 1
        // points.
        curveSegments = selection.length;
        nearCurveRenderer = new VectorLine ("nearCurveRenderer", new List<Vector3> (curveSegments + 1), 3f, LineType.Continuous, Joins.Weld);
        nearCurveRenderer.SetCanvas (editor.editorCanvas, false);
        farCurveRenderer = new VectorLine ("farCurveRenderer", new List<Vector3> (curveSegments + 1), 3f, LineType.Continuous, Joins.Weld);
        farCurveRenderer.SetCanvas (editor.editorCanvas, false);
    }

    void DestroyCurves ()
    {
        VectorLine.Destroy (ref nearCurveRenderer);
        VectorLine.Destroy (ref farCurveRenderer);
    }

    /// <summary>
    /// The same four points are reused for both curves: only z changes, putting the far curve at z
    /// 0 and the near one at minus the drive area width. curvePoints therefore keeps the near z
    /// when this returns.
    /// </summary>
    void ApplyCurves ()
    {
        if (!hasCurves) {
            return;
        }

        for (int i = 0; i < curvePoints.Length; i++) {
            Vector3 point = curvePoints[i];
            point.z = 0f;
            curvePoints[i] = point;
        }
        farCurveRenderer.MakeCurve (curvePoints, curveSegments);
        farCurveRenderer.SetColor (selectedColor);

        for (int i = 0; i < curvePoints.Length; i++) {
            Vector3 point = curvePoints[i];
            point.z = -editor.trackMesh.driveAreaWidth;
            curvePoints[i] = point;
        }
        nearCurveRenderer.MakeCurve (curvePoints, curveSegments);
        nearCurveRenderer.SetColor (selectedColor);
    }

    void CreateControls ()
    {
        TrackEditor.Selection selection = editor.selection;
        if (selection == null) {
            return;
        }

        if (controlLineRenderer != null) {
            return;
        }
        // A discrete line pairs its points, so these four points draw two separate arms, 0–1 and
        // 2–3, from each end point to its handle.
        controlLineRenderer = new VectorLine ("controlLineRenderer", new List<Vector3> (curvePoints), 1f, LineType.Discrete);

        // A screen-space-camera canvas with sorting order 1 keeps the handles drawn over the
        // curves on the editor canvas.
        canvasGo = new GameObject ("SplineCanvas");
        canvasGo.layer = LayerMask.NameToLayer ("UI");
        Canvas canvasComp = canvasGo.AddComponent<Canvas> ();
        canvasComp.renderMode = RenderMode.ScreenSpaceCamera;
        canvasComp.sortingOrder = 1;
        canvasComp.worldCamera = editor.camera;
        controlLineRenderer.SetCanvas (canvasComp, false);

        for (int i = 0; i < controlPointRenderers.Length; i++) {
            controlPointRenderers [i] = new VectorLine ("controlPointRenderer", new List<Vector3> (60), controlPointSize);
            controlPointRenderers[i].SetColor (controlPointColor);
            controlPointRenderers[i].SetCanvas (canvasComp, false);
        }

        // Two discrete segments, one stalk per end point; it stays hidden until Ctrl is pressed.
        heightLineRenderer = new VectorLine ("heightLineRenderer", new List<Vector3> (4), 1f, LineType.Discrete);
        heightLineRenderer.active = false;
        heightLineRenderer.SetCanvas (canvasComp, false);

        for (int i = 0; i < heightTriangleRenderers.Length; i++) {
            // Four points with the last repeating the first close each triangle outline.
            heightTriangleRenderers[i] = new VectorLine ("heightTriangleRenderer", new List<Vector3> (4), 5f, LineType.Continuous, Joins.Weld);
            heightTriangleRenderers[i].active = false;
            heightTriangleRenderers[i].SetCanvas (canvasComp, false);
        }

        UpdateCurvePoints ();
    }

    void DestroyControls ()
    {
        VectorLine.Destroy (ref controlLineRenderer);
        for (int i = 0; i < controlPointRenderers.Length; i++) {
            VectorLine.Destroy (ref controlPointRenderers[i]);
        }
        VectorLine.Destroy (ref heightLineRenderer);
        for (int i = 0; i < heightTriangleRenderers.Length; i++) {
            VectorLine.Destroy (ref heightTriangleRenderers[i]);
        }
        if (canvasGo != null) {
            Object.Destroy (canvasGo);
            canvasGo = null;
        }
    }

    /// <summary>
    /// Places the end points on the mesh at the selection edges and aims each handle along the
    /// slope just outside the selection, so the curve starts continuing the existing track. The
    /// handles sit half the selection's world width away from those outside points. For example,
    /// with length 10 and scale.x 1 the offset is 5 units.
    /// </summary>
    void UpdateCurvePoints ()
    {
        TrackMesh trackMesh = editor.trackMesh;
        TrackEditor.Selection selection = editor.selection;
        if (selection == null) {
            return;
        }

        // When the editor reports a successful load, the stored points are kept instead of being
        // rebuilt from the mesh.
        if (editor.TryLoadCurrentTool ()) {
            return;
        }

        curvePoints[0] = new Vector3 (trackMesh.GetWorldX (selection.leftIndex), trackMesh.GetHeight (selection.leftIndex));
        curvePoints[1] = new Vector3 (trackMesh.GetWorldX (selection.leftIndex - 1), trackMesh.GetHeight (selection.leftIndex - 1));
        // Point 1 starts on the column left of the selection and is then replaced by point 0
        // pushed away from that column, i.e. into the selection.
        curvePoints[1] = curvePoints[0] + (curvePoints[0] - curvePoints[1]).normalized * selection.length * trackMesh.scale.x * 0.5f;
        curvePoints[2] = new Vector3 (trackMesh.GetWorldX (selection.rightIndex), trackMesh.GetHeight (selection.rightIndex));
        curvePoints[3] = new Vector3 (trackMesh.GetWorldX (selection.rightIndex + 1), trackMesh.GetHeight (selection.rightIndex + 1));
        // Point 3 starts on the column right of the selection and moves toward point 2 by the same
        // half-width.
        curvePoints[3] = curvePoints[3] + (curvePoints[2] - curvePoints[3]).normalized * selection.length * trackMesh.scale.x * 0.5f;
    }

    protected override void OnMouseDown (Vector3 point, bool isSelecting, bool hitMenu)
    {
        bool isHolding = Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl);

        // Any edit still open is closed first, so each press starts at most one new undo step.
        EndEdit ();

        if (!isSelecting) {
            // With Ctrl, only the tops of the height stalks are hit-tested, and a hit selects the
            // end point below them (0 or 2). Without Ctrl, only the handles (1 or 3) are
            // hit-tested. Vector2.Distance ignores z, so only screen-plane x and y count.
            if (isHolding) {
                float dist1 = Vector2.Distance (heightLineRenderer.points3[1], point);
                float dist2 = Vector2.Distance (heightLineRenderer.points3[3], point);
                if (dist1 < controlPointSize) {
                    controlIndex = 0;
                }
                else if (dist2 < controlPointSize) {
                    controlIndex = 2;
                }
                else {
                    controlIndex = -1;
                }

                // The event is opened on press, so the whole drag until release becomes one
                // history entry.
                if (controlIndex >= 0) {
                    currentEvent = new HeightEditEvent ("SplineTool");
                    MonoSingleton<EventHistory>.instance.AddEvent (currentEvent);
                }
            }
            else {
                float dist1 = Vector2.Distance (curvePoints[1], point);
                float dist2 = Vector2.Distance (curvePoints[3], point);
                if (dist1 < controlPointSize) {
                    controlIndex = 1;
                }
                else if (dist2 < controlPointSize) {
                    controlIndex = 3;
                }
                else {
                    controlIndex = -1;
                }

                if (controlIndex >= 0) {
                    currentEvent = new HeightEditEvent ("SplineTool");
                    MonoSingleton<EventHistory>.instance.AddEvent (currentEvent);
                }
            }
        }
    }

    /// <summary>
    /// After a new selection ends, the curves are rebuilt for its length. The controls are dropped
    /// so the next update recreates them and recomputes the points.
    /// </summary>
    protected override void OnMouseUp (Vector3 point, bool isSelecting, bool hitMenu)
    {
        if (isSelecting) {
            DestroyCurves ();
            CreateCurves ();
            DestroyControls ();
            ApplyCurves ();
        }
        else {
            EndEdit ();
        }
    }

    protected override void OnToolUpdate (Vector3 point, bool isSelecting, bool hitMenu)
    {
        TrackMesh trackMesh = editor.trackMesh;
        TrackEditor.Selection selection = editor.selection;
        // Fewer than three selected columns is treated as no selection, and everything drawn is
        // torn down.
        if (selection == null || selection.length < 3) {
            DestroyCurves ();
            DestroyControls ();
            return;
        }

        bool isMouseDown = Input.GetMouseButton (0);

        if (isSelecting) {
            if (curveSegments != selection.length) {
                DestroyCurves ();
                CreateCurves ();
                DestroyControls ();
            }

            if (hasCurves) {
                // While selecting, the points follow the mesh every frame and only the curves are
                // shown.
                UpdateCurvePoints ();
                ApplyCurves ();
                farCurveRenderer.Draw ();
                nearCurveRenderer.Draw ();
            }
        }
        else {
            if (hitMenu) {
                return;
            }

            // Each create call returns early when its renderers already exist, so this only builds
            // what is missing.
            CreateCurves ();
            CreateControls ();
            ApplyCurves ();

            bool isHolding = Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl);
            bool isStartHolding = Input.GetKeyDown (KeyCode.LeftControl) || Input.GetKeyDown (KeyCode.RightControl);
            bool isEndHolding = Input.GetKeyUp (KeyCode.LeftControl) || Input.GetKeyUp (KeyCode.RightControl);

            // Pressing Ctrl swaps the handle arms for the height stalks, and releasing it swaps
            // them back. Either way the current drag is ended so it cannot continue in the other
            // mode.
            if (isStartHolding) {
                controlLineRenderer.active = false;
                for (int i = 0; i < controlPointRenderers.Length; i++) {
                    controlPointRenderers[i].active = false;
                }
                heightLineRenderer.active = true;
                for (int i = 0; i < heightTriangleRenderers.Length; i++) {
                    heightTriangleRenderers[i].active = true;
                }
                EndEdit ();
            }
            else if (isEndHolding) {
                controlLineRenderer.active = true;
                for (int i = 0; i < controlPointRenderers.Length; i++) {
                    controlPointRenderers[i].active = true;
                }
                heightLineRenderer.active = false;
                for (int i = 0; i < heightTriangleRenderers.Length; i++) {
                    heightTriangleRenderers[i].active = false;
                }
                EndEdit ();
            }

            if (isMouseDown) {
                if (isHolding) {
                    if (controlIndex >= 0) {
                        // The end point and its handle (controlIndex + 1) rise by the same delta,
                        // which keeps the handle's offset and so the curve's end slope.
                        float deltaY = point.y - prevPoint.y;

                        Vector3 p = curvePoints[controlIndex];
                        p.y += deltaY;
                        curvePoints[controlIndex] = p;

                        p = curvePoints[controlIndex + 1];
                        p.y += deltaY;
                        curvePoints[controlIndex + 1] = p;

                        ApplyCurves ();
                        ApplyChange ();
                    }
                }
                else {
                    if (controlIndex >= 0) {
                        // The handle follows the cursor, with x clamped to the selection's world
                        // range; ApplyCurves then replaces the z taken from the cursor.
                        point.x = Mathf.Clamp (point.x, trackMesh.GetWorldX(selection.leftIndex), trackMesh.GetWorldX(selection.rightIndex));
                        curvePoints [controlIndex] = point;
                        ApplyCurves ();
                        ApplyChange ();
                    }
                }
            }

            UpdateControlPoints ();
            UpdateHeightControllers ();
            farCurveRenderer.Draw ();
            nearCurveRenderer.Draw ();
            controlLineRenderer.Draw ();
            // The circles are centred on the handle ends of the control arms, which
            // UpdateControlPoints has just refreshed.
            controlPointRenderers [0].MakeCircle (controlLineRenderer.points3[1], controlPointSize);
            controlPointRenderers [0].Draw ();
            controlPointRenderers [1].MakeCircle (controlLineRenderer.points3[3], controlPointSize);
            controlPointRenderers [1].Draw ();
            heightLineRenderer.Draw ();
            heightTriangleRenderers[0].Draw ();
            heightTriangleRenderers[1].Draw ();

            // This is updated every frame, not only while dragging, so the first drag frame's
            // delta is measured from the last frame before it.
            prevPoint = point;

            // Enter with the mouse up bakes the current curve into the track as a separate history
            // entry, closing any edit still open first.
            if ((!isMouseDown && Input.GetKeyUp (KeyCode.Return))) {
                if (currentEvent != null) {
                    currentEvent.EndEdit ();
                    currentEvent = null;
                    editor.UpdateBackground ();
                }
                currentEvent = new HeightEditEvent ("SplineTool");
                MonoSingleton<EventHistory>.instance.AddEvent (currentEvent);
                ApplyChange ();
                EndEdit ();
            }
        }
    }

    /// <summary>
    /// Also redraws the editor background after an edit is closed; resetting controlIndex stops any
    /// further dragging.
    /// </summary>
    void EndEdit ()
    {
        controlIndex = -1;
        if (currentEvent != null) {
            currentEvent.EndEdit ();
            currentEvent = null;
            editor.UpdateBackground ();
        }
    }

    void ApplyChange ()
    {
        TrackEditor.Selection selection = editor.selection;
        // t carries over between columns, so each search starts where the previous column's ended;
        // this relies on the columns being visited left to right. The caller must have opened
        // currentEvent.
        float t = 0f;
        for (int i = selection.leftIndex; i <= selection.rightIndex; i++) {
            Vector3 wp = GetPointAt (i, ref t);
            currentEvent.Edit (i, wp.y);
        }
        currentEvent.ApplyMeshChanges ();
    }

    Vector3 GetPointAt (int index)
    {
        float t = 0f;
        return GetPointAt (index, ref t);
    }

    Vector3 GetPointAt (int index, ref float t)
    {
        // Searches the far curve's parameter t for the point whose x matches the column's world x,
        // then returns that point so its y can serve as the height.
        float x = editor.trackMesh.GetWorldX (index);
        Vector3 p = farCurveRenderer.GetPoint3D (t);
        float searchStep = 0.5f;
        while (Mathf.Abs (x - p.x) > 0.01f) {
            // Steps of 0.5 continue until x is overshot; the step then flips sign and shrinks
            // tenfold, e.g. 0.5, -0.05, 0.005. The search stops within 0.01 units, so it assumes x
            // rises with t along the curve.
            if ((p.x > x && Mathf.Sign (searchStep) > 0f) || (p.x < x && Mathf.Sign (searchStep) < 0f)) {
                // Reverse direction and grow more accurate
                searchStep *= -0.1f;
            }
            t += searchStep;
            p = farCurveRenderer.GetPoint3D (t);
        }
        return p;
    }

    Vector3 GetCenteredCurvePoint (int index)
    {
        Vector3 cp = curvePoints[index];
        // Halfway between the far curve (z 0) and the near curve, so the handles appear centred on
        // the drive area.
        cp.z = 0.5f * -editor.trackMesh.driveAreaWidth;
        return cp;
    }

    void UpdateControlPoints ()
    {
        for (int i = 0; i < 4; i++) {
            controlLineRenderer.points3[i] = GetCenteredCurvePoint (i);
        }
    }

    const float heightHandleSize = 2f;

    void UpdateHeightControllers ()
    {
        // Each stalk runs from an end point straight up by heightControllerOffset; points 1 and 3
        // are its tops.
        Vector3 p = GetCenteredCurvePoint (0);
        heightLineRenderer.points3 [0] = p;
        p.y += heightControllerOffset;
        heightLineRenderer.points3 [1] = p;

        // Each triangle has its apex one handle size above the stalk top and a base as wide as the
        // handle size, resting on the top.
        heightTriangleRenderers [0].points3 [0] = p + new Vector3 (0f, heightHandleSize);
        heightTriangleRenderers [0].points3 [1] = p + new Vector3 (-heightHandleSize * 0.5f, 0f);
        heightTriangleRenderers [0].points3 [2] = p + new Vector3 (heightHandleSize * 0.5f, 0f);
        heightTriangleRenderers [0].points3 [3] = heightTriangleRenderers [0].points3 [0];

        heightTriangleRenderers [0].SetColor (Color.blue);

        p = GetCenteredCurvePoint (2);
        heightLineRenderer.points3 [2] = p;
        p.y += heightControllerOffset;
        heightLineRenderer.points3 [3] = p;

        heightTriangleRenderers [1].points3 [0] = p + new Vector3 (0f, heightHandleSize);
        heightTriangleRenderers [1].points3 [1] = p + new Vector3 (-heightHandleSize * 0.5f, 0f);
        heightTriangleRenderers [1].points3 [2] = p + new Vector3 (heightHandleSize * 0.5f, 0f);
        heightTriangleRenderers [1].points3 [3] = heightTriangleRenderers [1].points3 [0];

        heightTriangleRenderers [1].SetColor (Color.blue);

        heightLineRenderer.SetColor (Color.blue);
    }
}
