/*
 * Init fills three parallel structures: files (sorted paths), entries (one cloned row per file,
 * same index) and selected (a set of those indices). Clicks, arrow keys and Init itself all go
 * through Select, which also moves highlighted, the anchor for Shift ranges. Open and Cancel both
 * go through Close, which clears the callbacks before popping the popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Editor popup listing the files of a folder whose names match a pattern. A click highlights a
/// file (Control adds or removes it, Shift selects a range), a double click or Open hands the
/// selected files to onSelect, in list order; Cancel or back runs onCancel. The arrow keys move
/// the highlight and Return opens it.
/// </summary>
public class TrackEditorFileSelect : Popup
{
    /// <summary>
    /// name is the file name without its extension; it sets the sort order of the list.
    /// </summary>
    public class EditorFile
    {
        public string name;
        public string path;

        public EditorFile(string path)
        {
            this.path = path;
            name = Path.GetFileNameWithoutExtension(path);
        }
    }

    /// <summary>
    /// Seconds of real time between two clicks on the same row. realtimeSinceStartup is used, so a
    /// paused or scaled Time.timeScale does not affect it.
    /// </summary>
    const float doubleClickTime = 0.4f;

    [SerializeField]
    private TrackEditorFileSelectEntry entryTemplate;

    [SerializeField]
    private UIGrid grid;

    [SerializeField]
    private UIScrollView scrollView;

    [SerializeField]
    private UILabel emptyLabel;

    private readonly List<EditorFile> files = new List<EditorFile>();
    private readonly List<TrackEditorFileSelectEntry> entries = new List<TrackEditorFileSelectEntry>();
    private readonly HashSet<int> selected = new HashSet<int>();
    private Action<List<EditorFile>> onSelect;
    private Action onCancel;
    /// <summary>
    /// -1 means no row is highlighted yet; a Shift press then acts like a plain or Control click.
    /// </summary>
    private int highlighted = -1;
    private int lastClicked = -1;
    private float lastClickTime;

    public void Init(string directory, string pattern, Action<List<EditorFile>> onSelect, Action onCancel)
    {
        this.onSelect = onSelect;
        this.onCancel = onCancel;

        files.Clear();
        if (Directory.Exists(directory))
        {
            // The pattern is matched against the name with its extension, ignoring case. For
            // example, "\.track$" matches "Hill.TRACK". A missing folder leaves the list empty and
            // shows emptyLabel.
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
            foreach (string path in Directory.GetFiles(directory))
            {
                if (regex.IsMatch(Path.GetFileName(path)))
                {
                    files.Add(new EditorFile(path));
                }
            }
        }
        // Sorting after filtering makes each row's index its position in this sorted list.
        files.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));

        // The template stays hidden so it never shows up as a row; only its clones are activated.
        entryTemplate.gameObject.SetActive(false);
        for (int i = 0; i < files.Count; ++i)
        {
            TrackEditorFileSelectEntry entry = Instantiate(entryTemplate);
            GameObjectTools.AddChild(grid.transform, entry.transform);
            entry.gameObject.SetActive(true);
            entry.Init(files[i], i);
            entry.SetHighlighted(false);
            entry.SetMultiSelected(false);
            entries.Add(entry);
        }
        grid.Reposition();
        scrollView.ResetPosition();

        emptyLabel.gameObject.SetActive(files.Count == 0);
        if (files.Count > 0)
        {
            // Selecting row 0 means Return opens a file straight away.
            Select(0, false, false);
        }
    }

    /// <summary>
    /// Range wins over toggle when both keys are held. A range adds to the selection without
    /// clearing it. For example, with 2 highlighted, Shift on 5 adds 2, 3, 4 and 5, and 5 becomes
    /// the new anchor.
    /// </summary>
    private void Select(int index, bool toggle, bool range)
    {
        if (range && highlighted >= 0)
        {
            int from = Mathf.Min(highlighted, index);
            int to = Mathf.Max(highlighted, index);
            for (int i = from; i <= to; ++i)
            {
                selected.Add(i);
            }
        }
        else if (toggle)
        {
            if (!selected.Remove(index))
            {
                selected.Add(index);
            }
        }
        else
        {
            selected.Clear();
            selected.Add(index);
        }

        highlighted = index;
        for (int i = 0; i < entries.Count; ++i)
        {
            entries[i].SetHighlighted(i == highlighted);
            entries[i].SetMultiSelected(selected.Contains(i));
        }
    }

    /// <summary>
    /// The entry buttons carry their row index.
    /// </summary>
    private void OnClickEntry(MenuButton.ClickEvent e)
    {
        int index;
        // Clicks with a missing or out-of-range index are ignored.
        if (e.arguments.Count == 0 || !int.TryParse(e.arguments[0], out index) || index < 0 || index >= files.Count)
        {
            return;
        }

        // This is checked before lastClicked is updated. For example, clicks on row 3 at 10.0 s
        // and 10.3 s are 0.3 s apart, which is below 0.4, so the second one opens.
        bool isDoubleClick = index == lastClicked && Time.realtimeSinceStartup - lastClickTime < doubleClickTime;
        lastClicked = index;
        lastClickTime = Time.realtimeSinceStartup;

        Select(index, TrackEditor.isPressingControl, TrackEditor.isPressingShift);
        if (isDoubleClick)
        {
            OnClickOpen();
        }
    }

    private void OnClickOpen()
    {
        // Walking files instead of the set returns the files in list order, not click order.
        List<EditorFile> result = new List<EditorFile>();
        for (int i = 0; i < files.Count; ++i)
        {
            if (selected.Contains(i))
            {
                result.Add(files[i]);
            }
        }

        // The callback is kept locally because Close clears the field.
        Action<List<EditorFile>> callback = onSelect;
        Close();
        if (callback != null)
        {
            callback(result);
        }
    }

    private void OnClickCancel()
    {
        Action callback = onCancel;
        Close();
        if (callback != null)
        {
            callback();
        }
    }

    public override void OnClickBack()
    {
        OnClickCancel();
    }

    /// <summary>
    /// The popup is closed before a callback runs, so the callback may open popups of its own.
    /// </summary>
    private void Close()
    {
        onSelect = null;
        onCancel = null;
        MonoSingleton<PopupSystem>.instance.Pop();
    }

    protected override void Update()
    {
        base.Update();

        // Only the topmost popup reacts to keys. The empty check prevents Min(highlighted + 1, -1)
        // from picking row -1.
        if (MonoSingleton<PopupSystem>.instance.Peek() != this || files.Count == 0)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            // At the last row the highlight stays put. With Shift held, the range grows from the
            // previous highlight.
            Select(Mathf.Min(highlighted + 1, files.Count - 1), false, TrackEditor.isPressingShift);
        }
        else if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            Select(Mathf.Max(highlighted - 1, 0), false, TrackEditor.isPressingShift);
        }
        else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            OnClickOpen();
        }
    }
}
