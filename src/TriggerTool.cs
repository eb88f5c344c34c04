/*
 * Lets the user place and delete trigger items on the track and shows every trigger as a band of
 * lines across the track. The constructor collects the item list entries whose type derives from
 * TriggerItem, and SelectItem chooses which of them Enter creates over the current selection.
 * UpdateTriggerVertices rebuilds the lookup tables from the level's items and recreates the
 * renderer; every add, remove and selection calls it. Clicking a trigger's first column selects
 * it, and Ctrl+click removes the selected one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TrackItems;
using UnityEngine;
using Vectrosity;

public class TriggerTool : EditTool
{
    int currentType;

    /// <summary>
    /// Keyed by each trigger's start index; two triggers sharing a start index leave only the later
    /// one here, while triggerIndicies keeps both.
    /// </summary>
    private Dictionary<int, TriggerItem> triggers = new Dictionary<int, TriggerItem>();
    private List<int> triggerIndicies = new List<int>();
    private TriggerItem selectedItem;
    private VectorLine triggerRenderer;
    private readonly List <Vector3> triggerVertices = new List <Vector3> ();
    private Color triggerColor = new Color(0f, 1f, 0f, 0.25f);

	private List<int> triggerTypes = new List<int>();

	public TriggerTool(TrackEditor editor) : base(editor)
	{
		for (int i = 0; i < TrackItemList.count; ++i)
		{
			// Walks up the base-type chain, stopping at TrackItem, so indirect subclasses of
			// TriggerItem count too.
			for (Type type = TrackItemList.GetType(i); type != null && type != typeof(TrackItem); type = type.BaseType)
			{
				if (type == typeof(TriggerItem))
				{
					triggerTypes.Add(i);
				}
			}
		}

		UpdateTriggerVertices();
	}

	/// <summary>
	/// index is a position among trigger types, not an index into TrackItemList.
	/// </summary>
	public Type GetTriggerType(int index)
	{
		return TrackItemList.GetType(triggerTypes[index]);
	}

    bool hasCurves {
        get
        {
            return triggerRenderer != null;
        }
    }

    public override bool usesSelection {
        get
        {
            return true;
        }
    }

    public int count
    {
		get { return triggerTypes.Count; }
    }

    public void SelectItem (int index)
    {        
        if (index < 0 || index >= triggerTypes.Count)
        {
            Debug.LogError("Index out of range");
            return;
        }
        // currentType stores the TrackItemList index, which InstantiateItem expects.
        currentType = triggerTypes[index];
    }

    public void AddTrigger(TriggerItem trigger)
    {
        triggerIndicies.Add(trigger.index);
        triggers[trigger.index] = trigger;
    }

    public void RemoveTrigger (TriggerItem trigger)
    {
        level.RemoveTrigger (trigger);
        triggers.Remove(trigger.index);
        triggerIndicies.Remove(trigger.index);
    }

    void ClearSelection()
    {
        selectedItem = null;
    }

    protected override void OnMouseDown(Vector3 point, bool isSelecting, bool hitMenu)
    {
        if (hitMenu || isSelecting) {
            return;
        }

        // Converts the click to a level index; a null mesh index becomes -1. Only a click on a
        // trigger's first column matches a key.
        int heightmapIndex = trackMesh.PosToHeightMapIndex(point) - trackMesh.startExtent ?? -1;
        if (triggers.ContainsKey (heightmapIndex))
        {
            selectedItem = triggers [heightmapIndex];
            UpdateTriggerVertices ();
        }
    }

    protected override void OnToolUpdate(Vector3 point, bool isSelecting, bool hitMenu)
    {
        if (Input.GetKeyDown(KeyCode.Return) && editor.selection != null)
        {           
            // The item starts at the selection's left edge converted to a level index and spans
            // the selection's length.
            TriggerItem trigger = TrackItemList.InstantiateItem(currentType, selection.leftIndex - trackMesh.startExtent, selection.length);
            level.AddNewItem(trigger, 0f, 0);
            AddTrigger(trigger);
            UpdateTriggerVertices ();
        }

        bool isHolding = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (Input.GetMouseButtonDown (0) && isHolding && selectedItem != null)
        {
            RemoveTrigger (selectedItem);
            ClearSelection ();
            UpdateTriggerVertices ();
        }

        triggerRenderer.SetColor(triggerColor);
        triggerRenderer.Draw();

    }
    public override void OnDisable()
    {
        DestroyLines();
    }

    private void DestroyLines ()
    {
        VectorLine.Destroy(ref triggerRenderer);
    }

    /// <summary>
    /// Rebuilds the lookup from the level's items each time, so triggers added or removed elsewhere
    /// are picked up.
    /// </summary>
    public void UpdateTriggerVertices ()
    {
        triggers.Clear();
        triggerIndicies.Clear();
        var itemsOfTypeTrigger = editor.level.items.OfType<TriggerItem>();
        foreach (TriggerItem trigger in itemsOfTypeTrigger) AddTrigger(trigger);

        triggerVertices.Clear();

        for (int i = 0; i < triggerIndicies.Count; i++)
        {
            int index = triggerIndicies[i];
            // triggerIndicies was filled in enumeration order just above, so position i in both
            // sequences is the same trigger.
            TriggerItem trigger = itemsOfTypeTrigger.ElementAt(i);
            // Level indices are shifted by startExtent back to mesh indices before the geometry is
            // read.
            index += trackMesh.startExtent;
            
            // Each covered column adds one far–near pair, i.e. one discrete segment across the
            // track. For example, length 3 gives 6 vertices.
            for (int offset = 0; offset < trigger.length; offset++)
            {
                Vector3 pointA = trackMesh.GetFarPointAt(index + offset);
                Vector3 pointB = trackMesh.GetNearPointAt(index + offset);
                triggerVertices.Add(pointA);
                triggerVertices.Add(pointB);                
            }
            
        }        
        DestroyLines ();
        triggerRenderer = new VectorLine("triggerRenderer", triggerVertices, 5f, LineType.Discrete);
    }
}
