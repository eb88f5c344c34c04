/*
 * Shows a popup through PopupSystem; OK pops it and then runs the optional onClickOK callback.
 */
using System;
using UnityEngine;

public class MultiOpponentIntroPopup : Popup
{
	public Action onClickOK;

	void OnClickOK(MenuButton.ClickEvent e)
	{
		MonoSingleton<PopupSystem>.instance.Pop(null);
		if (onClickOK != null)
		{
			onClickOK();
		}
	}

	public static MultiOpponentIntroPopup Show()
	{ 
		MultiOpponentIntroPopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<MultiOpponentIntroPopup>("MultiOpponentIntroPopup");
		MonoSingleton<PopupSystem>.instance.Push(new Popup[]
		{
			popup
		});
		return popup;
	}
}
