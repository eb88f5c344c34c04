using System;
using UnityEngine;

/// <summary>
/// Modal spinner with a message, shown over everything while the game waits (login, downloads,
/// store). There is one, made by the PopupSystem under its activity camera; while it is up the menu,
/// popup and top bar cameras take no input. With an onCancel it has a cancel button (and the back
/// key cancels): cancelling hides it and runs onCancel.
/// </summary>
public class ActivityPopup : ClickTarget
{
	[SerializeField]
	private TurboLabel label;

	[SerializeField]
	private GameObject cancelButton;

	private Action onCancel;

	private static ActivityPopup current;

	public static ActivityPopup Create(GameObject activityCamera)
	{
		GameObject prefab = GameResources.LoadPrefab("ActivityPopup") as GameObject;
		GameObject go;
		if (prefab != null)
		{
			go = NGUITools.AddChild(activityCamera, prefab);
			go.name = prefab.name;
		}
		else
		{
			go = NGUITools.AddChild(activityCamera);
			go.name = "ActivityPopup";
		}

		current = go.GetComponent<ActivityPopup>();
		if (current == null)
		{
			current = go.AddComponent<ActivityPopup>();
		}
		return current;
	}

	public static void Show(string message, Action onCancel = null)
	{
		ActivityPopup popup = MonoSingleton<PopupSystem>.instance.activityPopup;
		if (popup == null)
		{
			return;
		}

		popup.onCancel = onCancel;
		popup.label.text = message ?? string.Empty;
		popup.cancelButton.SetActive(onCancel != null);
		popup.gameObject.SetActive(true);
		UpdateInputStates();
	}

	public static void Hide()
	{
		if (current == null)
		{
			return;
		}

		current.onCancel = null;
		if (current.gameObject.activeSelf)
		{
			current.gameObject.SetActive(false);
			UpdateInputStates();
		}
	}

	public static bool IsActive()
	{
		return current != null && current.gameObject.activeSelf;
	}

	static void UpdateInputStates()
	{
		if (MonoSingleton<PopupSystem>.hasInstance)
		{
			MonoSingleton<PopupSystem>.instance.UpdateInputEnabledState();
		}
		if (MonoSingleton<MenuSystem>.hasInstance)
		{
			MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
		}
		if (TopBar.hasInstance)
		{
			TopBar.instance.UpdateInputEnabledState();
		}
	}

	void Update()
	{
		if (onCancel != null && UnityEngine.Input.GetKeyUp(KeyCode.Escape))
		{
			OnClickCancel();
		}
	}

	void OnClickCancel()
	{
		Action cancel = onCancel;
		Hide();
		if (cancel != null)
		{
			cancel();
		}
	}
}
