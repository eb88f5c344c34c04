// The game's own class, standing in for the help desk service (none here): no page opens, no reply is ever unread.
using UnityEngine;

/// <summary>
/// Opens the help desk pages (FAQ list, sections, single questions) and counts its unread
/// replies. No help desk service is built into this game, so the pages do not open and there is
/// never an unread reply.
/// </summary>
public class HelpshiftInterface : MonoSingleton<HelpshiftInterface>
{
	public int notificationCount
	{
		get { return 0; }
	}

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
	}

	public void ShowFAQs()
	{
		Debug.Log("Help desk not available: FAQs");
	}

	public void ShowFAQSection(string sectionPublishId)
	{
		Debug.Log("Help desk not available: FAQ section " + sectionPublishId);
	}

	public void ShowSingleFAQ(string faqPublishId)
	{
		Debug.Log("Help desk not available: FAQ " + faqPublishId);
	}

	/// <summary>
	/// Asks the help desk for new replies; without one the count stays 0.
	/// </summary>
	public void PollNotifications()
	{
	}

	public void RefreshLanguage()
	{
	}
}
