using System;
using UnityEngine;

/// <summary>
/// Message box built on MessagePopup. The buttons come from the Type; a click (or the back key,
/// which acts as the last, negative button) closes the popup and reports the button's action
/// ("Ok", "Yes", "No", "Cancel", "Details") to the caller.
/// </summary>
public static class Alert
{
	public enum Type
	{
		Ok,
		OkDetails,
		YesNo,
		YesNoCancel
	}

	public const string ActionOk = "Ok";
	public const string ActionYes = "Yes";
	public const string ActionNo = "No";
	public const string ActionCancel = "Cancel";
	public const string ActionDetails = "Details";

	public static void Show(string message, Type type = Type.Ok, Action<MessagePopup, string> onAction = null)
	{
		Show(string.Empty, message, type, onAction);
	}

	public static void Show(string caption, string message, Type type = Type.Ok, Action<MessagePopup, string> onAction = null)
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		MessagePopup popup = popupSystem.CreatePopup<MessagePopup>();
		popup.caption = caption ?? string.Empty;
		popup.message = message ?? string.Empty;
		popup.EnableCloseButton(false);

		switch (type)
		{
		case Type.Ok:
			AddButtons(popup, ActionOk);
			break;
		case Type.OkDetails:
			AddButtons(popup, ActionDetails, ActionOk);
			break;
		case Type.YesNo:
			AddButtons(popup, ActionYes, ActionNo);
			break;
		case Type.YesNoCancel:
			AddButtons(popup, ActionYes, ActionNo, ActionCancel);
			break;
		}

		bool isClosed = false;
		popup.popupDelegate = (p, action) =>
		{
			// A second click while the popup animates out is ignored.
			if (isClosed)
			{
				return;
			}
			isClosed = true;

			if (popupSystem.Peek() == p)
			{
				popupSystem.Pop();
			}
			if (onAction != null)
			{
				onAction(p, action);
			}
		};

		popupSystem.Push(popup);
	}

	/// <summary>
	/// onClose runs when the alert is confirmed ("Ok" or "Yes").
	/// </summary>
	public static void Show(string caption, string message, Type type, Action onClose)
	{
		Show(caption, message, type, OnConfirm(onClose));
	}

	/// <summary>
	/// Shows the user message and logs the technical one; with OkDetails the "Details" button
	/// shows the technical message as well.
	/// </summary>
	public static void ShowError(string userMessage, string errorMessage, Type type = Type.Ok, Action<MessagePopup, string> onAction = null)
	{
		ShowError(string.Empty, userMessage, errorMessage, type, onAction);
	}

	/// <summary>
	/// onClose runs when the alert is confirmed ("Ok" or "Yes").
	/// </summary>
	public static void ShowError(string caption, string userMessage, string errorMessage, Type type, Action onClose)
	{
		ShowError(caption, userMessage, errorMessage, type, OnConfirm(onClose));
	}

	static void ShowError(string caption, string userMessage, string errorMessage, Type type, Action<MessagePopup, string> onAction)
	{
		Debug.LogWarning("Alert: " + userMessage + " (" + errorMessage + ")");

		Show(caption, userMessage, type, (popup, action) =>
		{
			if (action == ActionDetails)
			{
				Show(caption, errorMessage, Type.Ok, (detailsPopup, detailsAction) =>
				{
					if (onAction != null)
					{
						onAction(popup, ActionOk);
					}
				});
				return;
			}
			if (onAction != null)
			{
				onAction(popup, action);
			}
		});
	}

	/// <summary>
	/// Sends a bug report for the exception and shows the message.
	/// </summary>
	public static void ShowAndReportError(string message, Exception e)
	{
		Debug.LogException(e);
		BugReportUtil.SendReport("Alert", message, e);
		ShowError(message, e.Message, Type.OkDetails);
	}

	static Action<MessagePopup, string> OnConfirm(Action onClose)
	{
		return (popup, action) =>
		{
			if (onClose != null && (action == ActionOk || action == ActionYes))
			{
				onClose();
			}
		};
	}

	/// <summary>
	/// Buttons labelled BUTTON_OK, BUTTON_YES, ... after their actions; the back key acts as the
	/// last one.
	/// </summary>
	static void AddButtons(MessagePopup popup, params string[] actions)
	{
		foreach (string action in actions)
		{
			popup.AddButton(Language.GetTranslatedText("BUTTON_" + action.ToUpperInvariant()), action);
		}
		popup.backAction = actions[actions.Length - 1];
	}
}
