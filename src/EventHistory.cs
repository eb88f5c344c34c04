using System.Collections.Generic;

/// <summary>
/// Undo and redo stack of the track editor. Adding a step drops the steps that were undone, and
/// the saved mark remembers which step the file on disk matches.
/// </summary>
public class EventHistory : MonoSingleton<EventHistory>
{
	readonly List<EditEvent> events = new List<EditEvent>();
	/// <summary>
	/// Number of steps from the start of the list that are applied.
	/// </summary>
	int applied;
	/// <summary>
	/// Value of applied when the track was last saved; -1 when that state can't be reached again.
	/// </summary>
	int savedAt;

	public bool hasHistory
	{
		get { return events.Count > 0; }
	}

	public bool isSaved
	{
		get { return savedAt == applied; }
		set { savedAt = value ? applied : -1; }
	}

	public void AddEvent(EditEvent editEvent)
	{
		// A step still being dragged is closed before another one starts.
		if (applied > 0 && events[applied - 1].isChanged)
		{
			events[applied - 1].EndEdit();
		}

		if (applied < events.Count)
		{
			events.RemoveRange(applied, events.Count - applied);

			if (savedAt > applied)
			{
				savedAt = -1;
			}
		}

		events.Add(editEvent);
		applied = events.Count;
	}

	public void Undo()
	{
		if (applied == 0)
		{
			return;
		}

		EditEvent editEvent = events[applied - 1];

		if (editEvent.isChanged)
		{
			editEvent.EndEdit();
		}

		applied--;
		editEvent.BeginEdit();
		editEvent.Undo();
		editEvent.EndEdit();
	}

	public void Redo()
	{
		if (applied == events.Count)
		{
			return;
		}

		EditEvent editEvent = events[applied];
		applied++;
		editEvent.BeginEdit();
		editEvent.Redo();
		editEvent.EndEdit();
	}

	public void Clear()
	{
		events.Clear();
		applied = 0;
		savedAt = 0;
	}
}
