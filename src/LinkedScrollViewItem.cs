using UnityEngine;

/// <summary>
/// Marks an object of one scroll view that has a counterpart in a linked scroll view (the jam card's
/// link to its page in the jam menu).
/// </summary>
public class LinkedScrollViewItem : MonoBehaviour
{
}
