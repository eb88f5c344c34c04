/*
 * Extension methods that scroll a view's panel by changing its clip offset and its transform by
 * opposite amounts. JumpToItem rejects out-of-range indexes. GetDesiredScrollPosition then
 * measures the grid and picks the first, last and target items. CalculateDesiredScrollPosition
 * clamps the result near either end, and SetScrollPosition applies it, stops any SpringPanel and
 * refreshes the scrollbars.
 */
using System;
using UnityEngine;
using System.Linq;

public static class UIScrollViewExt
{
	public static void JumpToHead(this UIScrollView self)
	{
		float adjustment = 0f;
		if (self.movement == UIScrollView.Movement.Vertical)
		{
			// Passing the current clip y makes AdjustScrollPosition bring clipOffset.y to 0, the
			// head. Horizontal views pass 0 and do not move.
			adjustment = self.panel.clipOffset.y;
		}
		else
		{
		}

		AdjustScrollPosition(self, adjustment);
	}

	public static void AdjustScrollPosition(this UIScrollView self, float adjustment)
	{
		Vector2 clipOffset = self.panel.clipOffset;
		Vector3 localPos = self.panel.transform.localPosition;

		if (self.movement == UIScrollView.Movement.Vertical)
		{
			// in unmoved state, clipOffset y is 0
			// when scrolled to the last element, clipOffset.y is -(cellWith * (row - maxViewPerRow))
			clipOffset.y -= adjustment;
			// Offset and position move by equal and opposite amounts, so their sum stays fixed and
			// the clipped area stays in place on screen. For example, an adjustment of 50 turns a
			// clip y of -200 into -250 and raises the panel y by 50.
			localPos.y += adjustment;
		}
		else
		{
			// The signs are the reverse of the vertical branch.
			clipOffset.x += adjustment;
			localPos.x -= adjustment;
		}

		self.panel.clipOffset = clipOffset;
		self.panel.transform.localPosition = localPos;
	}

	public static void JumpToItem(this UIScrollView self, UIGrid grid, int index)
	{
		var gridItemList = grid.GetChildList();
		if(index < 0 || index >= gridItemList.Count)
		{
			return;
		}

		var desiredContentPosition = GetDesiredScrollPosition(self, grid, index);
		SetScrollPosition(self, desiredContentPosition);
	}

	public static void JumpToItem(this UIScrollView self, DynamicGrid grid, int index)
	{
		var gridItemList = grid.children;
		if(index < 0 || index >= gridItemList.Length)
		{
			return;
		}

		var desiredContentPosition = GetDesiredScrollPosition(self, grid, index);
		self.SetScrollPosition(desiredContentPosition);
	}

	public static Vector2 GetDesiredScrollPosition(this UIScrollView self, UIGrid grid, int index)
	{
		bool isHorizontalGrid = grid.arrangement == UIGrid.Arrangement.Horizontal;
		var gridItemList = grid.GetChildList();
		// The size assumes a single row or column. For example, 10 horizontal items with a cell
		// width of 100 give a width of 1000 and a height of one cell.
		float gridWith = grid.cellWidth * (isHorizontalGrid ? gridItemList.Count : 1);
		float gridHeight = grid.cellHeight * (isHorizontalGrid ? 1 : gridItemList.Count);

		var target = gridItemList[index];
		var first = gridItemList.First();
		var last = gridItemList.Last();

		return CalculateDesiredScrollPosition(self, gridWith, gridHeight, first, grid.cellWidth, grid.cellHeight, last, target, isHorizontalGrid);
	}

	public static Vector2 GetDesiredScrollPosition(this UIScrollView self, DynamicGrid grid, int index)
	{
		bool isHorizontalGrid = grid.type == DynamicGrid.Type.Horizontal;
		var gridItemList = grid.children;
		float gridWith = grid.CalcWidth();
		float gridHeight = grid.CalcHeight();

		var target = gridItemList[index];
		var first = gridItemList.First();
		var last = gridItemList.Last();

		// The first item's width and height stand in for every cell's size.
		return CalculateDesiredScrollPosition(self, gridWith, gridHeight, first.transform, first.width, first.height, last.transform, target.transform, isHorizontalGrid);
	}

	public static void SetScrollPosition(this UIScrollView self, Vector2 scrollPosition)
	{
		// A (0,0) request does nothing unless the view is vertical, where it returns to the head.
		if(scrollPosition.x == 0f && scrollPosition.y == 0f && self.movement != UIScrollView.Movement.Vertical)
		{
			return;
		}

		// The axis is chosen by whether x is nonzero, so any request with x equal to 0 is applied
		// to y.
		bool isHorizontal = scrollPosition.x != 0f;
		var contentPosition = self.panel.clipOffset;
		var panelPosition = self.panel.transform.localPosition;
		
		float diff;
		if(isHorizontal)
		{
			// The sum of panel position and clip offset is held constant. For example, panel 100,
			// clip -100 and target -300 give a new panel position of 300.
			diff = panelPosition.x + self.panel.clipOffset.x;
			contentPosition.x = scrollPosition.x;
			panelPosition.x = diff - contentPosition.x;
		}
		else
		{
			diff = panelPosition.y + self.panel.clipOffset.y;
			contentPosition.y = scrollPosition.y;
			panelPosition.y = diff - contentPosition.y;
		}

		self.panel.clipOffset = contentPosition;
		self.panel.transform.localPosition = panelPosition;

		// Disabling the SpringPanel stops it from animating the panel away from the position just
		// set.
		var springPanel = self.GetComponent<SpringPanel>();
		if(springPanel)
		{
			springPanel.enabled = false;
		}
		self.UpdateScrollbars();
	}

	public static Vector2 GetScrollPosition(this UIScrollView self)
	{
		Vector2 result = self.panel.clipOffset;

		return result;
	}

	private static Vector2 CalculateDesiredScrollPosition(UIScrollView self, float gridWith, float gridHeight, Transform firstTransform, float firstWidth, float firstHeight, Transform lastTransform, Transform targetTransform, bool horizontal)
	{
		Vector2 result = Vector2.zero;

		if(horizontal)
		{
			// A grid narrower than the panel gets no clamping, and the target's own local position
			// is returned as is.
			if(gridWith < self.panel.width)
			{
				return targetTransform.localPosition;
			}

			// first point setting
			result.x = targetTransform.localPosition.x;
			float diff_first_end = result.x - firstTransform.localPosition.x;
			// Targets within half a panel of the first item clamp to the start. With a panel width
			// of 400 and a first item width of 100, x becomes 150.
			if(diff_first_end < self.panel.width * 0.5f)
			{
				result.x = (self.panel.width * 0.5f) - (firstWidth * 0.5f);
			}

			// last point setting
			float diff_last_end = result.x - lastTransform.localPosition.x;
			// as the scroll is minus value of grid location, it works differently.
			if(diff_last_end > -self.panel.width * 0.5f)
			{
				// Near the last item the view clamps to the far edge. A grid of 1000, panel of 400
				// and item width of 100 give 450.
				result.x = gridWith - (self.panel.width * 0.5f) - (firstWidth * 0.5f);
			}
		}
		else 
		{
			if(gridHeight < self.panel.height)
			{
				return targetTransform.localPosition;
			}

			// first point setting
			result.y = targetTransform.localPosition.y + (self.panel.height * 0.5f) - (firstHeight * 0.5f);
			// A positive value means the centred target would scroll past the top edge of the
			// first item, so y clamps to 0, the head.
			float diff_first_end = (result.y - firstTransform.localPosition.y) - (firstHeight * 0.5f);
			if(diff_first_end > 0)
			{
				result.y = 0;
			}

			// last point setting
			float diff_last_end = result.y - lastTransform.localPosition.y;
			if(diff_last_end < (self.panel.height * 0.5f))
			{
				// Clamps to the bottom. A grid height of 1000 and a panel height of 400 give -600.
				result.y = -gridHeight + self.panel.height;
			}
		}

		return result;
	}
}
