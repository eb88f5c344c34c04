/*
 * Relays a click on this object to whatever delegate is assigned to onClick.
 */
using UnityEngine;
using System;

public class DownloadedProgressPopupButton : MonoBehaviour 
{
	public Action onClick;

	private void OnClick()
	{
		onClick();
	}
}
