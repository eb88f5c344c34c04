using UnityEngine;

/// <summary>
/// Shop requirement.
/// </summary>
public class ShopRequirement : MonoBehaviour
{
    /// <summary>
    /// The criterion label.
    /// </summary>
    public TurboLabel criterionLabel;

    /// <summary>
    /// The checked mark.
    /// </summary>
    public GameObject checkedMark;

    /// <summary>
    /// Init the specified description and isCompleted.
    /// </summary>
    /// <param name="description">Description.</param>
    /// <param name="isCompleted">If set to <c>true</c> is completed.</param>
    public void Init(string description, bool isCompleted)
    {
        // Fills one requirement row: the criterion text plus a check mark shown only when
        // completed.
        criterionLabel.text = description;
        checkedMark.SetActive(isCompleted);
    }
}
