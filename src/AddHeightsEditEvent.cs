/*
 * Inserts a run of heights into the track's height map and can undo or redo the insertion.
 * AddInternal rebuilds the height array with the new values placed relative to the height just
 * before the insert point, then shifts every later height. UpdateTriggers replaces each trigger
 * past the insert point with a shifted copy. The stored position, heights, offset and trigger
 * lists let Undo cut the run back out and Redo replay it.
 */
using System.Collections.Generic;
using System.Linq;
using TrackItems;
using UnityEngine;

public class AddHeightsEditEvent : EditEvent
{
    /// <summary>
    /// Inserted values are deltas added to the height at position - 1, not absolute heights.
    /// </summary>
    int[] heights;
    int position;
    /// <summary>
    /// Amount added to every height after the inserted run; Undo subtracts it again.
    /// </summary>
    int offset;

    /// <summary>
    /// Original triggers replaced by shifted copies; Undo re-adds them and Redo removes them again.
    /// </summary>
    readonly List<TriggerItem> deletedTriggers = new List<TriggerItem>();
    readonly List<TriggerItem> addedTriggers = new List<TriggerItem>();

    public AddHeightsEditEvent(string name) : base(name)
    {
        BeginEdit();
    }

    public override bool isChanged => false;

    public override void Undo()
    {
        var tm = trackEditor.trackMesh;
        var level = trackEditor.level;

        // Drops the inserted range [position, position + heights.Length) and subtracts offset from
        // the tail, inverting AddInternal.
        var h = new int[tm.hmap.heightData.Length - heights.Length];
        var l = 0;
        for (var i = 0; i < position; i++)
        {
            h[l] = tm.hmap.heightData[i];
            l++;
        }

        for (var i = position + heights.Length; i < tm.hmap.heightData.Length; i++)
        {
            h[l] = tm.hmap.heightData[i] - offset;
            l++;
        }

        for (var i = 0; i < deletedTriggers.Count; i++)
        {
            level.AddNewItem(deletedTriggers[i], 0, 0);
        }

        for (var i = 0; i < addedTriggers.Count; i++)
        {
            level.RemoveTrigger(addedTriggers[i]);
        }

        tm.SetHeights(h);
        tm.BuildTrackVertices(false);
        level.CreateFinishLine(level.environmentInfo);
    }

    public override void Redo()
    {
        AddInternal(position, heights);
         
        var level = trackEditor.level;

        for (var i = 0; i < deletedTriggers.Count; i++)
        {
            level.RemoveTrigger(deletedTriggers[i]);
        }

        for (var i = 0; i < addedTriggers.Count; i++)
        {
            level.AddNewItem(addedTriggers[i], 0, 0);
        }
    }

    public override void BeginEdit()
    {
        var level = trackEditor.level;
        level.BeginEdit();
    }

    public override void EndEdit()
    {
        var level = trackEditor.level;
        level.EndEdit();
    }

    public void Add(int position, int[] heights)
    {
        this.position = position;
        this.heights = heights;

        AddInternal(position, heights);
        UpdateTriggers(position, heights.Length);
    }

    void AddInternal(int position, int[] heights)
    {
        // Empty input leaves both the map and offset unchanged.
        if (heights.Length == 0)
        {
            return;
        }

        var tm = trackEditor.trackMesh;
        var level = trackEditor.level;

        var h = new int[tm.hmap.heightData.Length + heights.Length];
        var l = 0;

        for (var i = 0; i < position; i++)
        {
            h[l] = tm.hmap.heightData[i];
            l++;
        }

        // This reads heightData[position - 1], so position must be at least 1. Example: heights
        // 10, 12, 14 with position 2 and inserts 1, 3 give 10, 12, 13, 15.
        var height = h[l - 1];

        for (var i = 0; i < heights.Length; i++)
        {
            h[l] = height + heights[i];
            l++;
        }

        var currentHeight = h[l - 1];
        var previousHeight = tm.hmap.heightData[position - 1];

        // offset all the height to the right of the new heights to not break track continuity
        offset = currentHeight - previousHeight;
        // Continuing the example, offset is 15 - 12 = 3, so the old 14 becomes 17, keeping the
        // 2-step rise after the insert.
        for (var i = position; i < tm.hmap.heightData.Length; i++)
        {
            h[l] = tm.hmap.heightData[i] + offset;
            l++;
        }

        tm.SetHeights(h);
        tm.BuildTrackVertices(false);
        level.CreateFinishLine(level.environmentInfo);
    }

    void UpdateTriggers(int position, int length)
    {
        var tm = trackEditor.trackMesh;
        var level = trackEditor.level;
        var triggers = level.items.OfType<TriggerItem>();

        foreach (var trigger in triggers)
        {
            // Trigger indices are counted from tm.startExtent, so the height position is converted
            // before comparing, and only triggers starting strictly after it are copied at index +
            // length.
            var triggerStart = trigger.index;
       
            // move all triggers after split point to the right
            if (position - tm.startExtent < triggerStart)
            {
                // instantiate a new object to support undo/redo
                var newTrigger = TrackItemList.InstantiateItem(trigger.GetType(), trigger.index + length, trigger.length);
                deletedTriggers.Add(trigger);
                addedTriggers.Add(newTrigger);
            }
        }

        // Replacements are applied only after the enumeration over level items has finished.
        foreach (var trigger in addedTriggers)
        {
            level.AddNewItem(trigger, 0, 0);
        }

        foreach (var trigger in deletedTriggers)
        {
            level.RemoveTrigger(trigger);
        }

        level.UpdateTutorialObjects();
    }
}
