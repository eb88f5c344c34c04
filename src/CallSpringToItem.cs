/*
 * Forwards a drag-end event to the assigned SpringToItem when one is set and its game object is
 * active.
 */
using UnityEngine;

public class CallSpringToItem : MonoBehaviour
{
    public SpringToItem springToItem;

    private void OnDragEnd()
    {
        if ((bool)springToItem && NGUITools.GetActive(springToItem.gameObject))
        {
            springToItem.OnDragEnd();
        }
    }
}
