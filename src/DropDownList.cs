/*
 * Scrollable drop-down that reuses a fixed pool of rows cloned from a template to show a list of
 * options of any length. Awake builds the pool and hides the list, and Init sets the options and
 * the shown text. Toggle opens the list, fills rows around the current index with Load and scrolls
 * to it with Show. While the list is open, Update watches the scroll position and reloads the
 * window when it nears either end of a list longer than the pool. A click on a row sets the value,
 * closes the list and calls onSelect.
 */
using System.Collections.Generic;
using UnityEngine;

public class DropDownList : MonoBehaviour
{
    public bool isOpen { get; private set; }

    [SerializeField]
    private TurboLabel displayLabel;
    [SerializeField]
    private DropDownEntry templateEntry;
    [SerializeField]
    private UIScrollView draggablePanel;
    [SerializeField]
    private UIGrid grid;
    [SerializeField]
    private float height;
    [SerializeField]
    private int cachedEntryCount = 20;

    private int halfEntryCount;
    private List<string> options = new List<string>();
    private float heightPerItem;

    public string value { get { return options[currentIndex]; } }

    private DropDownEntry[] entries;
    private int currentIndex;

    /// <summary>
    /// loadedMin is the option index shown in pool row 0; loadedCount is the number of rows Load
    /// fills.
    /// </summary>
    private int loadedMin, loadedCount;

    public System.Action<string> onSelect;

    private void Awake()
    {
        entries = new DropDownEntry[cachedEntryCount];
        halfEntryCount = cachedEntryCount / 2;
        // The template is hidden so only the clones show. Each clone sits one row height lower
        // than the previous one.
        templateEntry.gameObject.SetActive(false);
        for (int i = 0; i < cachedEntryCount; i++)
        {
            // Create new item and add it to draggablePanel
            GameObject obj = GameObject.Instantiate(templateEntry.gameObject) as GameObject;
            obj.name = templateEntry.name;
            DropDownEntry entry = entries[i] = obj.GetComponent<DropDownEntry>();
            entry.dropDownList = this;

            // Readjust new object transform 
            Vector3 lastPosition = obj.transform.localPosition;
            obj.transform.localPosition = new Vector3(lastPosition.x, lastPosition.y - entry.label.rectTransform.sizeDelta.y * i, lastPosition.z);
            GameObjectTools.AddChild(draggablePanel.transform, entry.transform);
            obj.SetActive(true);
        }
        heightPerItem = templateEntry.label.rectTransform.sizeDelta.y;

        // The list starts closed, so Update does not run until Toggle opens it.
        gameObject.SetActive(false);
    }

    public void Init(List<string> options, int defaultIndex = 0, string defaultText = null)
    {
        this.options = options;
        // An out-of-range default falls back to 0. With an empty list, defaultText must be
        // non-null, because ?? reads options[0] only when it is null.
        if (defaultIndex < 0 || defaultIndex >= options.Count)
            defaultIndex = 0;
        currentIndex = defaultIndex;
        displayLabel.text = defaultText ?? options[defaultIndex];
    }

    public void Toggle()
    {
        isOpen = !isOpen;
        gameObject.SetActive(isOpen);
        if (isOpen)
        {
            Load(currentIndex);
            if (grid != null)
            {
                grid.Reposition();
            }
            Show(currentIndex);
        }
    }

    public void OnClickEntry(DropDownEntry entry)
    {
        displayLabel.text = entry.label.text;
        // Picks the first option whose text matches the row, so duplicate texts resolve to the
        // first one.
        currentIndex = options.FindIndex(n => n == entry.label.text);
        Toggle();
        if (onSelect != null)
            onSelect(entry.label.text);
    }

    private void Load(int at)
    {
        // Example: 20 pool rows (half 10), 50 options and at 45 give max 40 and loadedMin 35. Rows
        // 0 to 14 get options 35 to 49, and rows 15 to 19 are hidden.
        int max = Mathf.Max(0, options.Count - halfEntryCount);
        loadedMin = Mathf.Clamp(at - halfEntryCount, 0, max);
        loadedCount = Mathf.Min(cachedEntryCount, options.Count);

        int i;
        for(i = 0; i < loadedCount && loadedMin + i < options.Count; ++i)
        {
            entries[i].gameObject.SetActive(true);
            entries[i].label.text = options[loadedMin + i];
        }
        for(; i < cachedEntryCount; ++i)
        {
            entries[i].gameObject.SetActive(false);
        }
    }

    private void Show(int at)
    {
        // Keeps the target at least two rows from the start and three from the end.
        // With fewer than five options the end limit wins, but never below the first row.
        at = Mathf.Max(0, Mathf.Min(Mathf.Max(at, 2), options.Count - 3));
        // Subtracting the current y returns the panel to zero, then it scrolls so the target row
        // sits mid-view. Example: height 200, row 40, at 12, loadedMin 2 gives (12-2-2)*40 = 320.
        draggablePanel.MoveRelative(Vector3.up * (-draggablePanel.transform.localPosition.y + (at - loadedMin - (int)(height / heightPerItem / 2)) * heightPerItem));
    }

    private float waitDuration = 0;
    private void Update ()
    {
        Transform trans = draggablePanel.transform;
        Vector3 localPos = trans.localPosition;

        if (waitDuration > 0)
        {
            // After a reload, window checks pause for 0.1 seconds.
            waitDuration -= Time.deltaTime;
        }
        else if (options.Count > cachedEntryCount)
        {
            // Converts the scroll offset into the first and last visible pool rows, then into
            // option indices.
            int itemTopInside = (int)(localPos.y / heightPerItem);
            int itemBottomInside = (int)((localPos.y + height) / heightPerItem) - 1;

            int itemTopGlobal = itemTopInside + loadedMin;
            int itemBottomGlobal = itemBottomInside + loadedMin;

            // When the view reaches pool row 0 and options lie above, the window is recentred on
            // three rows below the top. Example: loadedMin 30 gives target 33 and a new loadedMin
            // of 23.
            if (itemTopInside < 1 && itemTopGlobal > 0)
            {
                int topTarget = itemTopGlobal + 3;
                Load(topTarget);
                Show(topTarget);
                waitDuration = 0.1f;
            }

            // When the last visible row is within the last two pool rows and options lie below,
            // the window is recentred two rows above the bottom.
            if (itemBottomInside >= cachedEntryCount - 2 && itemBottomGlobal < options.Count - 1)
            {
                int bottomTarget = itemBottomGlobal - 2;
                Load(bottomTarget);
                Show(bottomTarget);
                waitDuration = 0.1f;
            }
        }
    }
}
