using UnityEngine;

/// <summary>
/// Attach this script as a parent of a group of widgets to justify them within a parent scroll view.
/// Unlike SpringPosition this one will keep its widgets' relative positions.
/// NOTE: We do not perform BoundsConstraint calculations as we want to snap to the page even when over dragging.
/// </summary>

public class SelectPage : MonoBehaviour {

	/// <summary>
	/// Shared page index across all instances; pages 0 to 4 are assumed by the bounds check in
	/// OnClick.
	/// </summary>
	public static int counter = 0;
	public SpringPanel.OnFinished onFinished;
    
	UIScrollView mDrag;
	GameObject mCenteredObject;
    float distance;

	public GameObject centeredObject { get { return mCenteredObject; } }

	void OnClick() {
		if (this.enabled) {
			// Clicks are ignored while the drag panel's spring is still moving, so a page step
			// cannot be queued mid-flight.
			SpringPanel sp = GameObject.FindWithTag("DragPanel").GetComponent<SpringPanel>();
			
			if(sp == null || (sp != null && !sp.enabled))
			{
				if((gameObject.name == "Previous") && (counter == 0) || (counter == 4 && gameObject.name == "Forward")) //We don't want to Recenter if its the first page and the back button is pressed, or last page and next Button is Pressed
					return;
				Recenter();
			}
		}
	}

	public void Recenter() 
	{
		if(mDrag == null)
		{
			// The scroll view is found through the object named "Page1", not this object's own
			// parents.
			mDrag = NGUITools.FindInParents<UIScrollView>(GameObject.Find("Page1"));
			
			if (mDrag == null)
			{
				Debug.LogWarning(GetType() + " requires " + typeof(UIScrollView) + " on a parent object in order to work", this);
				enabled = false;
				return;
			}
			else
				enabled = true;
		}
		
		if (mDrag.panel == null) 
			return;
		// Calculate the panel's center in world coordinates
		var clip = mDrag.panel.baseClipRegion;
		var cr = mDrag.panel.cachedTransform;
		var cc = cr.localPosition;
		if(gameObject.name == "Forward")
		{
			counter++;
            // Steps differ by direction: forward moves -600, back 615.
            distance = -600;
			Pagination.lastPositionValue = clip.x;
		}
		if(gameObject.name == "Previous")
		{
			counter--;
            distance = 615;
			Pagination.lastPositionValue = clip.x;
		}
		// Target centre is the panel's clip centre shifted by one page step, converted to world
		// space.
		cc.x += clip.x + distance;
		cc.y += + clip.y;
		cc = cr.parent.TransformPoint(cc);

		// Calculate the dragged object's center in world coordinates
		var pickupWorldCenter = cc - mDrag.currentMomentum * (mDrag.momentumAmount * 0.1f);
		// Stop the momentum
		mDrag.currentMomentum = Vector3.zero;

		// Find the closest child
		var min = float.MaxValue;
		Transform closest = null;
		var myTrans = transform;

		for (int i = 0, imax = myTrans.childCount; i < imax; ++i)
		{
			var t = myTrans.GetChild(i);
			var sqrDist = Vector3.SqrMagnitude(t.position - pickupWorldCenter);

			if (sqrDist < min)
			{
				min = sqrDist;
				closest = t;
			}
		}

		if (closest != null)
		{
			mCenteredObject = closest.gameObject;

			// Figure out the difference between the chosen child and the panel's center in local coordinates
			var trans = closest.transform;
			var closeLocalCoord = cr.InverseTransformPoint(trans.position);

            var centerOncc = cr.InverseTransformPoint(cc);
			var pickupLocalCenter = closeLocalCoord - centerOncc;

			// Ignore horizontal or vertical movement based on scroll view's settings
			if (!mDrag.canMoveHorizontally) pickupLocalCenter.x = 0f;
			if (!mDrag.canMoveVertically) pickupLocalCenter.y = 0f;
			pickupLocalCenter.z = 0f;

			// Spring the panel to this calculated position, but not worry about the over dragging so that the pages will move completely.
			var sp = SpringPanel.Begin(mDrag.gameObject, cr.localPosition - pickupLocalCenter, 8f);
			sp.onFinished = onFinished;
		}
		else mCenteredObject = null;
	}
}
