/*
 * On devices with margins, adds the bottom margin to the UIRoot's manual height at Awake, for
 * example 34 when Platform.isIphoneX.
 */
using UnityEngine;

[RequireComponent(typeof(UIRoot))]
public class DeviceSpecificUIRoot : MonoBehaviour
{
    private void Awake()
    {
        UIRoot myUIRoot = GetComponent<UIRoot>();
        if (DeviceSpecificMargin.margins.exist)
        {
            myUIRoot.manualHeight += DeviceSpecificMargin.margins.bottom;
        }
    }
}
