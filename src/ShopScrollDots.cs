using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Page dots under a paged scroll view (bike and rider shops, end screen), on the view's scroll
/// bar: one dot per page, the dot of the page shown is highlighted.
/// </summary>
[RequireComponent(typeof(UIScrollBar))]
public class ShopScrollDots : MonoBehaviour
{
	public UISprite dotTemplate;

	public float dotSpacing = 30f;

	public Color activeColor = Color.white;

	public Color inactiveColor = new Color(1f, 1f, 1f, 0.4f);

	private readonly List<UISprite> dots = new List<UISprite>();

	private UIScrollBar scrollBar;

	private int shownPage = -1;

	public void Init(int pageCount)
	{
		foreach (UISprite dot in dots)
		{
			Destroy(dot.gameObject);
		}
		dots.Clear();
		shownPage = -1;

		dotTemplate.gameObject.SetActive(false);
		for (int i = 0; i < pageCount; i++)
		{
			GameObject dotObject = Instantiate(dotTemplate.gameObject);
			dotObject.name = "Dot" + i;
			dotTemplate.transform.parent.AddChild(dotObject.transform);
			dotObject.transform.localPosition = dotTemplate.transform.localPosition + new Vector3(Drasania.Math.CenteredList(i, pageCount, dotSpacing), 0f, 0f);
			dotObject.SetActive(true);
			dots.Add(dotObject.GetComponent<UISprite>());
		}

		UpdateDots();
	}

	void Update()
	{
		UpdateDots();
	}

	void UpdateDots()
	{
		if (dots.Count == 0)
		{
			return;
		}

		if (scrollBar == null)
		{
			scrollBar = GetComponent<UIScrollBar>();
		}

		int page = dots.Count > 1 ? Mathf.Clamp(Mathf.RoundToInt(scrollBar.value * (dots.Count - 1)), 0, dots.Count - 1) : 0;
		if (page == shownPage)
		{
			return;
		}

		shownPage = page;
		for (int i = 0; i < dots.Count; i++)
		{
			dots[i].color = i == page ? activeColor : inactiveColor;
		}
	}
}
