/*
 * Button that previews a track piece as a height profile drawn by its LineRenderer. Setup finds
 * the lowest and highest heights, enables the button and delete button, and plots one point per
 * height. Disable hides all three.
 */
using UnityEngine;

public class TrackPrefabButton : MonoBehaviour {
	private int highestPoint;
	private int lowestPoint;

	private LineRenderer lineRenderer;
	private UIButton button;
	public UIButton deleteButton;

	private void Awake(){
		lineRenderer = gameObject.GetComponent<LineRenderer>();
		button = gameObject.GetComponent<UIButton>();
	}

	public void Setup(int[] heights){
		highestPoint = int.MinValue;
		lowestPoint = int.MaxValue;

		foreach(int height in heights) {
			if(highestPoint < height) {
				highestPoint = height;
			}
			if(lowestPoint > height) {
				lowestPoint = height;
			}
		}

		button.isEnabled = true;
		deleteButton.gameObject.SetActive(true);
		lineRenderer.enabled = true;
		lineRenderer.positionCount = heights.Length;

		lineRenderer.startColor = UnityEngine.Color.white;
		lineRenderer.endColor = UnityEngine.Color.white;
		lineRenderer.startWidth = 0.005f;
		lineRenderer.endWidth = 0.005f;
		lineRenderer.sortingOrder = 10000;

		int heightsLength = heights.Length;
		// A range of at least 1 avoids dividing by zero when every height is equal.
		float heightPow = Mathf.Max(1, highestPoint - lowestPoint);
		for(int i = 0; i < heightsLength; i++)
		{
			// Index and height are each mapped to -1..1, then scaled to a 90 by 50 box. For
			// example, heights {0, 10, 20} give x values -45, 0, 45 and y values -25, 0, 25.
			float normalizedX = (float)i / (float)Mathf.Max(1, heightsLength - 1) * 2f - 1;
			float normalizedY = ((heights[i] - lowestPoint) / heightPow) * 2f - 1;
			
			lineRenderer.SetPosition(i, new Vector3(normalizedX * 45f, normalizedY * 25f, 1f));
		}
	}

	public void Disable() {
		lineRenderer.enabled = false;
		button.isEnabled = false;
		deleteButton.gameObject.SetActive(false);
	}

}
