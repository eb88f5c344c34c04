/*
 * Removes an inclusive range of heights from the track's height map and can undo or redo the
 * removal. Delete saves the removed values. DeleteInternal rebuilds a shorter array and shifts the
 * tail so it joins the height before the gap. DeleteTriggers moves, trims or drops triggers that
 * overlap or follow the range. Undo uses the saved heights, offset and trigger lists to restore
 * everything, and Redo deletes the same range again.
 */
using System.Collections.Generic;
using System.Linq;
using TrackItems;
using UnityEngine;

public class DeleteSelectionEditEvent : EditEvent
{
    int position;
    int offset;

    /// <summary>
    /// Absolute heights removed by Delete, in order; their count gives the range Redo deletes.
    /// </summary>
    readonly List<int> heights = new List<int>();
    readonly List<TriggerItem> deletedTriggers = new List<TriggerItem>();
    readonly List<TriggerItem> addedTriggers = new List<TriggerItem>();

    public DeleteSelectionEditEvent(string name) : base(name)
    {
        BeginEdit();
    }

    public override bool isChanged => false;

    public override void Undo()
    {
        var tm = trackEditor.trackMesh;
        var level = trackEditor.level;

        var h = new int[tm.hmap.heightData.Length + heights.Count];
        var l = 0;
        for (var i = 0; i < position; i++)
        {
            h[l] = tm.hmap.heightData[i];
            l++;
        }

        for (var i = 0; i < heights.Count; i++)
        {
            h[l] = heights[i];
            l++;
        }

        for (var i = position; i < tm.hmap.heightData.Length; i++)
        {
            // Reverses DeleteInternal's shift; in its example, 15 - (-10) restores 25.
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
        DeleteInternal(position, position + heights.Count - 1);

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

    public void Delete(int leftIndex, int rightIndex)
    {
        var tm = trackEditor.trackMesh;

        position = leftIndex;

        for (var i = leftIndex; i <= rightIndex; i++)
        {
            heights.Add(tm.hmap.heightData[i]);
        }

        DeleteInternal(leftIndex, rightIndex);
        DeleteTriggers(leftIndex, rightIndex);
    }

    void DeleteInternal(int leftIndex, int rightIndex)
    {
        var tm = trackEditor.trackMesh;
        var level = trackEditor.level;

        var deletedCount = rightIndex - leftIndex + 1;
        var h = new int[tm.hmap.heightData.Length - deletedCount];
        var l = 0;

        for (var i = 0; i < leftIndex; i++)
        {
            h[l] = tm.hmap.heightData[i];
            l++;
        }

        // This reads heightData[leftIndex - 1], so leftIndex must be at least 1. Example: heights
        // 10, 12, 20, 22, 25 with range 2..3 give offset 12 - 22 = -10 and result 10, 12, 15,
        // keeping the 3-step rise after 22.
        var leftHeight = tm.hmap.heightData[leftIndex - 1];
        var rightHeight = tm.hmap.heightData[rightIndex];

        offset = leftHeight - rightHeight;
        for (var i = rightIndex + 1; i < tm.hmap.heightData.Length; i++)
        {
            h[l] = tm.hmap.heightData[i] + offset;
            l++;
        }

        tm.SetHeights(h);
        tm.BuildTrackVertices(false);
        level.CreateFinishLine(level.environmentInfo);
    }

    void DeleteTriggers(int leftIndex, int rightIndex)
    {
        var tm = trackEditor.trackMesh;
        var level = trackEditor.level;
        // Converts height indices to trigger index space, which is counted from tm.startExtent.
        var leftDeleted = leftIndex - tm.startExtent;
        var rightDeleted = rightIndex - tm.startExtent;
        // Moved and trimmed triggers shift by the number of deleted heights.
        var deletedCount = rightIndex - leftIndex + 1;
        var triggers = level.items.OfType<TriggerItem>();

        foreach (var trigger in triggers)
        {
            // Triggers starting after rightDeleted get a copy with index lowered by deletedCount.
            // The full-cover test runs before the trimming branches, and triggers ending before
            // leftDeleted match no branch and stay.
            var triggerStart = trigger.index;
            var triggerEnd = trigger.end;

            // move all triggers after the split point to the right
            if (rightDeleted < triggerStart)
            {
                // instantiate a new object to support undo/redo
                var newTrigger = TrackItemList.InstantiateItem(trigger.GetType(), trigger.index - deletedCount, trigger.length);
                deletedTriggers.Add(trigger);
                addedTriggers.Add(newTrigger);
            }
            // trigger will be removed
            else if (leftDeleted <= triggerStart && rightDeleted >= triggerEnd)
            {
                deletedTriggers.Add(trigger);
            }
            // cut the left size of the trigger
            else if (leftDeleted >= triggerStart && leftDeleted <= triggerEnd)
            {
                // The trigger contains leftDeleted, so it keeps its start and loses the deleted
                // part inside it; e.g. leftDeleted 8, end 10 and deletedCount 5 give count min(5,
                // 3) = 3.
                var count = Mathf.Min(deletedCount, trigger.end - leftDeleted + 1);
                var newTrigger = TrackItemList.InstantiateItem(trigger.GetType(), trigger.index, trigger.length - count);
                addedTriggers.Add(newTrigger);
                deletedTriggers.Add(trigger);
            }
            // cut the right side of the trigger
            else if (rightDeleted >= triggerStart && rightDeleted <= triggerEnd)
            {
                // Reached only when the range starts before the trigger; the copy starts at
                // leftDeleted and loses rightDeleted - triggerStart + 1 entries, e.g. 2 for a
                // trigger at 6 when 4..7 is deleted.
                var count = rightDeleted - triggerStart + 1;
                var newTrigger = TrackItemList.InstantiateItem(trigger.GetType(), leftDeleted, trigger.length - count);
                deletedTriggers.Add(trigger);
                addedTriggers.Add(newTrigger);
            }
        }

        // Changes are applied only after enumerating level items has finished.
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
