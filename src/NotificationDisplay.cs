using UnityEngine;

/// <summary>
/// Container that on-screen notifications (boss taunts) are parented to: it sits under the menu
/// camera, so the notifications draw over the menus.
/// </summary>
public class NotificationDisplay : MonoSingleton<NotificationDisplay>
{
	protected override void Init()
	{
		if (transform.parent == null && MonoSingleton<MenuSystem>.hasInstance)
		{
			Transform menuCamera = MonoSingleton<MenuSystem>.instance.menuStack.menuCamera.transform;
			transform.SetParent(menuCamera, false);
			gameObject.layer = menuCamera.gameObject.layer;
		}
	}
}
