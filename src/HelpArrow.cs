/*
 * Shows a tutorial arrow until its target button is clicked, and records the click in the profile
 * under an id prefixed with "helparrow". Arrows appear in numeric order: an arrow is shown only
 * once every id from 0 up to its ordering minus one has been seen, unless it ignores ordering.
 */
using UnityEngine;

public class HelpArrow : MonoBehaviour 
{
	// Public settings
	[SerializeField] private MenuButton targetButton;
	public int ordering;
	public bool ignoreOrdering;
	public string id;
	
	public void SetTargetButton(MenuButton target)
	{
		// Clear current, if any
		if (targetButton != null)
			targetButton.clickListener = null;
		
		// Store target and set listener
		targetButton = target;
		if (targetButton != null)
			targetButton.clickListener = OnTargetButtonClicked;
	}

	// Properties
	static string seenId = "helparrow";
	
	private GameObject m_theArrow;
	public GameObject theArrow
	{
		get 
		{
			if (m_theArrow == null)
			{
				Transform arrow = transform.Find("Arrow");
				m_theArrow = (arrow != null) ? arrow.gameObject : null;
			}
			return m_theArrow;
		}
	}
	
	
	// MonoBehaviour
	void Awake()
	{
		// Check ordering
		if (ordering < 0)
			Debug.LogError("UI Help Arrows must have positive ordering: " + ordering + " (on " + this.transform.parent.gameObject.name + ")");
		// Negating the ordering gives ignored arrows a negative default id, so 3 becomes "-3" and
		// stays out of the numbered sequence.
		if (ignoreOrdering)
			ordering = -ordering;
		
		// Stringify
		if (string.IsNullOrEmpty(id))
			id = ordering.ToString();
	}
	
	void Start()
	{
		SetTargetButton(targetButton);
	}
	
	/// <summary>
	/// Awake has already filled id by the time OnEnable runs, so this check sees the final id. The
	/// check is repeated on every re-enable.
	/// </summary>
	void OnEnable()
	{
		EnableInTurn();
	}
	
	
	// Local
	void DisableIfSeen()
	{
		if (IsSeen(id))
			Hide();
		else
			Show();
	}
	
	void EnableInTurn()
	{
		// Not seen, show it and wait for it to be seen
		if ((ignoreOrdering || IsAllSeen(ordering - 1)) && ! IsSeen(id))
			Show();
		else
			Hide();
	}

	static bool IsAllSeen(int upTo)
	{
		// An upTo of -1 skips the loop, so an arrow with ordering 0 is always eligible.
		for(int i = upTo; i >= 0; i--)
		{
			if (! IsSeen(i.ToString()))
				return false;
		}
		return true;
	}
	
	void OnTargetButtonClicked(MenuButton button)
	{
		// Mark as seen and disable
		if (! IsSeen(id))
		{
			MarkAsSeen();
			Hide();
		}
	}
	
	
	// Storage
	static bool IsSeen(string id)
	{
		return MonoSingleton<PrivateProfile>.instance.HasSeen(seenId + id);
	}
	
	void MarkAsSeen()
	{
		MonoSingleton<PrivateProfile>.instance.SetHasSeen(seenId + id, true);
	}
	
	void Show()
	{
		if (theArrow != null)
			theArrow.SetActive(true);
	}
	
	void Hide()
	{
		if (theArrow != null)
			theArrow.SetActive(false);
	}
}
