/*
 * Sets the object's local x scale once at start from the width-to-height ratio: 0.5 below 1.6,
 * 0.59 at 1.69 or more, unchanged in between. For example, 1920x1080 gives 1.78, so x becomes
 * 0.59.
 */
using UnityEngine;



public class CameraAdjustment : MonoBehaviour
{
	public float screenRatio;
	public Vector3 respectedValue;
	 void Start()      
    {
		screenRatio = 0;
		respectedValue = Vector3.zero;
		screenRatio = (float)Screen.width / (float)Screen.height;
		respectedValue = this.transform.localScale;
		if ( screenRatio < 1.6f)
		{
			respectedValue.x = 0.5f;
			this.transform.localScale = respectedValue;
		}
		else if ( screenRatio >= 1.69f)
		{
			respectedValue.x = 0.59f;
			this.transform.localScale = respectedValue;
		}
    }


}
