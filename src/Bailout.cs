using UnityEngine;
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using Drasania;
using Drasania.Net;
using Drasania.P31Plugins;
using Toolbox;
using Gameblyr;

public class Bailout : MonoBehaviour
{
	static Exception exception;
	
	[SerializeField] GameObject errorSummary;
	[SerializeField] TurboLabel captionLabel;
	[SerializeField] TurboLabel detailsLabel;
	[SerializeField] GameObject buttonPanel;
	[SerializeField] TurboLabel buttonLabel;
	
	static string[] errorCaptions = {
		"BAILOUT_UHOH",
		"BAILOUT_OOPS",
		"BAILOUT_IAMERROR",
		"BAILOUT_NOOOOO",
		"BAILOUT_KEEPCALMANDCARRYON"
	};
	
	public static void BailOnFail(Action action)
	{
		try
		{
			action();
		}
		catch (Exception e)
		{
			Bail(e);
		}
	}
	
	public static void Bail(Exception e)
	{
		Debug.LogException(e);
		exception = e;
		SceneManager.LoadScene(Scenes.bailoutScene);
	}

	void Start()
	{
		GameAchievements.AttemptToResetUnfinishedQuickplayRace();
		SetCaption();

		if (detailsLabel != null)
		{
			detailsLabel.gameObject.SetActive(true);
			ToggleDetails();
		}

		if (buttonPanel != null)
		{
			buttonPanel.SetActive(false);
		}

		if (exception != null)
		{
			Exception innerMostException = exception.InnerException ?? exception;
			string stackTrace = string.Empty;

			if (innerMostException.StackTrace != null)
			{
				string[] stackTraceLines = innerMostException.StackTrace.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

				for (int i = 0, total = 8; i < total && i < stackTraceLines.Length; i++)
				{
					if (i != 0)
						stackTrace += "\n";
					
					stackTrace += stackTraceLines[i];
				}
			}

			string longMessage = exception.GetType() + ": " + exception.Message + "\n" + stackTrace;

			if (detailsLabel != null)
				detailsLabel.text = longMessage;

			if (buttonPanel != null)
				buttonPanel.SetActive(true);

			BugReportUtil.SendReport("Bailout", exception.Message, exception);
		}
	}
	
	void SetCaption()
	{
		if (captionLabel != null)
		{
			string caption = errorCaptions[UnityEngine.Random.Range(0, errorCaptions.Length)];
			captionLabel.text = Language.GetTranslatedText(caption);
		}
	}

	void ToggleDetails()
	{
		bool show = !detailsLabel.gameObject.activeSelf;
		
		if (detailsLabel != null)
			detailsLabel.gameObject.SetActive(show);

		if (buttonLabel != null)
			buttonLabel.text = Language.GetTranslatedText(show ? "BAILOUT_HIDEDETAILS" : "BAILOUT_SHOWDETAILS");

		if (errorSummary != null)
			errorSummary.SetActive(!show);
	}

	public void OnClickDetails()
	{
		ToggleDetails();
		SetCaption();
	}

	void OnClick()
	{
		SendEmail();
	}

	void SendEmail()
	{
		string to = "support@studio.example";
		string subject = MakeMailtoFriendlyURL("In-game error report");
		
		Dictionary<string, object> additionalParams = BugReportUtil.BuildBugReportParameters("Bailout", exception.Message);
		
		string name = additionalParams.ContainsKey("username") ? (string) additionalParams["username"] : "INSERT_YOUR_NAME_HERE";
		
		string intro = "Dear Drasania,\n\nI received an error while doing the following:\nINSERT_WHAT_YOU_WERE_DOING_HERE\n\nRegards,\n" + name + "\n\n--\n*** DETAILS BELOW, PLEASE DO NOT EDIT ***";

		StringBuilder msg = new StringBuilder();
		msg.AppendLine(intro);
		msg.AppendLine(exception.ToString());
		msg.AppendLine();
		
		msg.AppendLine("* Details *");
		msg.AppendLine("game: " + Game.name);
		
		User user = TurboNet.instance.user;
		
		// A signed-out player has no accounts to list.
		if (TurboNet.instance.IsAuthenticated())
		{
			FacebookCredentials facebookCredentials = user.GetCredentials<FacebookCredentials>();
			if (facebookCredentials != null)
				msg.AppendLine("facebookId: " + facebookCredentials.facebookId);
		
			TwitterCredentials twitterCredentials = user.GetCredentials<TwitterCredentials>();
			if (twitterCredentials != null)
			{
				msg.AppendLine("twitterId: " + twitterCredentials.twitterId);
				msg.AppendLine("twitterHandle: " + twitterCredentials.twitterHandle);
			}
		
			IEnumerable<Credentials> credentials = user.GetAllCredentials<IdProviderCredentials>();
			foreach (IdProviderCredentials credential in credentials)
			{
				msg.AppendLine(credential.providerName + ": " + credential.playerId);
			}
		}
		
		foreach (KeyValuePair<string, object> additionalParam in additionalParams)
		{
			if (additionalParam.Value == null)
				continue;

			msg.AppendLine(additionalParam.Key + ": " + additionalParam.Value);			
		}

		string body = msg.ToString();
		
		Application.OpenURL("mailto:" + to +
			"?subject=" + subject +
			"&body=" + MakeMailtoFriendlyURL(body));
	}
	
	string MakeMailtoFriendlyURL(string url)
	{
		// NOTE: "+" are not converted to %20
		// http://wiki.unity3d.com/index.php?title=HttpUtils
		//
		return WWW.EscapeURL(url).Replace("+", "%20");
	}
}
