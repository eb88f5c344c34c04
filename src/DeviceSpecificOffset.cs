/*
 * On devices with margins, lowers the object by half the bottom margin and widens a perspective
 * camera's field of view by the extra amount.
 */
using UnityEngine;

public class DeviceSpecificOffset : MonoBehaviour 
{
    private void Awake()
    {
        if (DeviceSpecificMargin.margins.exist)
        {
            // Integer division; a bottom margin of 34 lowers the object by 17.
            TransformUtil.SetLocalPositionY(transform, transform.localPosition.y - (DeviceSpecificMargin.margins.bottom / 2));
            Camera camera = GetComponent<Camera>();
            if (camera != null && !camera.orthographic)
            {
                camera.fieldOfView += DeviceSpecificMargin.margins.extraFieldOfView;
            }
        }
    }
}
