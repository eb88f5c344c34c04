using UnityEngine;

/// <summary>
/// When a drag of the scroll view ends, springs the view so that the child of this object nearest
/// the view's centre is centred (one item per page in the shops).
/// </summary>
public class SpringToItem : MonoBehaviour
{
	public float springStrength = 8f;

	public void OnDragEnd()
	{
		UIScrollView scrollView = NGUITools.FindInParents<UIScrollView>(gameObject);
		if (scrollView == null || scrollView.panel == null)
		{
			return;
		}

		Vector3[] corners = scrollView.panel.worldCorners;
		Vector3 center = (corners[0] + corners[2]) * 0.5f;

		Transform closest = null;
		float minDistance = float.MaxValue;
		for (int i = 0; i < transform.childCount; i++)
		{
			Transform child = transform.GetChild(i);
			if (!child.gameObject.activeInHierarchy)
			{
				continue;
			}
			float distance = (child.position - center).sqrMagnitude;
			if (distance < minDistance)
			{
				minDistance = distance;
				closest = child;
			}
		}

		if (closest == null)
		{
			return;
		}

		Transform panelTransform = scrollView.panel.transform;
		Vector3 offset = panelTransform.InverseTransformPoint(closest.position) - panelTransform.InverseTransformPoint(center);
		if (!scrollView.canMoveHorizontally)
		{
			offset.x = 0f;
		}
		if (!scrollView.canMoveVertically)
		{
			offset.y = 0f;
		}
		offset.z = 0f;

		scrollView.currentMomentum = Vector3.zero;
		SpringPanel.Begin(panelTransform.gameObject, panelTransform.localPosition - offset, springStrength);
	}
}
