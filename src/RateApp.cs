using UnityEngine;

/// <summary>
/// Asks the player once to rate the game in the store.
/// </summary>
public static class RateApp
{
	const string askedKey = "rateAppAsked";

	public static bool shouldAskToRateApp
	{
		get { return PlayerPrefs.GetInt(askedKey, 0) == 0; }
	}

	public static void AskToRateApp()
	{
		PlayerPrefs.SetInt(askedKey, 1);
		PlayerPrefs.Save();

		Alert.Show(Language.GetTranslatedText("ALERT_RATEAPP_CAPTION"), Language.GetTranslatedText("ALERT_RATEAPP_MESSAGE"), Alert.Type.YesNo, delegate(MessagePopup popup, string action)
		{
			if (action == Alert.ActionYes)
			{
				Application.OpenURL(Game.appStoreUrl);
			}
		});
	}
}
