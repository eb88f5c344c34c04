/*
 * Keeps process-wide input-blocking flags and tells the menu system, popup system and top bar to
 * refresh their input state whenever a flag changes. Input counts as blocked while either the
 * popup flag or m_chartboostBlocksInput is set.
 */
using System.Collections;
using UnityEngine;

public class MasterInput : MonoBehaviour
{
	public static bool m_popupBlocksAllInput = false;

	public static bool m_chartboostBlocksInput;

	public static bool chartboostBlocksInput
	{
		get
		{
			return m_chartboostBlocksInput;
		}
		set
		{
			m_chartboostBlocksInput = value;
			InputBlockingChanged();
		}
	}

	public static bool popupBlocksAllInput
	{
		get
		{
			return m_popupBlocksAllInput || m_chartboostBlocksInput;
		}
	}

	public static void EnablePopupBlocksAllInput()
	{
		m_popupBlocksAllInput = true;
		InputBlockingChanged();
	}

	public static void DisablePopupBlocksAllInputNextFrame()
	{
		// Unblocking is deferred through a temporary object that survives scene loads. Its
		// coroutine waits for the end of the frame, clears the flag, notifies the listeners and
		// destroys itself.
		GameObject gameObject = new GameObject("Stop Blocking Input");
		Object.DontDestroyOnLoad(gameObject);
		MasterInput masterInput = gameObject.AddComponent<MasterInput>();
		masterInput.StartCoroutine(masterInput.DoDisablePopupBlocksAllInputNextFrame());
	}

	private IEnumerator DoDisablePopupBlocksAllInputNextFrame()
	{
		yield return new WaitForEndOfFrame();
		m_popupBlocksAllInput = false;
		InputBlockingChanged();
		Object.Destroy(base.gameObject);
	}

	/// <summary>
	/// Each listener is notified only if its singleton exists, so a change made before a scene
	/// builds them does nothing.
	/// </summary>
	private static void InputBlockingChanged()
	{
		if (MonoSingleton<MenuSystem>.hasInstance)
		{
			MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
		}
		if (MonoSingleton<PopupSystem>.hasInstance)
		{
			MonoSingleton<PopupSystem>.instance.UpdateInputEnabledState();
		}
		if (TopBar.hasInstance)
		{
			TopBar.instance.UpdateInputEnabledState();
		}
	}
}
