/*
 * Groups several edit events into one undoable step: Undo runs them in reverse order and Redo in
 * the order added, wrapping each in its own BeginEdit and EndEdit.
 */
using System.Collections.Generic;

public class CombinedEditEvent : EditEvent
{
    readonly List<EditEvent> events = new List<EditEvent>();

    public CombinedEditEvent(string name) : base(name)
    {
        BeginEdit();
    }

    public override bool isChanged => false;

    public override void Undo()
    {
        for (var i = events.Count - 1; i >= 0; i--)
        {
            events[i].BeginEdit();
            events[i].Undo();
            events[i].EndEdit();
        }
    }

    public override void Redo()
    {
        for (var i = 0; i < events.Count; i++)
        {
            events[i].BeginEdit();
            events[i].Redo();
            events[i].EndEdit();
        }
    }

    /// <summary>
    /// Empty, so the constructor's BeginEdit call has no effect.
    /// </summary>
    public override void BeginEdit()
    {
    }

    public override void EndEdit()
    {
    }

    public void Add(EditEvent e)
    {
        events.Add(e);
    }
}
