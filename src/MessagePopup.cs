/*
 * Shows a popup with a caption, a scrollable message and buttons built at runtime, and reports
 * each button or back press to popupDelegate as an action string. AddButton clones a hidden
 * template, stores the action as the clone's first argument and re-centres every button along X.
 * OnClickButton reads that argument back and passes it to CallDelegate. Setting message resizes
 * the label's collider and panel and picks a scroll pivot, so short text is centred and long text
 * starts at the top.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class MessagePopup : Popup
{
	public delegate void Delegate(MessagePopup popup, string action, out bool closePopup);

	public const string ActionClose = "Close";

	/// <summary>
	/// Action sent to the delegate on back; while it is null, back does nothing in this popup.
	/// </summary>
	public string backAction;

	public Action<MessagePopup, string> popupDelegate;

	[SerializeField]
	private TurboLabel captionLabel;
	[SerializeField]
	private TurboLabel messageLabel;
	[SerializeField]
	private Transform buttonPanel;
	[SerializeField]
	private PopupButton closeButton;
	[SerializeField]
	private MessagePopupButton buttonTemplate;
	[SerializeField]
	private float buttonSpacingX;
	[SerializeField]
	private UIScrollView scrollView;
	[SerializeField]
	private GameObject topFrame;

	private List<MessagePopupButton> buttons = new List<MessagePopupButton>();

	public string caption { get { return captionLabel.text; } set { captionLabel.text = value; } }

	public string message
	{
		get
		{
			return messageLabel.text;
		}

		set
		{
			messageLabel.text = value;

			BoxCollider bCollider = messageLabel.GetComponent<BoxCollider>();
			UIPanel panel = scrollView.GetComponent<UIPanel>();
			float panelHeight = panel.baseClipRegion.w;

			// The collider is at least as tall as the visible clip region; for example, a
			// preferred height of 120 with a clip height of 300 gives 300.
			float finalLabelHeight = Mathf.Max(messageLabel.preferredHeight, panelHeight);
			bCollider.size = new Vector3(bCollider.size.x, finalLabelHeight, bCollider.size.z);

			var dPanel = messageLabel.GetComponent<UIPanel>();
			dPanel.SetRect(dPanel.transform.position.x, dPanel.transform.position.y, messageLabel.rectTransform.rect.width, messageLabel.preferredHeight);

			// Text taller than the clip region pivots to the top so reading starts at the first
			// line; text that fits is centred.
			scrollView.contentPivot = messageLabel.preferredHeight > panelHeight ? UIWidget.Pivot.Top : UIWidget.Pivot.Center;
			scrollView.ResetPosition();
			scrollView.UpdateScrollbars(true);
		}
	}

	void Awake()
	{
		captionLabel.text = string.Empty;
	}

	protected override void Start()
	{
		// Reassigns the current text so the sizing in the message setter also runs for text set
		// before Start.
		message = messageLabel.text;
		base.Start();
		// The top frame is hidden only when there is neither a caption nor an active close button.
		if (string.IsNullOrEmpty(captionLabel.text) && !closeButton.gameObject.activeSelf)
		{
			topFrame.SetActive(false);
		}
	}

	public void EnableCloseButton(bool enable)
	{
		closeButton.gameObject.SetActive(enable);
	}

	public void AddButton(string label, string action)
	{
		// The template stays inactive so that only clones appear; each clone is activated
		// explicitly.
		buttonTemplate.gameObject.SetActive(false);
		GameObject buttonObject = Instantiate(buttonTemplate.gameObject);
		buttonPanel.AddChild(buttonObject.transform);
		buttonObject.SetActive(true);
		buttonObject.name = label;
		MessagePopupButton button = buttonObject.GetComponent<MessagePopupButton>();
		button.label.text = label;
		button.arguments.Add(action);
		buttons.Add(button);

		// All positions are recomputed on every add because the centred spacing depends on the
		// total button count.
		for (int i = 0; i < buttons.Count; i++)
		{
			var pos = Vector3.zero;
			pos.x = Drasania.Math.CenteredList(i, buttons.Count, buttonSpacingX);

			buttons[i].transform.localPosition = pos;
		}
	}

	void OnClickButton(MenuButton.ClickEvent e)
	{
		CallDelegate(e.arguments[0]);
	}

	public override void OnClickBack()
	{
		if (backAction != null)
		{
			CallDelegate(backAction);
		}
	}

	void CallDelegate(string action)
	{
		if (popupDelegate != null)
		{
			popupDelegate(this, action);
		}
	}
}

public class MessagePopupButton : PopupButton
{
	public TurboLabel label;
}
