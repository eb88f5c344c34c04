/*
 * Every frame, shows the target object only while the event category is active, and hides it
 * otherwise.
 */
using UnityEngine;

public class GameEventShowObject : MonoBehaviour
{
	public string category;

	public GameObject target;


	void Update () 
	{
		Drasania.Net.GameEventManager gameEventManager = MonoSingleton<TurboNet>.instance.gameEventManager;

		bool isEventActive = gameEventManager.IsEventActive(category);

		target.SetActive(isEventActive);
	}
}
