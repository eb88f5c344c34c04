/*
 * One entry in the track editor's file list. Init shows the file name and gives the button the
 * entry's index as its first argument, while the other two methods toggle a highlight sprite and
 * tint the name green when selected.
 */
using UnityEngine;

public class TrackEditorFileSelectEntry : MonoBehaviour 
{
    public UILabel name;
    public UISprite highlight;
    public PopupButton button;

    TrackEditorFileSelect.EditorFile file;

    public void Init(TrackEditorFileSelect.EditorFile file, int index) 
    {
        this.file = file;
        name.text = file.name;
        button.SetArgument(0, index.ToString());
    }

    public void SetHighlighted(bool isHighlighted)
    {
        highlight.enabled = isHighlighted;
    }

    public void SetMultiSelected(bool selected)
    {
        name.color = selected ? Color.green : Color.white;
    }
}
