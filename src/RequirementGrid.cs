/*
 * Lists mission requirements in a vertical NGUI grid inside a scroll view and reveals each one's
 * pass or fail mark in turn. Populate builds the scroll view, the grid and one MissionTemplate per
 * requirement. Start relies on the grid Populate created and schedules one timed coroutine per
 * mission. Each coroutine sets a scroll target, and Update eases the view toward it over
 * scrollDuration before calling SetChecked on that mission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(UIPanel))]
public class RequirementGrid : MonoBehaviour
{
	private void Start()
	{
		int index = 0;
		this.currentScrollPosition = Vector2.zero;
		foreach (MissionTemplate mission in this.grid.GetComponentsInChildren<MissionTemplate>())
		{
			// Delays grow with the index: with an interval of 0.5, the missions fire at 0.5, 1.0
			// and 1.5 seconds.
			base.StartCoroutine(this.ScrollToItem((index + 1) * this.completedCheckInterval, index, mission));
			index++;
		}
	}

	public void Populate(IList<Requirement> requirements)
	{
		this.panel = base.GetComponent<UIPanel>();
		this.scrollView = base.gameObject.GetComponent<UIScrollView>();
		if (this.scrollView == null)
		{
			this.scrollView = base.gameObject.AddComponent<UIScrollView>();
		}
		this.scrollView.movement = UIScrollView.Movement.Vertical;
		this.scrollView.onDragStarted = new UIScrollView.OnDragNotification(this.OnDragStarted);
		this.grid = NGUITools.AddChild<UIGrid>(base.gameObject);
		this.grid.sorting = UIGrid.Sorting.None;
		this.grid.cellWidth = this.cellSize.x;
		this.grid.cellHeight = this.cellSize.y;
		this.grid.arrangement = UIGrid.Arrangement.Vertical;
		this.grid.pivot = UIWidget.Pivot.Center;
		this.grid.keepWithinPanel = true;
		for (int i = 0; i < requirements.Count; i++)
		{
			Requirement requirement = requirements[i];
			MissionTemplate component = UnityEngine.Object.Instantiate<GameObject>(this.requirementTemplate).GetComponent<MissionTemplate>();
			// Only the first row has its separator line hidden.
			component.line.SetActive(i > 0);
			this.AddRequirement(component.gameObject);
			component.Init(requirement);
			component.gameObject.SetActive(true);
		}
	}

	private void AddRequirement(GameObject requirementGameObject)
	{
		// Runs once per item, so the grid layout and the scroll position are recomputed after
		// every addition.
		GameObjectTools.AddChild(this.grid.transform, requirementGameObject.transform);
		UIDragScrollView uidragScrollView = requirementGameObject.GetComponent<UIDragScrollView>();
		if (uidragScrollView == null)
		{
			uidragScrollView = requirementGameObject.AddComponent<UIDragScrollView>();
		}
		uidragScrollView.scrollView = this.scrollView;
		this.UpdateGrid();
		this.scrollView.ResetPosition();
	}

	private void UpdateGrid()
	{
		int count = this.grid.GetChildList().Count;
		// Chooses the scroll mode from content height: 5 rows of 80 give 400, which in a 300-high
		// panel pins the grid to the top and enables scrolling. 3 rows give 240, which stay
		// centered without scrolling.
		float height = count * this.cellSize.y;
		this.grid.cellHeight = this.cellSize.y;
		if (height > this.panel.height)
		{
			this.grid.pivot = UIWidget.Pivot.Top;
			this.canScroll = true;
		}
		else
		{
			this.grid.pivot = UIWidget.Pivot.Center;
			this.canScroll = false;
		}
		this.grid.Reposition();
	}

	private IEnumerator ScrollToItem(float delay, int itemIndex, MissionTemplate mission)
	{
		yield return new WaitForSeconds(delay);
		if (this.isAnimating)
		{
			// If another scroll is still running, this waits only one frame before starting its
			// own.
			yield return null;
		}
		this.isAnimating = true;
		this.t = 0f;
		// The target comes from the grid and the item index when the delay ends, not when the
		// coroutine was scheduled.
		this.targetScrollPosition = this.scrollView.GetDesiredScrollPosition(this.grid, itemIndex);
		this.missionToCheck = mission;
		yield break;
	}

	private void Update()
	{
		if (this.isAnimating)
		{
			this.t += Time.deltaTime;
			Vector2 b = Vector2.zero;
			// progress reaches 1 at scrollDuration; the end step sets the exact target, so overshoot is
			// harmless.
			float progress = this.t / this.scrollDuration;
			b.x = Mathf.Lerp(this.currentScrollPosition.x, this.targetScrollPosition.x, progress);
			b.y = Mathf.Lerp(this.currentScrollPosition.y, this.targetScrollPosition.y, progress);
			if (this.t >= this.scrollDuration)
			{
				// When scrolling is off the view does not move, but the mission's mark is still
				// shown when the timed step ends.
				if (this.canScroll)
				{
					this.scrollView.SetScrollPosition(this.targetScrollPosition);
				}
				this.currentScrollPosition = this.targetScrollPosition;
				if (this.missionToCheck != null)
				{
					this.missionToCheck.SetChecked();
				}
				this.isAnimating = false;
			}
			else if (this.canScroll)
			{
				this.scrollView.SetScrollPosition(b);
			}
		}
	}

	private void OnDragStarted()
	{
		// A user drag turns off automatic scrolling for the rest of the sequence, while the timed
		// checks keep firing.
		this.canScroll = false;
	}

	public Vector2 cellSize;

	public GameObject requirementTemplate;

	public float completedCheckInterval;

	public float scrollDuration;

	private UIGrid grid;

	private UIPanel panel;

	private UIScrollView scrollView;

	private float t;

	private bool isAnimating;

	private bool canScroll;

	private Vector2 currentScrollPosition;

	private Vector2 targetScrollPosition;

	private MissionTemplate missionToCheck;
}
