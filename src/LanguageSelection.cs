using UnityEngine;

/// <summary>
/// Simple script that sets the language of the global localization component based on the currently selected popup item.
/// </summary>

[RequireComponent(typeof(UIPopupList))]
[AddComponentMenu("NGUI/Interaction/Language Selection")]
public class LanguageSelection : MonoBehaviour
{
	UIPopupList mList;

	/// <summary>
	/// Filled in Awake so the list holds the languages before another script's Start reads it.
	/// </summary>
	void Awake () { mList = GetComponent<UIPopupList>(); Refresh(); }

	void Start ()
	{
		EventDelegate.Add(mList.onChange, delegate()
			{
				// UIPopupList.current is the list raising the change, so the choice is applied as
				// the new language.
				Localization.language = UIPopupList.current.value;
			} );
	}

	/// <summary>
	/// Refresh the popup list with available languages.
	/// </summary>

	public void Refresh ()
	{
		if (mList != null && Localization.knownLanguages != null)
		{
			// Cleared first so a repeated Refresh does not add the languages again.
			mList.Clear();

			for (int i = 0, imax = Localization.knownLanguages.Length; i < imax; ++i)
				mList.items.Add(Localization.knownLanguages[i]);

			mList.value = Localization.language;
		}
	}
}
