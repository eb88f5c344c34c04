/*
 * One row of a drop-down list. Its label holds the option text, and a click forwards the row to
 * the owning list, which DropDownList assigns when it clones the row.
 */
using UnityEngine;

[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(UIButton))]
[RequireComponent(typeof(UIDragScrollView))]
public class DropDownEntry : MonoBehaviour 
{
    public TurboLabel label;

    public DropDownList dropDownList;

    public void OnClickEntry()
    {
        if (dropDownList != null)
            dropDownList.OnClickEntry(this);
    }
}
