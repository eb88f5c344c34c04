/*
 * Overlays a sine-shaped bump pattern on the track heights inside the current selection, shaped by
 * three draggable handles drawn with Vectrosity on a world-space canvas. CreateControls places an
 * anchor and a handle at the selection's start, end and middle, and records the original heights.
 * OnMouseDown picks a handle and opens a HeightEditEvent. OnToolUpdate rewrites heights from that
 * event while the mouse is held, and OnMouseUp closes the event through EndEdit. Handle positions
 * and original heights can be stored in PlayerPrefs and read back by TryLoad.
 */
using UnityEngine;
using Vectrosity;
using System;
using System.Collections.Generic;

public class WhoopsTool : EditTool
{
    /// <summary>
    /// Undo event for the current drag; it is non-null only between a handle hit in OnMouseDown and
    /// the next EndEdit.
    /// </summary>
    HeightEditEvent currentEvent;
    readonly Color controlPointColor = new Color32(140, 220, 0, 255);
    GameObject canvasGo;

    /// <summary>
    /// One circle per handle, drawn at linePoints 1, 3 and 5.
    /// </summary>
    VectorLine[] controlPointRenderers = new VectorLine[3];
    VectorLine controlLineRenderer;
    /// <summary>
    /// Index into linePoints of the handle being dragged (1, 3 or 5), or -1 when no drag is active.
    /// </summary>
    int controlIndex;

    const string linePointsSaveKey = "WhoopsTool.linePoints";
    const string originalHeightsSaveKey = "WhoopsTool.originalHeights";
    const float controlPointSize = 2f;

    /// <summary>
    /// Three anchor/handle pairs: start (0,1), end (2,3) and middle (4,5); each even entry is an
    /// anchor on the track and the following entry is its handle.
    /// </summary>
    List<Vector3> linePoints = new List<Vector3>(6);
    /// <summary>
    /// Heights of the selection captured before editing; every drag writes original + offset, so
    /// repeated drags never compound.
    /// </summary>
    float[] originalHeights;
    bool isSelectingStart;

    public WhoopsTool(TrackEditor editor) : base(editor) { }

    public override bool usesSelection { get { return true; } }

    public override void OnEnable()
    {
        CreateControls();
    }

    public override void OnDisable()
    {
        DestroyControls();
    }

    public override void Save()
    {
        PlayerPrefsUtil.SetVector3Array(linePointsSaveKey, linePoints.ToArray());
        PlayerPrefsUtil.SetFloatArray(originalHeightsSaveKey, originalHeights);
        PlayerPrefs.Save();
    }

    public override bool TryLoad()
    {
        // Both keys are required, so a half-written save is treated as no save.
        if (!PlayerPrefs.HasKey(linePointsSaveKey) || !PlayerPrefs.HasKey(originalHeightsSaveKey))
        {
            return false;
        }

        linePoints = new List<Vector3>(PlayerPrefsUtil.GetVector3Array(linePointsSaveKey));
        originalHeights = PlayerPrefsUtil.GetFloatArray(originalHeightsSaveKey);
        return true;
    }

    public override void ClearSaved()
    {
        PlayerPrefs.DeleteKey(linePointsSaveKey);
        PlayerPrefs.DeleteKey(originalHeightsSaveKey);
    }

    void CreateControls()
    {
        // Three points are the minimum for a distinct middle index; with fewer no controls are
        // built.
        if (editor.selection == null || editor.selection.length < 3)
        {
            return;
        }

        canvasGo = new GameObject("WhoopsCanvas");
        canvasGo.layer = LayerMask.NameToLayer("UI");

        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 1;
        canvas.worldCamera = editor.camera;

        controlLineRenderer = new VectorLine("controlLineRenderer", linePoints, controlPointSize);
        controlLineRenderer.SetCanvas(canvas, false);

        for (int i = 0; i < controlPointRenderers.Length; i++)
        {
            var points = new List<Vector3>(60);
            controlPointRenderers[i] = new VectorLine("controlPointRenderer", points, controlPointSize);
            controlPointRenderers[i].SetColor(controlPointColor);
            controlPointRenderers[i].SetCanvas(canvas, false);
        }

        Vector3 startWorldPos;
        Vector2 startPoint;
        editor.trackMesh.GetPointAt(editor.selection.leftIndex, out startPoint);

        // Z sits at minus half the drive width, placing the controls on one edge of the drive
        // area.
        startWorldPos = new Vector3(startPoint.x, startPoint.y, 0.5f *-editor.trackMesh.driveAreaWidth);
        linePoints[0] = startWorldPos;
        // Each handle starts one controlPointSize from its anchor: right of the start, left of the
        // end and above the middle.
        linePoints[1] = startWorldPos + new Vector3(controlPointSize, 0f);

        Vector3 endlWorldPos;
        Vector2 endPoint;
        editor.trackMesh.GetPointAt(editor.selection.rightIndex, out endPoint);

        endlWorldPos = new Vector3(endPoint.x, endPoint.y, 0.5f * -editor.trackMesh.driveAreaWidth);
        linePoints[2] = endlWorldPos;
        linePoints[3] = endlWorldPos + new Vector3(-controlPointSize, 0f);

        // Mathf.RoundToInt rounds halves to even, so leftIndex 10 and rightIndex 15 give 12.5,
        // which becomes 12.
        int middleIndex = Mathf.RoundToInt((editor.selection.leftIndex + editor.selection.rightIndex) * 0.5f);
        Vector3 middleWorldPos;
        Vector2 middlePoint;
        editor.trackMesh.GetPointAt(middleIndex, out middlePoint);

        middleWorldPos = new Vector3(middlePoint.x, middlePoint.y, 0.5f * -editor.trackMesh.driveAreaWidth);
        linePoints[4] = middleWorldPos;
        linePoints[5] = middleWorldPos + new Vector3(0, controlPointSize);

        // Originals are taken before TryLoadCurrentTool, so any saved originals loaded afterwards
        // replace these.
        UpdateOriginalHeights();
        editor.TryLoadCurrentTool();
    }

    void DestroyControls()
    {
        VectorLine.Destroy(ref controlLineRenderer);

        for (int i = 0; i < controlPointRenderers.Length; i++)
        {
            VectorLine.Destroy(ref controlPointRenderers[i]);
        }

        if (canvasGo != null)
        {
            UnityEngine.Object.Destroy(canvasGo);
            canvasGo = null;
        }
    }

    void UpdateOriginalHeights()
    {
        var selection = editor.selection;
        var mesh = editor.trackMesh;
        originalHeights = new float[selection.length];
        for (int i = 0; i < originalHeights.Length; i++)
        {
            originalHeights[i] = mesh.GetHeight(selection.leftIndex + i);
        }
    }

    protected override void OnMouseDown(Vector3 point, bool isSelecting, bool hitMenu)
    {
        // Closes any drag still open, so a press never continues an old event.
        EndEdit();

        if (isSelecting)
        {
            DestroyControls();
            return;
        }

        if (linePoints == null || linePoints.Count != 6)
        {
            return;
        }


        // Vector2 conversion drops z, so hit tests only use screen-plane x and y.
        var start = Vector2.Distance(linePoints[1], point);
        var end = Vector2.Distance(linePoints[3], point);
        var middle = Vector2.Distance(linePoints[5], point);
        // Start is tested before end and middle, so when circles overlap the first match in this
        // order wins.
        if (start < controlPointSize)
        {
            controlIndex = 1;
        }
        else if (end < controlPointSize)
        {
            controlIndex = 3;
        }
        else if (middle < controlPointSize)
        {
            controlIndex = 5;
        }
        else
        {
            controlIndex = -1;
        }

        if (controlIndex >= 0)
        {
            currentEvent = new HeightEditEvent("WhoopsTool");
            // Registering the event here makes the whole drag a single undo step.
            MonoSingleton<EventHistory>.instance.AddEvent(currentEvent);
        }
    }

    protected override void OnMouseUp(Vector3 point, bool isSelecting, bool hitMenu)
    {
        EndEdit();

        if (isSelecting)
        {
            // A finished selection rebuilds the controls for the new range.
            CreateControls();
        }
    }

    protected override void OnToolUpdate(Vector3 point, bool isSelecting, bool hitMenu)
    {
        var mesh = editor.trackMesh;
        var selection = editor.selection;
        bool isMouseDown = Input.GetMouseButton(0);

        if (isSelecting)
        {
            return;
        }

        if (selection == null || selection.length < 3)
        {
            DestroyControls();
            return;
        }

        if (isMouseDown && !hitMenu && controlIndex >= 0)
        {
            if (controlIndex == 1)
            {
                var startPos = linePoints[1];
                // Start handle can move only rightwards from its anchor, and the end handle can
                // move only leftwards.
                startPos.x = Mathf.Max(point.x, linePoints[0].x);
                linePoints[1] = startPos;
            }
            else if (controlIndex == 3)
            {
                var endPos = linePoints[3];
                endPos.x = Mathf.Min(point.x, linePoints[2].x);
                linePoints[3] = endPos;
            }
            else if (controlIndex == 5)
            {
                linePoints[5] = point;
            }


            // Middle handle offset drives the wave: x sets frequency and y sets amplitude, so the
            // default offset (0, 2) gives a flat wave.
            var midToControl = linePoints[5] - linePoints[4];

            for (int i = selection.leftIndex; i < selection.rightIndex; i++)
            {
                // For example, with midToControl (50, 8) at step 1: sin(50·0.005·2π) = sin(π/2) =
                // 1, and 1·8·0.25 gives f = 2.
                var f = Mathf.Sin(midToControl.x * 0.005f * (i - selection.leftIndex) * Mathf.PI * 2f) * midToControl.y * 0.25f;

                var originalHeight = originalHeights[i - selection.leftIndex];

                // Horizontal factors.
                var left = Mathf.Clamp01((mesh.GetWorldX(i) - linePoints[0].x) / Mathf.Max(linePoints[1].x - linePoints[0].x, 1f));
                // Fade ramps go 0→1 from anchor 0 to handle 1 and from handle 3 to anchor 2; with
                // anchor x 10, handle x 30 and point x 20, left is 0.5. Max(...,1) keeps the
                // divisor from reaching zero.
                var right = Mathf.Clamp01((mesh.GetWorldX(i) - linePoints[3].x) / Mathf.Max(linePoints[2].x - linePoints[3].x, 1f));
                // Fade in by left, then fade back to zero by right, so the selection ends keep
                // their original heights.
                var h = Mathf.Lerp(Mathf.Lerp(0f, f, left), 0f, right);
                currentEvent.Edit(i, originalHeight + h);
            }

            currentEvent.ApplyMeshChanges();
        }

        UpdateControlPoints();
        controlLineRenderer.Draw();

        for (int i = 0; i < controlPointRenderers.Length; i++)
        {
            controlPointRenderers[i].Draw();
        }
    }

    void EndEdit()
    {
        // Resetting the index stops OnToolUpdate from dragging after release.
        controlIndex = -1;

        if (currentEvent != null)
        {
            currentEvent.EndEdit();
            currentEvent = null;
            editor.UpdateBackground();
        }
    }

    void UpdateControlPoints()
    {
        // Copying every frame keeps the drawn line in step even after TryLoad swaps in a new
        // linePoints list.
        for (int i = 0; i < linePoints.Count; i++)
        {
            controlLineRenderer.points3[i] = linePoints[i];
        }

        for (int i = 0; i < controlPointRenderers.Length; i++)
        {
            // i*2+1 selects the handle entries 1, 3 and 5; the anchors get no circle.
            controlPointRenderers[i].MakeCircle(controlLineRenderer.points3[i * 2 + 1], controlPointSize);
        }
    }
}
